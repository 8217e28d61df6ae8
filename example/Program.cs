/*
 * Runs a dalvevikClientController outside Unity for a set number of seconds. It builds the game
 * objects the controller works with and drives Start and Update by hand, about every 20 ms. Once
 * the server has given a session id, it feeds the WAV file in as the microphone and joins the
 * ship's voice channel. At the end it prints the users and channels the controller knows and sends
 * OnApplicationQuit.
 */
using System;
using System.Diagnostics;
using System.Threading;

using UnityEngine;
using DaikonForge.VoIP;
using ixdaRia;

// Plays the scene's and Unity's part for dalvevikClientController, and no more.
// Arguments: voicechatserver (host:port), user name, ship name, microphone WAV, run time in seconds.
public class Example
{
	public static void Main(string[] args)
	{
		new GameObject("_Version").AddComponent<dalvevikVersion>().voicechatserver = args[0];
		new GameObject("_GameService").AddComponent<dalvevikGameService>().userName = args[1];
		new GameObject("_GlobalVariables").AddComponent<dalvevikGlobalVariables>();
		
		GameObject voiceSource = new GameObject(args[1] + "-voice");
		voiceSource.AddComponent<UnityAudioPlayer>();
		
		GameObject scene = new GameObject("_ClientController");
		scene.AddComponent<MicrophoneInputDevice>();
		scene.AddComponent<dalvevikClientController>().voiceSource = voiceSource;
		dalvevikClientController controller = dalvevikClientController.GetSceneClientController();
		
		scene.SendMessage("Start");
		bool joined = false;
		Stopwatch clock = Stopwatch.StartNew();
		double last = 0;
		while (clock.Elapsed.TotalSeconds < double.Parse(args[4]))
		{
			Thread.Sleep(20);
			double now = clock.Elapsed.TotalSeconds;
			// Time.deltaTime gets the real time since the last frame, for example 0.021 when the
			// 20 ms sleep ran one millisecond over.
			Time.deltaTime = (float) (now - last);
			last = now;
			scene.SendMessage("Update");
			
			// The flag keeps the input switch and the ship join to the first frame that has a
			// nonzero session id.
			if (!joined && controller.GetSessionID() != 0)
			{
				controller.SetInputDevice(args[3]);
				controller.CheckAutoJoinShipVoiceChat(args[2]);
				joined = true;
			}
		}
		
		foreach (UserItem user in controller.DupeUserList().Values)
		{
			Console.WriteLine("user " + user.packetUser.id + " " + user.packetUser.name);
		}
		foreach (ChannelItem channel in controller.DupeChannelList().Values)
		{
			Console.WriteLine("channel " + channel.packetChannel.name + ": " + string.Join(",", channel.packetChannel.userList));
		}
		scene.SendMessage("OnApplicationQuit");
	}
}
