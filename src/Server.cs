/*
 * Runs a TCP relay server. A background thread binds the listener and then runs Maintenance every
 * maintTime seconds, while accept callbacks register each new connection as a User. Each User's
 * buffer calls back into HandleIncoming, which dispatches by packet type: it relays data, answers
 * list requests, or changes the shared users, channels and name/value pairs and broadcasts every
 * change. Each of the three dictionaries has its own lock, and where two are held at once
 * channelListLock is taken before userListLock. Start creates those locks and collections, so it
 * has to run before the accept and message paths.
 */
using UnityEngine;
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ixdaRia {
	public class Server {

		private Thread mainThread = null;
		private Socket listener = null;

		/// <summary>
		/// Guards userList. C# locks are reentrant, so MessageUsers can run while a caller already
		/// holds this lock.
		/// </summary>
		private object userListLock = null;
		private Dictionary<int,User> userList = null;

		private object channelListLock = null;
		private Dictionary<int,Channel> channelList = null;

		private object nvpListLock = null;
		private Dictionary<string,NVP> nvpList = null;

		private System.Random rnd = null;
		/// <summary>
		/// TCP port the listener binds to.
		/// </summary>
		private int port = 55555;
		/// <summary>
		/// Time between maintenance passes; it is also the factor that CheckEmpty's result is
		/// multiplied by to give the channel expiry threshold.
		/// </summary>
		private int maintTime = 30; //seconds

		public Server() {
		}

		/// <summary>
		/// If the server is already running, Stop tears down the old thread, listener and users
		/// first. Fresh collections then replace the old ones, so every earlier user, channel and
		/// pair is discarded.
		/// </summary>
		public void Start() {
			if (mainThread != null || userList != null) {
				Stop();
			}

			userListLock = new object();
			userList = new Dictionary<int,User>();

			channelListLock = new object();
			channelList = new Dictionary<int, Channel>();

			nvpListLock = new object();
			nvpList = new Dictionary<string, NVP>();

			// Fixed channels use ids below 1024, so they never collide with generated channel ids.
			// They are created with the flag false, while channels created on join get true.
			channelList.Add(1, new Channel(1, "quintet_pre|Alpha", false));
			channelList.Add(2, new Channel(2, "quintet_pre|Beta", false));
			channelList.Add(3, new Channel(3, "quintet_pre|Delta", false));
			channelList.Add(255, new Channel(255, "quintet_pre_SYSOP|SYSOP", false));

			rnd = new System.Random();

			mainThread = new Thread(RunServer);
			mainThread.Start();
		}

		private void RunServer() {
			Thread.CurrentThread.Name = "ixdaRia:RunServer()";

			if (!Bind()) {
				return;
			}

			// Loops until Stop aborts the thread. Maintenance catches its own exceptions, so one
			// failed pass does not end the loop.
			while(true) {
				Thread.Sleep(maintTime * 1000);
				Maintenance(); 
			}
		}

		/// <summary>
		/// Sends a serialized packet to every channel member except excludeID. User ids are at
		/// least 1, so passing -1 excludes nobody. The lock is taken once per member, so members
		/// removed in the meantime are skipped without error.
		/// </summary>
		public void MessageChannel(Channel channel, int excludeID, PacketType packetType, string json) {
			if (channel == null) return;
			if (channel.userList == null) return;
			if (channel.userList.Count <= 0) return;
			foreach(int user_id in channel.userList) {
				if (user_id == excludeID) continue;
				User user = null;
				lock(userListLock) {
					if (userList.TryGetValue(user_id, out user)) {
						user.SendData(packetType, json);
					}
				}
			}
		}

		/// <summary>
		/// Same as the overload above, but forwards bytes that are already framed; RelayData builds
		/// them once for all receivers.
		/// </summary>
		public void MessageChannel(Channel channel, int excludeID, byte[] data) {
			if (channel == null) return;
			if (channel.userList == null) return;
			if (channel.userList.Count <= 0) return;
			foreach(int user_id in channel.userList) {
				if (user_id == excludeID) continue;
				User user = null;
				lock(userListLock) {
					if (userList.TryGetValue(user_id, out user)) {
						user.SendData(data);
					}
				}
			}
		}

		/// <summary>
		/// Broadcasts while holding userListLock, so no user can be added or removed during the
		/// send.
		/// </summary>
		public void MessageUsers(int excludeID, PacketType packetType, string json) {
			if (userList == null) return;
			if (userList.Count <= 0) return;
			lock(userListLock) {
				foreach (User user in userList.Values) {
					if (user.id == excludeID) continue;
					user.SendData(packetType, json);
				}
			}
		}

		/// <summary>
		/// Frames the payload once with the sender's id, then delivers it to each listed user and
		/// to the members of each listed channel, always skipping the sender. A user reached both
		/// ways gets one copy per route, and unknown ids are ignored.
		/// </summary>
		private void RelayData(int source_id, Packet packet) {
			byte[] data = packet.GetDataPacket(source_id);

			if (packet.userTargets != null) {
				foreach (int user_id in packet.userTargets) {
					if (source_id == user_id) continue;
					User user = null;
					lock(userListLock) {
						if (userList.TryGetValue(user_id, out user)) {
							user.SendData(data);
						}
					}

				}
			}

			if (packet.channelTargets != null) {
				foreach (int channel_id in packet.channelTargets) {
				lock(channelListLock) {
						Channel channel;

						if (channelList.TryGetValue(channel_id, out channel)) {
							MessageChannel(channel, source_id, data);
						}
					}

				}

			}
		}

		/// <summary>
		/// Takes one queued packet from the user's buffer and acts on it. Any failure, such as JSON
		/// that does not parse, is logged and swallowed, so no exception leaves this method.
		/// </summary>
		public void HandleIncoming(User user) {
			Packet p = user.CheckIncoming();
			if (p == null) return;

			try {
			PacketType packetType = p.GetPacketType();

			if (packetType == PacketType.Data) {
				RelayData(user.id, p);
				return;
			} else if (packetType == PacketType.Connect) {
				// The user dictionary stays locked across the rename and the broadcast, so every
				// user present, the sender included, gets the same UserUpdate.
				lock(userListLock) {
					string json = p.ToString();
					PacketConnect connectPacket = Json.FromJson<PacketConnect>(json);

					if (connectPacket.version == "1.0") {
						// kill this version 1.0 connection
						user.Stop();
						return;
					}

					user.SetName(connectPacket.name);
					string userJson = Json.ToJson(user);

					foreach (User u in userList.Values) {
						u.SendData(PacketType.UserUpdate, userJson);
					}
				}
			} else if (packetType == PacketType.Ping) {
				// Replies with a newly built empty Ping instead of echoing the received bytes.
				PacketPing ping = new PacketPing();
				byte[] pingData = ping.ToPacketData(PacketType.Ping);
				user.SendData(pingData);
			} else if (packetType == PacketType.UserList) {
				lock(userListLock) {
					string json = Json.ToJson(userList);
					user.SendData(PacketType.UserList, json);
				}
			} else if (packetType == PacketType.ChannelList) {
				lock(channelListLock) {
					string json = Json.ToJson(channelList);
					user.SendData(PacketType.ChannelList, json);
				}
			} else if (packetType == PacketType.Channel) {
				// A user can be in only one channel at a time. One pass removes the user from
				// every channel that holds them, announcing each change, and remembers the channel
				// whose name matches. If the user was already in that channel, they are removed
				// and then added back.
				string json = p.ToString();
				PacketChannel channelPacket = Json.FromJson<PacketChannel>(json);
				Channel foundChannel = null;

				lock(channelListLock) {
					foreach (Channel c in channelList.Values) {					
						if (c.userList != null && c.userList.Contains(user.id)) {
							c.RemoveUser(user.id);
							MessageUsers(-1, PacketType.ChannelUpdate, Json.ToJson(c));
						}
						if (c.name == channelPacket.name) foundChannel = c;
					}

					if (foundChannel != null) {
						foundChannel.AddUser(user.id);
						MessageUsers(-1, PacketType.ChannelUpdate, Json.ToJson(foundChannel));
					} else {
						// Draws ids in [1024, Int32.MaxValue) until an unused one comes up, which
						// keeps new channels clear of the fixed ids 1, 2, 3 and 255.
						bool loop = true;
						int newid = 0;

						while (loop) {
							newid = rnd.Next(1024, Int32.MaxValue);
							if (!channelList.ContainsKey(newid)) loop = false;
						}

						bool shouldBroadcast = true;
						Channel newChannel = new Channel(newid, channelPacket.name, shouldBroadcast);
						newChannel.AddUser(user.id);
						channelList.Add(newid, newChannel);
						MessageUsers(-1, PacketType.ChannelUpdate, Json.ToJson(newChannel));
					}
				}
			} else if (packetType == PacketType.ChannelLeave) {
				// Only a channel whose name matches exactly is left; if the user is not in it,
				// nothing changes and no update is sent.
				string json = p.ToString();
				PacketChannelLeave leavePacket = Json.FromJson<PacketChannelLeave>(json);
				lock (channelListLock) {
					foreach (Channel c in channelList.Values) {					
						if (c.name != leavePacket.name) continue;

						if (c.userList == null) continue;
						if (!c.userList.Contains(user.id)) continue;

						c.userList.Remove(user.id);
						MessageUsers(-1, PacketType.ChannelUpdate, Json.ToJson(c));
					}
				}
			} else if (packetType == PacketType.ChannelLeaveByPrefix) {
				string json = p.ToString();
				PacketChannelLeaveByPrefix leavePacket = Json.FromJson<PacketChannelLeaveByPrefix>(json);
				lock (channelListLock) {
					foreach (Channel c in channelList.Values) {					
						// Every channel whose name begins with prefix is left, each with its own
						// ChannelUpdate; an empty prefix matches every channel.
						if (!c.name.StartsWith(leavePacket.prefix)) continue;

						if (c.userList == null) continue;
						if (!c.userList.Contains(user.id)) continue;

						c.userList.Remove(user.id);
						MessageUsers(-1, PacketType.ChannelUpdate, Json.ToJson(c));
					}
				}

			} else if (packetType == PacketType.NVPList) {
				lock(nvpListLock) {
					string json = Json.ToJson(nvpList);
					user.SendData(PacketType.NVPList, json);				
				}

			} else if (packetType == PacketType.NVP) {
				string json = p.ToString();
				PacketNVP nvp = Json.FromJson<PacketNVP>(json);

				// Pairs with an empty name are ignored. An existing name is overwritten, and the
				// new pair is broadcast to every user, the sender included.
				if (nvp.name.Length > 0) {
					lock(nvpListLock) {
						NVP newNVP = new NVP(nvp.name, nvp.value, nvp.persist);
						if (nvpList.ContainsKey(nvp.name)) {
							nvpList[nvp.name] = newNVP;
						} else {
							nvpList.Add(newNVP.name, newNVP);
						}


						MessageUsers(-1, PacketType.NVPUpdate, Json.ToJson(newNVP));
					}
				}
			} else if (packetType == PacketType.NVPRemove) {
				string json = p.ToString();
				PacketNVPRemove nvpRemovePacket = Json.FromJson<PacketNVPRemove>(json);
				// A removal is broadcast only when the name existed, and the request body itself
				// is reused as the notice.
				if (nvpRemovePacket.name.Length > 0) {
					lock(nvpListLock) {
						if (nvpList.ContainsKey(nvpRemovePacket.name)) {
							nvpList.Remove(nvpRemovePacket.name);
							MessageUsers(-1, PacketType.NVPRemove, Json.ToJson(nvpRemovePacket));						
						}
					}
				}

			} else if (packetType == PacketType.NVPRemoveByPrefix) {
				string json = p.ToString();
				PacketNVPRemoveByPrefix nvpRemoveByPrefixPacket = Json.FromJson<PacketNVPRemoveByPrefix>(json);
				if (nvpRemoveByPrefixPacket.prefix.Length > 0) {
					lock(nvpListLock) {
						// Keys are gathered first because removing from a Dictionary while
						// enumerating it throws. Each removal is then announced as its own
						// NVPRemove, so clients handle only single-name removals.
						List<string> keysToRemove = new List<string>();

						foreach(string name in nvpList.Keys) {
							if (name.StartsWith(nvpRemoveByPrefixPacket.prefix)) {
								keysToRemove.Add(name);
							}
						}

						foreach(string name in keysToRemove) {							
							nvpList.Remove(name);							
							PacketNVPRemove nvpRemovePacket = new PacketNVPRemove();
							nvpRemovePacket.name= name;
							MessageUsers(-1, PacketType.NVPRemove, Json.ToJson(nvpRemovePacket));
						}
					}
				}					
			}

			} catch(Exception e) {
				Logger.Log(this.GetType().ToString(), e);

			}

		}

		/// <summary>
		/// Drops users that timed out or disconnected, then expires idle channels and removes
		/// channel members that no longer exist. Ids are collected before anything is removed,
		/// because a Dictionary cannot change while it is being enumerated.
		/// </summary>
		private void Maintenance() {
			Logger.Log(this.GetType().ToString(), "Maintenance");

			List<int> idsToRemove = new List<int>();
			List<int> channelsToRemove = new List<int>();

			DateTime now = DateTime.Now;

			try {
				
				// remove any timed out connections
				lock(userListLock) {
					foreach(User user in userList.Values) {
						if (user.TimedOut() || !user.IsConnected()) {
							user.Stop();
							idsToRemove.Add(user.id);
						}				
					}
				}

				// Each user is removed before the UserRemove broadcast, so the departed user is
				// not sent its own removal.
				if (idsToRemove.Count > 0) {
					lock(userListLock) {		
						foreach (int id in idsToRemove) {				
							PacketUserRemove packetUserRemove = new PacketUserRemove();
							packetUserRemove.id = id;

							Logger.Log(this.GetType().ToString(), "user id: "+id+" is idle. Removing.");
							userList.Remove(id);
							MessageUsers(-1, PacketType.UserRemove, packetUserRemove.ToJson());
						}
					}
				}

				// remove empty channels (older than a minute)
				// remove any invalid userIds from channels
				lock(channelListLock) {
					foreach(Channel c in channelList.Values) {
						// With maintTime at 30, a channel is queued for removal once CheckEmpty
						// returns 2 or more (2 times 30 = 60).
						if (c.CheckEmpty() * maintTime >= 60) {
							channelsToRemove.Add(c.id);
						}


						if (c.userList == null) continue;
						if (c.userList.Count <= 0) continue;
						

						List<int> userIdsToRemove = new List<int>();

						foreach(int userId in c.userList) {

							// userListLock is taken inside channelListLock, the same order
							// HandleIncoming follows when it broadcasts channel changes.
							lock(userListLock) {
								if (userList.ContainsKey(userId)) {
									continue;
								}
							}

							// user is not in the user list, so dump them from the channel
							userIdsToRemove.Add(userId);
						}

						if (userIdsToRemove.Count <= 0) continue;

						foreach(int id in userIdsToRemove) {
							c.RemoveUser(id);
							// Unlike the other channel updates, the removal of stale members is
							// announced only to the channel's remaining members.
							MessageChannel(c, -1, PacketType.ChannelUpdate, Json.ToJson(c));
						}

					}
					if (channelsToRemove.Count > 0) {		
						// Channels are removed only after the loop over channelList.Values,
						// because changing the dictionary during that loop would throw.
						foreach (int id in channelsToRemove) {	
							PacketChannelRemove packetChannelRemove = new PacketChannelRemove();
							packetChannelRemove.id = id;
							
							Logger.Log(this.GetType().ToString(), "channel id: "+id+" is idle. Removing.");
							channelList.Remove(id);
							MessageUsers(-1, PacketType.ChannelRemove, packetChannelRemove.ToJson());
						}
					}
				}


			} catch (Exception e) {
				Logger.Log(this.GetType().ToString(), e);
			}
		}

		/// <summary>
		/// Binds to the first address resolved for the local host name, with a backlog of 100, then
		/// starts the first asynchronous accept. On any failure it logs and returns false, and
		/// RunServer then exits.
		/// </summary>
		private bool Bind() {
			try {
				IPHostEntry ipHost = Dns.Resolve(Dns.GetHostName());

				IPAddress ipAddr = ipHost.AddressList[0];

				IPEndPoint localEndPoint = new IPEndPoint(ipAddr, port);
				listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				listener.Bind(localEndPoint);
				listener.Listen(100);

				Logger.Log(this.GetType().ToString(), "BeginAccept: "+ipAddr.ToString() +":"+port);

				listener.BeginAccept(new AsyncCallback(AcceptCallback), this);

				return true;
			} catch (Exception e) {
				Logger.Log(this.GetType().ToString(), e);
			}

			return false;
		}


		/// <summary>
		/// Completes one accept and registers the new user under a fresh random id. It sends the
		/// user its id, then snapshots of users, channels and pairs, and only then starts the
		/// user's buffer; finally it starts the next accept.
		/// </summary>
		public void AcceptCallback(IAsyncResult ar) {

			try {
				// Stop clears listener before closing it, so a callback raised by the close
				// returns here and no new accept is started.
				if (listener == null) return;
				
				Socket handler = listener.EndAccept(ar);

				Logger.Log(this.GetType().ToString(), "Connect from: "+handler.RemoteEndPoint.ToString());

				bool loop = true;
				int newid = 0;

				User user;

				string userListJSON = String.Empty;
				string channelListJSON = String.Empty;
				string nvpListJSON = String.Empty;

				lock(userListLock) {
					// Ids come from [1, Int32.MaxValue), so a user id is never 0 or negative, and
					// -1 can safely mean no exclusion.
					while (loop) {
						newid = rnd.Next(1, Int32.MaxValue);
						if (!userList.ContainsKey(newid)) loop = false;
					}
				
    		    	user = new User(newid, handler, this);
					userList.Add(newid, user);

					// The snapshot is taken under the same lock as the insert, so it already
					// includes the new user.
					userListJSON = Json.ToJson(userList);
				}

				lock (channelListLock) {
					channelListJSON = Json.ToJson(channelList);
				} 

				lock (nvpListLock) {
					nvpListJSON = Json.ToJson(nvpList);
				}

				PacketConnectResponse connectResponse = new PacketConnectResponse();
				connectResponse.id = newid;
				user.SendData(PacketType.ConnectResponse, connectResponse.ToJson());
				user.SendData(PacketType.UserList, userListJSON);
				user.SendData(PacketType.ChannelList, channelListJSON);
				user.SendData(PacketType.NVPList, nvpListJSON);

				user.Start();

				Logger.Log(this.GetType().ToString(), "New SessionID: "+newid);
			}
			catch (Exception e) {
				Logger.Log(this.GetType().ToString(), e);
			}

			// Copied to a local so that Stop clearing the field between the check and the call
			// cannot cause a null dereference.
			Socket currentListener = listener;
			if (currentListener != null) {
				currentListener.BeginAccept(new AsyncCallback(AcceptCallback), currentListener);
			}
		}

		/// <summary>
		/// Aborts the maintenance thread, closes the listener and stops every user, but leaves the
		/// dictionaries filled; Start replaces them later. Failures are logged, not thrown.
		/// </summary>
		public void Stop() {
			Logger.Log(this.GetType().ToString(), "Stopping");
			try { 
				if (mainThread != null) {
					mainThread.Abort();
					mainThread = null;
				}

				if (listener != null) {
					Socket closing = listener;
					listener = null;
					closing.Close();
				}

				lock(userListLock) {
					if (userList != null) {
						foreach (User user in userList.Values) {
							user.Stop();
						}
					}
				}

			} catch(Exception e) {
				Logger.Log(this.GetType().ToString(), e);

			}
		}

		~Server() {
			Stop();
		}

	}

}
