// Replacement for the DaikonForge VoIP library's sample blocks, voice packets and codec, written
// from what this project calls. No Speex package is served, so SpeexCodec stands for Speex with a
// plain codec: 20 ms frames of 16-bit samples at 16 kHz, with no compression.
using System;
using System.Collections.Generic;
using ixdaRia;

namespace DaikonForge.VoIP {
	/// <summary>
	/// A block of samples handed between the input device, the codec and the player.
	/// </summary>
	public class BigArray<T> {
		private T[] items;

		public BigArray(int length) {
			items = new T[length];
		}

		public int Length { get { return items.Length; } }

		public T this[int index] {
			get { return items[index]; }
			set { items[index] = value; }
		}
	}

	/// <summary>
	/// Arrays of exactly the length asked for, reused once released.
	/// </summary>
	public static class TempArray<T> {
		private static Dictionary<int,Stack<T[]>> free = new Dictionary<int,Stack<T[]>>();

		public static T[] Obtain(int length) {
			Stack<T[]> stack;
			lock (free) {
				if (free.TryGetValue(length, out stack) && stack.Count > 0) return stack.Pop();
			}
			return new T[length];
		}

		public static void Release(T[] array) {
			Stack<T[]> stack;
			lock (free) {
				if (!free.TryGetValue(array.Length, out stack)) free.Add(array.Length, stack = new Stack<T[]>());
				stack.Push(array);
			}
		}
	}

	/// <summary>
	/// One encoded frame. Its headers hold the frame index and the frequency in kHz.
	/// </summary>
	public struct VoicePacketWrapper {
		private const int HeaderLength = 12;

		public ulong Index;
		public int Frequency;
		public byte[] RawData;
		public UserItem userItem;
		private byte[] headers;

		public VoicePacketWrapper(ulong index, int frequency, byte[] rawData) {
			Index = index;
			Frequency = frequency;
			RawData = rawData;
			userItem = null;
			headers = null;
		}

		/// <summary>
		/// Rebuilds a frame from the bytes that ObtainHeaders gave and its raw data.
		/// </summary>
		public VoicePacketWrapper(byte[] headers, byte[] rawData) {
			if (headers.Length != HeaderLength) throw new ArgumentException("not voice packet headers");
			Index = BitConverter.ToUInt64(headers, 0);
			Frequency = BitConverter.ToInt32(headers, 8);
			RawData = rawData;
			userItem = null;
			this.headers = null;
		}

		public byte[] ObtainHeaders() {
			headers = TempArray<byte>.Obtain(HeaderLength);
			Buffer.BlockCopy(BitConverter.GetBytes(Index), 0, headers, 0, 8);
			Buffer.BlockCopy(BitConverter.GetBytes(Frequency), 0, headers, 8, 4);
			return headers;
		}

		public void ReleaseHeaders() {
			if (headers != null) TempArray<byte>.Release(headers);
			headers = null;
		}
	}

	public interface IAudioCodec {
		void OnAudioAvailable(BigArray<float> samples);
		VoicePacketWrapper? GetNextEncodedFrame();
		BigArray<float> DecodeFrame(VoicePacketWrapper frame);
		BigArray<float> GenerateMissingFrame(int frequency);
	}

	public class SpeexCodec : IAudioCodec {
		private const int Frequency = 16; // kHz
		private const int FrameLength = Frequency * 20;

		private List<float> buffered = new List<float>();

		// The argument is the real codec's option; this plain codec has none.
		public SpeexCodec(bool option) {
		}

		public void OnAudioAvailable(BigArray<float> samples) {
			for (int i = 0; i < samples.Length; i++) buffered.Add(samples[i]);
		}

		public VoicePacketWrapper? GetNextEncodedFrame() {
			if (buffered.Count < FrameLength) return null;
			byte[] rawData = new byte[FrameLength * 2];
			for (int i = 0; i < FrameLength; i++) Pcm16.Write(buffered[i], rawData, i * 2);
			buffered.RemoveRange(0, FrameLength);
			return new VoicePacketWrapper(0, Frequency, rawData);
		}

		public BigArray<float> DecodeFrame(VoicePacketWrapper frame) {
			return Pcm16.Read(frame.RawData, 0, frame.RawData.Length / 2);
		}

		public BigArray<float> GenerateMissingFrame(int frequency) {
			return new BigArray<float>(frequency * 20);
		}
	}

	/// <summary>
	/// 16-bit little-endian samples, as the codec frames and WAV files hold them.
	/// </summary>
	internal static class Pcm16 {
		public static BigArray<float> Read(byte[] data, int offset, int count) {
			BigArray<float> samples = new BigArray<float>(count);
			for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(data, offset + i * 2) / 32768f;
			return samples;
		}

		public static void Write(float sample, byte[] data, int offset) {
			short value = (short) Math.Round(Math.Max(-32768f, Math.Min(32767f, sample * 32768f)));
			data[offset] = (byte) value;
			data[offset + 1] = (byte) (value >> 8);
		}
	}
}
