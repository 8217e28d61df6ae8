// Replacement for the DaikonForge VoIP library's input device and audio player, written from what
// this project calls. The microphone stand-in reads a 16-bit mono 16 kHz WAV file, and the speaker
// stand-in appends what it plays to a 16-bit mono WAV file named after its game object.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace DaikonForge.VoIP {
	public abstract class AudioInputDeviceBase : MonoBehaviour {
		public event Action<BigArray<float>,int> OnAudioBufferReady;

		public abstract void StartRecording();
		public abstract void StopRecording();

		protected void AudioBufferReady(BigArray<float> samples, int frequency) {
			Action<BigArray<float>,int> handler = OnAudioBufferReady;
			if (handler != null) handler(samples, frequency);
		}
	}

	/// <summary>
	/// Reads the named device as a WAV file; no name, no file or the file's end give silence.
	/// While recording, each Update hands on the samples of Time.deltaTime.
	/// </summary>
	public class MicrophoneInputDevice : AudioInputDeviceBase {
		private const int Frequency = 16000;

		private string device;
		private BigArray<float> samples = new BigArray<float>(0);
		private int position;
		private double due;
		private bool recording;

		public string ActiveDevice { get { return device; } }

		public void ChangeMicrophoneDevice(string name) {
			device = name;
			samples = File.Exists(name) ? ReadWav(File.ReadAllBytes(name)) : new BigArray<float>(0);
			position = 0;
		}

		public override void StartRecording() {
			recording = true;
		}

		public override void StopRecording() {
			recording = false;
		}

		void Update() {
			if (!recording) return;
			due += Time.deltaTime * Frequency;
			BigArray<float> block = new BigArray<float>((int) due);
			due -= block.Length;
			for (int i = 0; i < block.Length && position < samples.Length; i++) block[i] = samples[position++];
			AudioBufferReady(block, Frequency);
		}

		private static BigArray<float> ReadWav(byte[] file) {
			for (int pos = 12; pos + 8 <= file.Length; pos += 8 + BitConverter.ToInt32(file, pos + 4)) {
				if (Encoding.ASCII.GetString(file, pos, 4) == "data") {
					return Pcm16.Read(file, pos + 8, Math.Min(BitConverter.ToInt32(file, pos + 4), file.Length - pos - 8) / 2);
				}
			}
			return new BigArray<float>(0);
		}
	}

	public class UnityAudioPlayer : MonoBehaviour {
		// The peak level that auto gain brings each block to.
		private const float EqualizedPeak = 0.5f;

		public bool Equalize;
		private int sampleRate = 16000;
		private float volume = 1f;

		public bool PlayingSound { get; private set; }

		public void SetSampleRate(int rate) {
			sampleRate = rate;
		}

		public void SetVolume(float volume) {
			this.volume = volume;
		}

		public void BufferAudio(BigArray<float> samples) {
			float gain = volume;
			if (Equalize) {
				float peak = 0f;
				for (int i = 0; i < samples.Length; i++) peak = Math.Max(peak, Math.Abs(samples[i]));
				if (peak > 0f) gain *= EqualizedPeak / peak;
			}
			byte[] data = new byte[samples.Length * 2];
			for (int i = 0; i < samples.Length; i++) Pcm16.Write(samples[i] * gain, data, i * 2);

			// The file starts anew with the first block this player plays.
			using (FileStream file = new FileStream(gameObject.name + ".wav", PlayingSound ? FileMode.Open : FileMode.Create)) {
				file.Seek(Math.Max(44, file.Length), SeekOrigin.Begin);
				file.Write(data, 0, data.Length);
				int dataLength = (int) file.Length - 44;
				BinaryWriter header = new BinaryWriter(file);
				file.Seek(0, SeekOrigin.Begin);
				header.Write(Encoding.ASCII.GetBytes("RIFF"));
				header.Write(36 + dataLength);
				header.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				header.Write(16);
				header.Write((short) 1);
				header.Write((short) 1);
				header.Write(sampleRate);
				header.Write(sampleRate * 2);
				header.Write((short) 2);
				header.Write((short) 16);
				header.Write(Encoding.ASCII.GetBytes("data"));
				header.Write(dataLength);
				header.Flush();
			}
			PlayingSound = true;
		}
	}
}
