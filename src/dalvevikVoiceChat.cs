/*
 * Push-to-talk voice messaging for a Unity scene. Update polls a record control, asks for
 * microphone permission when no device was found, and starts a recording through the Recorder
 * coroutine while counting the time held. On release, or when the maximum length is reached,
 * StopAndSend ends the microphone, downsamples the clip and passes it to the network controller.
 * Received rebuilds an incoming buffer into a clip and plays it. During a call, OnGUI draws a
 * tinted panel above the chat area. The shared fields recording, recordingTime,
 * waitingForMicToKickIn and requestPending carry the push-to-talk state between frames and
 * coroutines.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Linq;

public class dalvevikVoiceChat : MonoBehaviour
{

	// Public ----------

	public enum VideoServer
	{
		LocalLoop,
		Photon,
		ixdaRia
	}

	public VideoServer 	videoServer 		= VideoServer.Photon;
	public GameObject 	videoObject;
	public AudioSource 	audioIn;
	public AudioSource 	audioOut;

	// Private ----------

	private int chunksPerFrame 		= 4;
	private int packetsPerFrame 	= 4;
	private int chunkSize 			= 16;
	private float pixelDeltaMagnitude 	= 0.002f;

	private bool audioOut3D 		= false;

	private int audioFrequency 		= 5000;
	private int audioPacketSize 	= 1000;
	private float audioThreshold 	= 0.1f;
	private float clearTime 		= 0f;
	private bool acousticEchoCancellation = true;

	private int width 				= 128;
	private int height 				= 128;

	private PhotonView audioView;
	private PhotonView videoView;

	private bool hasMicrophones 	= false;

	/// <summary>
	/// Rate requested from Microphone.Start. InitMicrophones clamps it into the default device's
	/// reported range and falls back to 44100 when the clamp yields 0.
	/// </summary>
	private int recordingFrequency 				= 8000;
	/// <summary>
	/// Rate the clip is downsampled to before sending. It is also sent along as the frequency the
	/// receiver rebuilds the clip with.
	/// </summary>
	private int downsampleFrequency 			= 8000;
	/// <summary>
	/// Length of the non-looping microphone buffer and the cap on recordingTime. Update stops and
	/// sends once the cap is reached, and the label texts count down from it.
	/// </summary>
	private int maxLengthInSeconds 				= 10;
	/// <summary>
	/// Clips of this length or shorter are downsampled but never sent.
	/// </summary>
	private float minimumClipLength				= 0.75f;
	private bool hasWebCam 						= false;

	private AudioClip recording;

	private bool initialized = false;
	private float recordingTime = 0f;
	/// <summary>
	/// Seconds that RecordPressed keeps reporting a press after input stops. A one-frame gap in
	/// input therefore does not trigger StopAndSend.
	/// </summary>
	private float endPressDecay = .1f;

	/// <summary>
	/// Set while Recorder waits a frame before Microphone.Start. During that frame IsRecording is
	/// still false, so without this flag a second Start would be issued.
	/// </summary>
	private bool waitingForMicToKickIn = false;

	private dalvevikOptions			options;
	private dalvevikAudioController 	dalvevikAudio;
	private dalvevikNetworkController dalvevikNet;
	private UIHelper			dalvevikUIHelper;
	private dalvevikChat				chat;

	private bool isMobile;

	private bool				videoInitialized		= false;
	private int 				camIndex 				= 0;
	private float				endPressDecayLeft 		= 0f;
	/// <summary>
	/// Keeps a held button from launching a new permission request every frame. Update clears it on
	/// release.
	/// </summary>
	private bool				requestPending 			= false;
	private bool				camRequestPending 		= false;
	private System.DateTime		lastReceived			= System.DateTime.Now;

	/// <summary>
	/// Adds two PhotonViews with synchronization off, observing this component, with fixed IDs 10
	/// and 20. The videoInitialized guard stops a repeat call from adding duplicates.
	/// </summary>
	private void InitVideoChat()
	{
		if (videoInitialized)
			return;

		audioView            			= gameObject.AddComponent<PhotonView>();
		audioView.synchronization 		= ViewSynchronization.Off;
		audioView.observed 				= this;
		audioView.viewID 				= 10;

		videoView 						= gameObject.AddComponent<PhotonView>();
		videoView.synchronization 		= ViewSynchronization.Off;
		videoView.observed 				= this;
		videoView.viewID 				= 20;

		videoInitialized 				= true;
	}

	/// <summary>
	/// Looks up the scene helpers that Update, OnGUI and StopAndSend rely on. It must run before
	/// them, so both Start and Update call it while initialized is false.
	/// </summary>
	private void Initialize()
	{
		DontDestroyOnLoad(gameObject);

		dalvevikUIHelper				= UIHelper.GetSceneUIHelper();
		dalvevikAudio				= dalvevikAudioController.GetSceneAudioController();
		dalvevikNet					= dalvevikNetworkController.GetSceneNetworkController();
		chat					= dalvevikChat.GetSceneChat();
		options					= dalvevikOptions.GetSceneOptions();
		isMobile				= dalvevikGlobalVariables.IsMobileDevice();

		InitVideoChat();
		InitMicrophones();

		initialized = true;
	}

	private void InitWebcam()
	{
		Debug.Log("Initializing Webcam");

		camRequestPending = false;
	}

	private void Start ()
	{
		DontDestroyOnLoad(gameObject);
		if (!initialized) Initialize();
	}

	public string RecordingString()
	{
		bool tightFit = UIHelper.TightFit();

		if(recording == null)
		{
			if(dalvevikGlobalVariables.IsOUYA())
				return "<color=#ff0000>Hold </color> to voice message <color=#00ff00>your ship</color>.";

			return "voice message to <color=#00ff00>your ship</color>.";
		}

		// For example, with recordingTime 2.5 this is 10 - 2.5, shown as "7.5".
		float timeLeft = maxLengthInSeconds - recordingTime;

		return "Recording time Left: <color=#ff0000>"+timeLeft.ToString("0.0")+"</color>";
	}

	public string LabelText()
	{
		string result		= dalvevikUIHelper.LanguageFilter("Record");

		if(recording == null)
		{
			return result;
		}

		float timeLeft 		= maxLengthInSeconds - recordingTime;
		return "<color=#aa0000>"+result+": "+timeLeft.ToString("0.0")+"</color>";
	}

	/// <summary>
	/// Checks the chat button flag, then on mobile any active touch inside the button. Each hit
	/// refreshes the decay, and without a hit the remaining decay (0.1 s) is spent by deltaTime
	/// while still returning true.
	/// </summary>
	private bool RecordPressed()
	{
		if (chat.recordButtonPressed)
		{
			endPressDecayLeft 	= endPressDecay;
			return true;
		}

		if (isMobile)
		{
			foreach (Touch touch in Input.touches)
			{
				if (touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled)
				{
					// Touch positions start at the bottom of the screen while GUI rects start at
					// the top, so y is flipped before the hit test.
					Vector2 tap 			= new Vector2(touch.position.x, Screen.height - touch.position.y);
					if (chat.recordButtonRect.Contains(tap))
					{
						Debug.Log("Chat was tapped");
						endPressDecayLeft 	= endPressDecay;
						return true;
					}
				}
			}
		}

		if(endPressDecayLeft > 0f)
		{
			endPressDecayLeft -= Time.deltaTime;
			return true;
		}

		return false;
	}

	public void WebCamInit()
	{
		if (hasWebCam) return;
		if (camRequestPending)
			return;
	}

	public void ResetVideo()
	{
		if (!hasWebCam) return;
		StartStopAudio(false);
	}

	public void StartStopAudio(bool startStop)
	{
		// Looks up a scene object by the name "AudioOut" rather than using the audioOut field.
		// Loop is set after both a stop and a start.
		GameObject audioOut = GameObject.Find("AudioOut");
		if (audioOut != null)
		{
			AudioSource audioOutSource = audioOut.GetComponent<AudioSource>();
			if (audioOutSource != null)
			{
				if (!startStop)
				{
					audioOutSource.Stop();
				}
				else
				{
					audioOutSource.Play();
				}
				audioOutSource.loop = true;
			}
		}
	}

	public void ResetTime()
	{
		lastReceived		= System.DateTime.Now;
	}

	private void HandleVideo()
	{

	}

	/// <summary>
	/// Drawn only while the chat is on a call. A 640x640 rect, scaled, is centred on the last chat
	/// rect and placed 60*_y plus 8*_y above it. For example, at scale 1 with a chat width of 400,
	/// x becomes chatRect.x - 120, and it is then clamped to the left margin.
	/// </summary>
	private void OnGUI()
	{
		if(chat.hailState != dalvevikChat.HailState.OnCall)
			return;

		float _x = 1f, _y = 1f;
		dalvevikUIHelper.GetScale(out _x, out _y);

		int texX 							= 640;
		int texY 							= 640;

		Rect videoButtonRect 				= new Rect(0, 0, texX*_x, texY*_y);

		Rect chatRect						= chat.lastChatRect;
		// A chat rect below the screen is pulled up to the bottom edge so the panel stays visible.
		if(chatRect.y > Screen.height)
			chatRect.y = Screen.height;

		videoButtonRect.y 					= chatRect.y - videoButtonRect.height - 60 * _y;
		videoButtonRect.x 					= chatRect.x;

		if(videoButtonRect.width 			< chatRect.width)
			videoButtonRect.x 				= chatRect.x + (chatRect.width - videoButtonRect.width) / 2f;

		if(videoButtonRect.width 			>= chatRect.width)
			videoButtonRect.x 				= chatRect.x - (videoButtonRect.width - chatRect.width) / 2f;

		if(videoButtonRect.x 				< dalvevikUIHelper.masterMarginLeft)
			videoButtonRect.x 				= dalvevikUIHelper.masterMarginLeft;

		videoButtonRect.y 					-= 8*_y;

		// The backing rect is 4 scaled pixels larger on each side than the video rect.
		Rect videoButtonBackingRect 		= new Rect(videoButtonRect);

		videoButtonBackingRect.x 			-= 4*_x;
		videoButtonBackingRect.y 			-= 4*_y;
		videoButtonBackingRect.width 		+= 8*_x;
		videoButtonBackingRect.height 		+= 8*_y;

		Color colorForRight 				= dalvevikUIHelper.colorBlue;
		colorForRight.a 					= 0.7f;

		GUI.color 							= colorForRight;
		GUI.DrawTexture(videoButtonBackingRect, dalvevikUIHelper.whiteTex);
		// Restored so later GUI draws are not tinted.
		GUI.color 							= Color.white;

		return;
	}

	[RPC]
	public void ReceiveVideo(int x, int y, byte[] videoData)
	{
		lastReceived = System.DateTime.Now;
		return;
	}

	[RPC]
	public void ReceiveAudio(int micPosition, int length, byte[] audioData)
	{
		lastReceived = System.DateTime.Now;
		return;
	}

	void FixedUpdate()
	{
		HandleVideo();
	}

	private void Update()
	{
		if(!initialized)
			Initialize();

		if(RecordPressed())
		{
			// With no microphone, a press only asks for permission and records nothing.
			if(!hasMicrophones)
			{
				if(!requestPending)
					StartCoroutine(RequestAuthorize());

				return;
			}

			// Recorder waits one frame, so this branch runs again on the next frame. Its second
			// Recorder call exits because waitingForMicToKickIn is set.
			if(!Microphone.IsRecording(null))
			{
				recordingTime					= 0f;
				StartCoroutine(Recorder());
			}
			else
			{
				waitingForMicToKickIn			= false;
				recordingTime					+= Time.deltaTime;

				// The clip buffer is full at this point. If the button is still held, recording
				// restarts on a following frame.
				if(recordingTime >= maxLengthInSeconds)
				{
					StartCoroutine(StopAndSend());
				}
			}

			return;
		}

		waitingForMicToKickIn					= false;

		// let go
		if(recording != null)
			StartCoroutine(StopAndSend());

		// Lets the next press ask for permission again.
		requestPending							= false;
	}

	/// <summary>
	/// Ends the microphone first, then waits a frame before reading the clip. Only clipLength
	/// seconds are downsampled, and recording is cleared so Update does not send the same clip
	/// twice. For example, a 0.5 s press is not sent because 0.5 ≤ 0.75.
	/// </summary>
	private IEnumerator StopAndSend()
	{
		Microphone.End(null);
		// A button still held restarts the recording next frame and sets recordingTime to 0.
		float clipLength		= recordingTime;
		yield return null;

		if(recording != null)
		{
			int newNumberOfSamples = 0;
			byte[] buffer 		= dalvevikAudioController.DownSampleToByteBuffer(recording, downsampleFrequency, clipLength, out newNumberOfSamples);
			recording			= null;

			if(clipLength > minimumClipLength)
				dalvevikNet.SendVoiceChat(buffer,
					         clipLength,
					         downsampleFrequency,
					         1,
					         newNumberOfSamples);
		}
	}

	/// <summary>
	/// Reverses the sender's path, turning bytes into floats, then into a clip, and plays it. The
	/// parameters match the arguments passed to SendVoiceChat.
	/// </summary>
	public void Received(byte[] buffer, float clipLength, int frequency, int channels, int numberOfSamples)
	{
		float[] samples		= dalvevikAudioController.ByteToFloat(buffer);

		AudioClip newClip	= dalvevikAudioController.FloatArrayToAudioClip(samples, frequency, channels, numberOfSamples);
		dalvevikAudio.PlayVoiceChat(newClip);
	}

	/// <summary>
	/// hasMicrophones becomes true if any device is listed, but the rate is clamped against the
	/// default device's caps. For example, min 16000 raises 8000 to 16000, while min 0 and max 0
	/// give 0 and then 44100.
	/// </summary>
	private void InitMicrophones()
	{
		int minFreq			= 0;
		int maxFreq			= 0;

		foreach(string device in Microphone.devices)
		{
			Microphone.GetDeviceCaps(device, out minFreq, out maxFreq);
			hasMicrophones	= true;
		}

		Microphone.GetDeviceCaps(null, out minFreq, out maxFreq);

		if(minFreq > recordingFrequency)
			recordingFrequency = minFreq;
		if(recordingFrequency > maxFreq)
			recordingFrequency = maxFreq;

		if(recordingFrequency == 0)
			recordingFrequency = 44100;
	}

	/// <summary>
	/// Yields until the user answers. On a grant it re-runs InitMicrophones so the next press can
	/// record.
	/// </summary>
	public IEnumerator RequestAuthorize()
	{
		requestPending		= true;
		yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);
		if (Application.HasUserAuthorization(UserAuthorization.Microphone))
		{
			InitMicrophones();
		}
	}

	/// <summary>
	/// Starts a non-looping clip on the default device one frame after the flag is set. Assigning
	/// recording switches the labels to the countdown and makes a release call StopAndSend.
	/// </summary>
	private IEnumerator Recorder()
	{
		if(!waitingForMicToKickIn)
		{
			waitingForMicToKickIn		= true;
			yield return null;

			recording = Microphone.Start(null, false, maxLengthInSeconds, recordingFrequency);
		}

		yield return null;
	}
}
