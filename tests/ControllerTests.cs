/*
 * Tests dalvevikClientController against the server from ServerTest, with the test playing Unity's
 * part. It builds each controller's objects, sends Start, Update and OnApplicationQuit itself, and
 * reads the played samples back from WAV files named after each voice source. Join brings a
 * controller into the ship's channel. The tests then check that microphone audio arrives
 * unchanged, that bad payloads play nothing, that auto gain works, that sending ends after
 * leaving, and that quitting during connecting leaves no connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DaikonForge.VoIP;
using ixdaRia;
using UnityEngine;
using Xunit;

public class ControllerTests : ServerTest {
	/// <summary>
	/// Runs once for the class. The objects stay in the stub's static scene list, so every
	/// controller sees this server address (the port RelayTests uses) and this user name.
	/// </summary>
	static ControllerTests() {
		new GameObject("_Version").AddComponent<dalvevikVersion>().voicechatserver = Dns.GetHostName() + ":55555";
		new GameObject("_GameService").AddComponent<dalvevikGameService>().userName = "player";
		new GameObject("_GlobalVariables").AddComponent<dalvevikGlobalVariables>();
	}

	public ControllerTests() {
		// Once a client is in, the server listens and the controllers' first attempt succeeds.
		Connect("probe").Stop();
	}

	// One frame of the game: Unity's Update on each controller's object, 20 ms of game time.
	static bool Frame(params dalvevikClientController[] controllers) {
		Time.deltaTime = 0.02f;
		foreach (dalvevikClientController controller in controllers) controller.gameObject.SendMessage("Update");
		Thread.Sleep(5);
		// Returns true so that a call can lead a WaitFor condition with &&, giving one frame per
		// check.
		return true;
	}

	static bool InShip(dalvevikClientController controller, int userId, string shipName = "test") {
		ChannelItem ship = controller.DupeChannelList().Values.FirstOrDefault(c => c.packetChannel.name == controller.CurrentShipChannelName(shipName));
		return ship != null && ship.packetChannel.userList.Contains(userId);
	}

	// A controller on its object as the scene holds it, started.
	static dalvevikClientController Started(string voiceSourceName) {
		GameObject voiceSource = new GameObject(voiceSourceName);
		voiceSource.AddComponent<UnityAudioPlayer>();
		GameObject scene = new GameObject("_ClientController");
		scene.AddComponent<MicrophoneInputDevice>();
		dalvevikClientController controller = scene.AddComponent<dalvevikClientController>();
		controller.voiceSource = voiceSource;
		scene.SendMessage("Start");
		return controller;
	}

	// Started, connected and in the ship's channel.
	static dalvevikClientController Join(string voiceSourceName) {
		dalvevikClientController controller = Started(voiceSourceName);
		// The join is asked for only once a session id is seen, and Join returns when the
		// controller's own channel list shows it in the ship.
		WaitFor(() => Frame(controller) && controller.GetSessionID() != 0);
		controller.CheckAutoJoinShipVoiceChat("test");
		WaitFor(() => Frame(controller) && InShip(controller, controller.GetSessionID()));
		return controller;
	}

	static short[] Played(string voiceSourceName, int slot) {
		string path = voiceSourceName + "(Clone)-" + slot + ".wav";
		if (!File.Exists(path)) return new short[0];
		byte[] file = File.ReadAllBytes(path);
		// Skips the 44-byte WAV header and reads 16-bit samples, so a 684-byte file gives 320; a
		// file not yet written gives none.
		return Enumerable.Range(0, (file.Length - 44) / 2).Select(i => BitConverter.ToInt16(file, 44 + i * 2)).ToArray();
	}

	static void Quit(params dalvevikClientController[] controllers) {
		foreach (dalvevikClientController controller in controllers) controller.gameObject.SendMessage("OnApplicationQuit");
		foreach (string file in Directory.GetFiles(".", "*(Clone)-*.wav")) File.Delete(file);
	}

	[Fact]
	public void MicrophoneOfOneComesOutOfTheOthersPlayer() {
		string a = "A" + Guid.NewGuid().ToString("N"), b = "B" + Guid.NewGuid().ToString("N");
		dalvevikClientController speaker = Join(a);
		dalvevikClientController listener = Join(b);
		WaitFor(() => Frame(speaker, listener) && InShip(speaker, listener.GetSessionID()));

		// Samples run from -30000 to 29999. Since i * 97 % 60000 is never 30000 for i below 4000,
		// no sample is 0, and skipping leading zeros in what is heard lands exactly on the first
		// voice sample.
		short[] voice = Enumerable.Range(0, 4000).Select(i => (short) (i * 97 % 60000 - 30000)).ToArray();
		string mic = Path.GetTempFileName();
		using (BinaryWriter wav = new BinaryWriter(File.Create(mic))) {
			wav.Write("RIFF".ToCharArray());
			wav.Write(36 + voice.Length * 2);
			wav.Write("WAVEfmt ".ToCharArray());
			// The rest of a 44-byte PCM WAV header, with two 16-bit fields packed per int where
			// needed: mono at 16000 Hz, 32000 bytes a second, 2-byte blocks of 16 bits, then the
			// data chunk header with the sample byte count.
			foreach (int field in new[] { 16, 1 | 1 << 16, 16000, 32000, 2 | 16 << 16, 0x61746164, voice.Length * 2 }) wav.Write(field);
			foreach (short sample in voice) wav.Write(sample);
		}
		speaker.SetInputDevice(mic);
		Assert.Equal(mic, speaker.GetCurrentInputDevice());

		int slot = listener.DupeUserList()[speaker.GetSessionID()].speakerIndex;
		short[] heard = null;
		// The listener's slot for the speaker names the file to read. Leading zeros are skipped,
		// and the wait ends once at least 4000 samples follow them.
		WaitFor(() => Frame(speaker, listener) && (heard = Played(b, slot).SkipWhile(s => s == 0).ToArray()).Length >= voice.Length);
		Assert.Equal(voice, heard.Take(voice.Length));
		// The speaker hears only the listener's silent microphone, never its own voice.
		for (int i = 0; i < Client.MAX_VOICE_CHANNELS; i++) Assert.DoesNotContain(Played(a, i), s => s != 0);
		Quit(speaker, listener);
		File.Delete(mic);
	}

	[Fact]
	public void PayloadThatIsNoVoiceFramePlaysNothing() {
		string b = "B" + Guid.NewGuid().ToString("N");
		dalvevikClientController listener = Join(b);
		Client other = Connect("other");
		other.SwitchChannel(listener.CurrentShipChannelName("test"));
		WaitFor(() => Frame(listener) && InShip(listener, other.id) && other.channel_id != 0);

		// A real payload is a 0 byte, the header length, the headers and then the raw data, as
		// built below. These three break that form: a first byte of 1, a header length of 12 with
		// only two bytes behind it, and 3 header bytes followed by 2 data bytes.
		other.SendPacketData(TargetType.Channel, other.channel_id, new byte[] { 1, 0, 0 });
		other.SendPacketData(TargetType.Channel, other.channel_id, new byte[] { 0, 12, 0, 0 });
		other.SendPacketData(TargetType.Channel, other.channel_id, new byte[] { 0, 3, 0, 0, 0, 1, 1 });
		// Then one real frame, so that the listener is known to have handled all three.
		VoicePacketWrapper frame = new VoicePacketWrapper(0, 16, Enumerable.Repeat((byte) 1, 640).ToArray());
		byte[] headers = frame.ObtainHeaders();
		other.SendPacketData(TargetType.Channel, other.channel_id, new byte[] { 0, (byte) headers.Length }.Concat(headers).Concat(frame.RawData).ToArray());

		int slot = listener.DupeUserList()[other.id].speakerIndex;
		WaitFor(() => Frame(listener) && Played(b, slot).Length > 0);
		// The 640 bytes of 1 play as 320 samples of 257 (256 + 1 per byte pair). Nothing plays
		// before them, so none of the three bad payloads played.
		Assert.Equal(Enumerable.Repeat((short) 257, 320), Played(b, slot));

		// Auto gain brings the next frame to the players' peak of one half.
		listener.SetVoiceChatAutoGain(1);
		frame.Index = 1;
		// Reuses the first frame's header length, so ObtainHeaders must give the same length for
		// index 1.
		other.SendPacketData(TargetType.Channel, other.channel_id, new byte[] { 0, (byte) headers.Length }.Concat(frame.ObtainHeaders()).Concat(frame.RawData).ToArray());
		WaitFor(() => Frame(listener) && Played(b, slot).Length > 320);
		// Auto gain is turned off again before the check; from 257 to 16384 is a factor of 63.75.
		listener.SetVoiceChatAutoGain(0);
		Assert.Equal(Enumerable.Repeat((short) 16384, 320), Played(b, slot).Skip(320));
		Quit(listener);
		other.Stop();
	}

	[Fact]
	public void LeavingTheShipStopsTheVoiceAndTheNextShipIsJoined() {
		dalvevikClientController controller = Join("C" + Guid.NewGuid().ToString("N"));
		string ship = controller.CurrentShipChannelName("test");
		Client other = Connect("other");
		other.SwitchChannel(ship);
		// Waits until other has received data from the controller, so the controller is known to
		// be sending into the ship.
		WaitFor(() => Frame(controller) && other.CheckDataQueue() != null);

		controller.LeaveShipChannel();
		// Once the controller knows it is out, an NVP set behind its last frames marks where they end at other.
		WaitFor(() => Frame(controller) && !InShip(controller, controller.GetSessionID()));
		controller.NVPSet("left", "1", 0);
		WaitFor(() => other.GetNVPValue("left") == "1");
		while (other.CheckDataQueue() != null) { }
		// The first drain removes data sent before leaving. The check relies on data and NVPs
		// reaching other in the order sent: an empty queue once other sees 2 means these ten
		// frames sent nothing.
		for (int i = 0; i < 10; i++) Frame(controller);
		controller.NVPSet("left", "2", 0);
		WaitFor(() => other.GetNVPValue("left") == "2");
		Assert.Null(other.CheckDataQueue());

		controller.CheckAutoJoinShipVoiceChat("next");
		WaitFor(() => Frame(controller) && InShip(controller, controller.GetSessionID(), "next"));
		Quit(controller);
		other.Stop();
	}

	[Fact]
	public void QuitWhileConnectingLeavesNoConnection() {
		dalvevikClientController controller = Started("Q" + Guid.NewGuid().ToString("N"));
		// The first Update starts connecting, and the game quits at once.
		controller.gameObject.SendMessage("Update");
		Quit(controller);
		// Gives any connection attempt still running time to finish before the check.
		Thread.Sleep(1000);
		Assert.False(controller.IsConnected());
	}
}
