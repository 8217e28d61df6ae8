/*
 * Runs the game's voice chat client as a scene object that lives across scene loads. It connects
 * on a worker thread, and Update retries the connection and sends pings. The channel and
 * name-value wrappers do nothing while no client exists. Microphone buffers pass through the codec
 * into numbered frames that go to the current channel. Update drains incoming data packets,
 * decodes them and hands each to the audio player picked by the sender's speaker index. Input
 * device and auto gain settings are kept in PlayerPrefs and applied again in Start.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Threading;

using DaikonForge.VoIP;

using ixdaRia;

public partial class dalvevikClientController : MonoBehaviour 
{
	/// <summary>
	/// Host and port used when the version object gives no voice chat server.
	/// </summary>
	string server = "voicechat.example";
	int port = 55555;
	
	/// <summary>
	/// Password handed to every Client that HandleConnect creates.
	/// </summary>
	string pw = "YOUR_VOICE_SERVER_PASSWORD";

	private Client client = null;
	private Thread connectThread = null;
	private AudioInputDeviceBase microphone = null;
	private IAudioCodec codec = null;
	
	dalvevikVersion version = null;
	dalvevikGameService gs = null;
	dalvevikGlobalVariables dalvevikGlobal = null;
	
	public GameObject voiceSource = null;
	
	/// <summary>
	/// Seconds until Update may try to connect again; Update clamps it to 0..30, and a value of 0
	/// while disconnected starts Connect.
	/// </summary>
	public float timeLeftForConnectAttempt = 0.0f;
	
	MicrophoneInputDevice mic = null;
	
	/// <summary>
	/// One player per voice channel slot, built in SetupAudioPlayers and indexed by each sender's
	/// speakerIndex.
	/// </summary>
	List<UnityAudioPlayer> audioPlayerList = null;
	int nextAudioPlayer;
	
	/// <summary>
	/// Seconds left in the push-to-talk window; SetPushToTalk fills it to pushToTalkSet and Update
	/// counts it down, so PushToTalk stays true for 1.5 s after the last call.
	/// </summary>
	float pushToTalk = 0.0f;
	float pushToTalkSet = 1.5f;
	
	/// <summary>
	/// Seconds between pings while a client exists.
	/// </summary>
	float timeForPing = 15.0f;
	float timeForPingLeft = 0.0f;
	
	/// <summary>
	/// Setting this in the Inspector logs NVPDebug once on the next Update, which then clears it.
	/// </summary>
	public bool debugNVP = false;
	
	public bool PushToTalk()
	{
		return (pushToTalk > 0.0f);
	}
	
	public void SetPushToTalk()
	{
		pushToTalk = pushToTalkSet;
	}
	
	public int VoiceChatAutoJoinShip()
	{
		// Auto join counts as on (1) when the preference was never stored.
		return PlayerPrefs.GetInt("voiceChatAutoJoinShip",1);
	}
	
	public int VoiceChatAutoGain()
	{
		// Auto gain counts as off (0) when the preference was never stored.
		return PlayerPrefs.GetInt("voiceChatAutoGain",0);
	}
	
	public string GetCurrentInputDevice()
	{
		if (mic == null) { return null; }
		return mic.ActiveDevice;
	}
	
	public void SetInputDevice(string device)
	{
		PlayerPrefs.SetString("voiceChatInputDevice",device);
		// The component is looked up again here, so a call made before Start still reaches the
		// microphone.
		mic = GetComponent<MicrophoneInputDevice>();
		if (mic != null)
		{
			mic.ChangeMicrophoneDevice(device);
		}
	}
	
	public void SetVoiceChatAutoGain(int value)
	{
		PlayerPrefs.SetInt("voiceChatAutoGain",value);
		
		if (audioPlayerList == null) { return; }
		foreach (UnityAudioPlayer player in audioPlayerList)
		{
			// Any nonzero value turns equalizing on; only 0 turns it off.
			if (value == 0)
			{
				player.Equalize = false;
			}
			else
			{
				player.Equalize = true;
			}
		}
	}
	
	public void SetVolume(float v)
	{
		if (audioPlayerList == null) { return; }
		
		foreach (UnityAudioPlayer player in audioPlayerList)
		{
			player.SetVolume(v);
		}
	}
	
	public void LeaveChannel(string name)
	{
		if (client == null) { return; }
		client.SendLeaveChannel(name);
	}
	
	public void LeaveScenarioChannel()
	{
		if (client == null) { return; }
		client.SendLeaveChannelByPrefix("quintet_scenario|");
	}
	
	public string CurrentShipChannelName(string currentShipName)
	{
		// Ship channels are this prefix plus the ship name, which is the prefix LeaveShipChannel
		// leaves by.
		return "quintet_ship|"+currentShipName;
	}
	
	public void CheckAutoJoinShipVoiceChat(string currentShipName)
	{
		if (VoiceChatAutoJoinShip() == 0) { return; }
		if (client == null) { return; }
		// A channel_id of 0 means no channel, so auto join never pulls the user out of a channel
		// already joined.
		if (client.channel_id != 0) { return; }
		if (currentShipName == null) { return; }
		
		string channelName = CurrentShipChannelName(currentShipName);
		
		SwitchChannel(channelName);
	}
	
	public void LeaveShipChannel()
	{
		if (client == null) { return; }
		client.SendLeaveChannelByPrefix("quintet_ship|");
	}
	
	public string GetNVPValue(string name)
	{
		if (client == null) { return string.Empty; }
		return client.GetNVPValue(name);
	}
	
	public void NVPSet(string nvpName,string nvpValue,int persist)
	{
		if (client == null) { return; }
		// The name and value are logged only inside the editor.
		if (dalvevikGlobalVariables.IsUnityEditor()) { Debug.Log("NVPSet: ["+nvpName+"|"+nvpValue+"]"); }
		client.SendNVPSet(nvpName,nvpValue,persist);
	}
	
	public void NVPRemove(string nvpName)
	{
		if (client == null) { return; }
		client.SendNVPRemove(nvpName);
	}
	
	public string NVPDebug()
	{
		if (client == null) { return string.Empty; }
		return client.NVPDebug();
	}
	
	public void NVPRemoveByPrefix(string prefix)
	{
		if (client == null) { return; }
		client.SendNVPRemoveByPrefix(prefix);
	}
	
	public static dalvevikClientController GetSceneClientController()
	{
		GameObject controller = GameObject.Find("_ClientController");
		return controller.GetComponent<dalvevikClientController>();
	}
	
	void Start () 
	{
		pushToTalk = 0.0f;
		
		// Keeps the connection and the audio players alive across scene loads.
		DontDestroyOnLoad(this.gameObject);
		
		// The players must exist before auto gain is applied below, since SetVoiceChatAutoGain
		// returns early on a null list.
		SetupAudioPlayers();
		
		mic = GetComponent<MicrophoneInputDevice>();
		
		dalvevikGlobal = dalvevikGlobalVariables.GetSceneGlobalVariables();
		
		version = dalvevikVersion.GetSceneVersion();
		
		gs = dalvevikGameService.GetSceneGameService();
		
		SetVoiceChatAutoGain(VoiceChatAutoGain());
		
		string device = PlayerPrefs.GetString("voiceChatInputDevice",string.Empty);
		SetInputDevice(device);
	}
	
	void SetupAudioPlayers()
	{
		audioPlayerList = new List<UnityAudioPlayer>();
		
		for (int i = 0; i < Client.MAX_VOICE_CHANNELS; i++)
		{
			GameObject source = (GameObject) Instantiate(voiceSource);
			// Each copy gets its slot number as a suffix, such as "-0" for the first.
			source.name = source.name + "-" + i.ToString();
			source.transform.parent = transform;
			
			UnityAudioPlayer player = source.GetComponent<UnityAudioPlayer>();
			audioPlayerList.Add(player);
		}
		
		nextAudioPlayer = 0;
	}
	
	public int GetSessionID()
	{
		// 0 stands for no session while disconnected or without a client.
		if (IsConnected() == false) { return 0; }
		if (client == null) { return 0; }
		
		return client.id;
	}
	
	public Dictionary<int,ChannelItem> DupeChannelList()
	{
		if (client == null) { return null; }
		return client.DupeChannelList();
	}
	
	public Dictionary<int,UserItem> DupeUserList()
	{
		if (client == null) { return null; }
		return client.DupeUserList();
	}
	
	public void SwitchChannel(string name)
	{
		if (client == null) { return; }
		if (IsConnected() == false) { return; }
		
		client.SwitchChannel(name);
	}
	
	public void Disconnect()
	{
		// A connect still running sets client when it ends, so it is waited for first.
		if (connectThread != null) { connectThread.Join(); }
		if (client != null)
		{
			client.Stop();
		}
		// With the timer at 0, Update starts a new connection on its next frame whenever this
		// object is still active.
		timeLeftForConnectAttempt = 0.0f;
		client = null;
	}
	
	public bool IsConnected()
	{
		if (client == null) { return false; }
		return client.IsConnected();
	}
	
	public void Connect()
	{
		if (IsConnected()) { return; }
		
		pushToTalk = 0.0f;
		
		ixdaRia.Logger.Log(GetType().ToString(),"Connect...");
		
		// The client whose connection dropped is replaced, so it is stopped first.
		if (client != null) { client.Stop(); }
		
		// The client is built on a worker thread so a slow connect does not stall the frame;
		// HandleConnect assigns client when it finishes.
		connectThread = new Thread(HandleConnect);
		connectThread.Start();
	}
	
	public void Reconnect()
	{
		Disconnect();
		// With the timer at 0.1 s, Update calls Connect about a tenth of a second later.
		timeLeftForConnectAttempt = 0.1f;
	}
	
	void HandleConnect()
	{
		string connectTo = server;
		int connectPort = port;
		
		// A value in host:port form replaces both host and port, while a value without a colon
		// replaces only the host and keeps port 55555.
		if (version.voicechatserver != string.Empty)
		{
			string[] parts = version.voicechatserver.Split(':');
			connectTo = parts[0];
			if (parts.Length > 1) { connectPort = dalvevikGlobalVariables.CheckInt(parts[1]); }
		}
		
		// Assigned on the worker thread; Update and Disconnect read it on the main thread.
		client = new Client(connectTo,connectPort,gs.userName,pw);
		client.Start();
	}
	
	// Update is called once per frame
	void Update () 
	{
		if (debugNVP) 
		{
			debugNVP = false;
			Debug.Log(NVPDebug());
		}
		
		pushToTalk = Mathf.Clamp(pushToTalk - Time.deltaTime,0.0f,pushToTalkSet);
		
		// Each attempt sets the timer to 30 s, so a failing server is retried at most every 30 s
		// unless Reconnect lowers the timer.
		timeLeftForConnectAttempt = Mathf.Clamp(timeLeftForConnectAttempt - Time.deltaTime,0.0f,30.0f);
		if (IsConnected() == false)
		{
			if (timeLeftForConnectAttempt <= 0.0f)
			{
				Connect();
				timeLeftForConnectAttempt = 30.0f; // keep this high, will get adjusted in states
			}
		}
		if (client == null) { return; }
		
		// Counts down from 15 s; at 0 it sends one ping and refills the timer.
		timeForPingLeft = Mathf.Clamp(timeForPingLeft - Time.deltaTime,0.0f,timeForPing);
		if (timeForPingLeft == 0.0f)
		{
			client.SendPacketPing();
			timeForPingLeft = timeForPing;
		}
		
		// Drains queued incoming data packets, at most 2001 per frame. The loop also stops when
		// the queue is empty or on the first item that is not DataIncoming.
		int count = 0;
		bool finished = false;
		VoicePacketWrapper voicePacket = new VoicePacketWrapper();
		while (finished == false)
		{
			PacketItem item = client.CheckDataQueue();
			if (item != null)
			{
				PacketType type = item.packet.GetPacketType();
				
				if (type == PacketType.DataIncoming)
				{
					// Only packets that ProcessRawBuf turns into voicePacket are decoded; the same
					// wrapper is reused for every item in this frame.
					if (ProcessRawBuf(item,ref voicePacket))
					{
						ReceiveAudioData(voicePacket);
					}
					
					count++;
					if (count > 2000) {  finished = true; }
				}
				else
				{
					finished = true;
				}
			}
			else
			{
				finished = true;
			}
		}
	}
	
	void OnDisable()
	{
		// Disconnect joins the connect thread and stops the client, so nothing keeps running once
		// the object is disabled.
		Disconnect();
	}
	
	void OnApplicationQuit() 
	{
		Disconnect();
	}
	
	void Awake()
	{
		// The codec is built in Awake, so it exists before recording starts and microphone
		// callbacks arrive.
		codec = GetCodec();
		
		// Get the audio input device
		microphone = GetComponent<AudioInputDeviceBase>();
		if (microphone == null)
		{
			Debug.LogError("No audio input component attached to microphone", this);
			return;
		}
		
		// Listen to the microphone's OnAudioBufferReady event so we know when
		// new audio data is ready
		microphone.OnAudioBufferReady += OnMicrophoneDataReady;
		
		// Start recording from the device
		microphone.StartRecording();
	}
    
	void OnDestroy()
	{
		if (microphone != null)
		{
			// Unregister from the microphone's event and stop recording
			microphone.OnAudioBufferReady -= OnMicrophoneDataReady;
			microphone.StopRecording();
		}
	}
	
    void OnAudioDataEncoded(VoicePacketWrapper encodedFrame)
    {		
		if (client == null) { return; }
		if (client.IsConnected() == false) { return; }
		if (client.channel_id == 0) { return; }
		
		byte[] headerBuf = encodedFrame.ObtainHeaders();
		
		// Layout: a 0 byte, the header length, the header, then the encoded audio. For example, a
		// 6-byte header and 40 bytes of audio give 48 bytes, with the header at 2..7 and the audio
		// from 8.
		byte[] packetBuffer = TempArray<byte>.Obtain(2 + headerBuf.Length + encodedFrame.RawData.Length);
		
		int index = 0;
		packetBuffer[index++] = 0;
		// The header length is stored in a single byte.
		packetBuffer[index++] = (byte) headerBuf.Length;
		System.Buffer.BlockCopy(headerBuf, 0, packetBuffer, index, headerBuf.Length);
		index += headerBuf.Length;
		System.Buffer.BlockCopy(encodedFrame.RawData, 0, packetBuffer, index, encodedFrame.RawData.Length);
		
        client.SendPacketData(TargetType.Channel,client.channel_id, packetBuffer);
		
		// The pooled buffer is released only after SendPacketData has used it, and the frame's
		// headers are released after that.
		TempArray<byte>.Release(packetBuffer);
		encodedFrame.ReleaseHeaders();
    }
	
	private IAudioCodec GetCodec()
	{
		return new SpeexCodec(true);
	}
	
	private void ReceiveAudioData(VoicePacketWrapper encodedFrame)
	{
		if (encodedFrame.userItem == null)
		{
			Debug.LogError("encodedFrame.userItem is NULL");
			return;
		}
		
		int speakerIndex = 0;
		if (encodedFrame.userItem != null)
		{
			speakerIndex = encodedFrame.userItem.speakerIndex;
		}
		
		// The sender's speakerIndex picks which of the MAX_VOICE_CHANNELS players buffers this
		// audio.
		UnityAudioPlayer player = audioPlayerList[speakerIndex];
		try 
		{
			// disregard any audio frames before the packet we're expecting
			if (encodedFrame.Index < encodedFrame.userItem.nextExpectedIndex) { return; }

            // make sure the audio player is using the same sample rate as the one
            // encoded in this data packet. It could be the case that 2 people are
            // talking at the same time, but using different sample rates on their
            // microphones (resulting in different sampling rates in the packets)
            // If this happens, it will probably sound really bad, but it shouldn't
            // throw a hard exception in Unity
			player.SetSampleRate(encodedFrame.Frequency * 1000);
			
			// handle missing packets
			if ((encodedFrame.userItem.nextExpectedIndex != 0) &&
				(encodedFrame.Index != encodedFrame.userItem.nextExpectedIndex) &&
                player.PlayingSound)
			{
				// missing packet(s), generate an empty frame (per sample sequenced in packet) 
				// or let the codec use PLC/FEC (if supported)
				int count = (int) (encodedFrame.Index - encodedFrame.userItem.nextExpectedIndex);
				
				// Example: nextExpectedIndex 10 and Index 13 give count 3, so three filler frames
				// go in before frame 13. This happens only after a first frame was received and
				// while the player is still sounding.
				for (int pIndex = 0; pIndex < count; pIndex++)
				{
					BigArray<float> pcmData = codec.GenerateMissingFrame(encodedFrame.Frequency);
                    player.BufferAudio(pcmData);
				}
			}
						
			// finally, decode the actual audio data
			BigArray<float> playbackData = codec.DecodeFrame(encodedFrame);
			// Decoded samples are queued on the player after any filler frames, which keeps their
			// order.
			player.BufferAudio(playbackData);
			
			// After frame 13 the next expected index is 14, so a late copy of 13 or anything
			// earlier is dropped by the check above.
			encodedFrame.userItem.nextExpectedIndex = encodedFrame.Index + 1;
		}
		catch (System.Exception ex)
		{
			// Any failure is logged and the frame is dropped without advancing nextExpectedIndex.
			string stackTrace = string.Empty;
			if (ex.StackTrace != null) { stackTrace = ex.StackTrace; }
			Debug.LogError(ex.Message + "\n" + stackTrace);
		}
	}

	/// <summary>
	/// Subscribed in Awake, this receives each microphone buffer and its frequency.
	/// </summary>
	protected virtual void OnMicrophoneDataReady(BigArray<float> newData, int frequency)
	{
		if (client == null) { return; }
		
		try 
		{
			// Without myUserItem the buffer never reaches the codec.
			if (client.myUserItem == null) { return; }
			
			// let the codec handle the incoming data
			codec.OnAudioAvailable(newData);
			
			// get the next block of encoded data
			VoicePacketWrapper? encodedFrame = codec.GetNextEncodedFrame();
			while (encodedFrame != null)
			{
				VoicePacketWrapper frame = encodedFrame.Value;
				// Each frame takes the next number from myUserItem.nextFrameIndex, and receivers
				// compare it with nextExpectedIndex to find gaps.
				frame.Index = client.myUserItem.nextFrameIndex++;
				// send the encoded audio data to the current channel
				OnAudioDataEncoded(frame);
				
				// ask for the next encoded frame
				encodedFrame = codec.GetNextEncodedFrame();
			}
			// The time is stored after every encoded frame from this buffer has been sent.
			client.myUserItem.lastIncomingVoicePacket = System.DateTime.Now;
		}
		catch (System.Exception ex)
		{
			Debug.LogError(ex.Message + "\n" + ex.StackTrace);
		}
	}
}
