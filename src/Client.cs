/*
 * Keeps a client's view of a server session: it connects over TCP on a background thread, hands
 * the socket to a NetBuffer and then sends a Connect packet. Incoming packets arrive through the
 * NetBuffer callback on the socket's receive thread and are routed by type. List and update
 * packets rebuild or patch the user, channel and name-value dictionaries under their own locks.
 * DataIncoming packets are queued for the caller to poll with CheckDataQueue. Start must run
 * before the dictionary readers, since it creates the locks and dictionaries they use.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ixdaRia
{
	// Misc items for the client
	public class PacketItem
	{
		/// <summary>
		/// Null when the packet has source id 0 or the sender is not in userList at the moment it
		/// arrives.
		/// </summary>
		public UserItem userItem;
		public Packet packet;
	}
	public class UserItem
	{
		public PacketUser packetUser;
		/// <summary>
		/// Set to now for every DataIncoming packet from this user, and to one minute in the past
		/// when the entry is created.
		/// </summary>
		public DateTime lastIncomingVoicePacket;
		public UInt64 nextFrameIndex;
		public UInt64 nextExpectedIndex;
		/// <summary>
		/// Position of this user in its channel's member list, wrapped by MAX_VOICE_CHANNELS;
		/// recomputed by UpdateChannelStats.
		/// </summary>
		public int speakerIndex;
	};
	public class ChannelItem
	{
		public PacketChannel packetChannel;
	};
	public class NVPItem
	{
		public PacketNVP packetNVP;
	};

	// A name-value pair as the server stores and sends it
	public class NVP
	{
		public NVP(string name, string value, int persist)
		{
			this.name = name;
			this.value = value;
			this.persist = persist;
		}
		public string name;
		public string value;
		public int persist;
	};

	public class Client
	{
		/// <summary>
		/// Modulus for speakerIndex: with 16, the member at list position 17 gets index 1. It is a
		/// mutable static, and a value of 0 would make UpdateChannelStats divide by zero.
		/// </summary>
		public static int MAX_VOICE_CHANNELS = 16;

		// Locks
		public object userListLock;
		/// <summary>
		/// Replaced by a new dictionary on each UserList packet, so read it under userListLock or
		/// take a copy with DupeUserList.
		/// </summary>
		public Dictionary<int, UserItem> userList;

		public object channelListLock;
		public Dictionary<int, ChannelItem> channelList;

		public object nvpListLock;
		public Dictionary<string, NVPItem> nvpList;

		/// <summary>
		/// Filled by ProcessIncomingPacket on the receive thread and drained one item at a time by
		/// CheckDataQueue on the caller's thread.
		/// </summary>
		public object pendingDataLock;
		Queue<PacketItem> pendingData;

		/// <summary>
		/// Assigned from the server's ConnectResponse; until then it is 0, which FindMyUserItem
		/// treats as having no identity yet.
		/// </summary>
		public int id { get { return _id; } }
		private int _id;

		/// <summary>
		/// The channel whose member list contains our id, recomputed on every channel change; 0
		/// when no channel lists us.
		/// </summary>
		public int channel_id { get { return _channel_id; } }
		private int _channel_id;

		private int port = 55555;
		private string server = "127.0.0.1";
		private string version = "2.0";
		private string userName = string.Empty;
		private string serverPassword = string.Empty;

		private Socket socket;
		private Thread connectThread;
		private NetBuffer netBuffer;

		public UserItem myUserItem = null;

		/// <summary>
		/// Only records settings and creates the pending-data queue; the dictionaries and their
		/// locks are created later by Start.
		/// </summary>
		public Client(string server, int port, string userName, string serverPassword)
		{
			this.server = server;
			this.port = port;
			this.userName = userName;
			this.serverPassword = serverPassword;
			_id = 0;
			_channel_id = 0;
			pendingDataLock = new object();
			pendingData = new Queue<PacketItem>();
		}
		/// <summary>
		/// False before the socket has connected, after Stop, once a read returns no bytes and once
		/// a send fails.
		/// </summary>
		public bool IsConnected()
		{
			if (netBuffer == null)
			{
				return false;
			}
			return netBuffer.IsConnected();
		}
		/// <summary>
		/// Formats every pair as [name:value] on its own line; returns an empty string before Start
		/// has created the lock and list.
		/// </summary>
		public string NVPDebug()
		{
			if (nvpListLock == null)
			{
				return string.Empty;
			}
			if (nvpList == null)
			{
				return string.Empty;
			}
			StringBuilder sb = new StringBuilder();
			lock (nvpListLock)
			{
				foreach (string key in nvpList.Keys)
				{
					sb.Append("[" + key + ":" + nvpList[key].packetNVP.value + "]\n");
				}
			}
			return sb.ToString();
		}
		/// <summary>
		/// Returns a new dictionary holding the same ChannelItem objects. A later ChannelList
		/// packet does not change the copy, but a ChannelUpdate that patches an existing item shows
		/// through. Requires Start to have run, since locking a null object throws.
		/// </summary>
		public Dictionary<int, ChannelItem> DupeChannelList()
		{
			Dictionary<int, ChannelItem> dupeChannelList = new Dictionary<int, ChannelItem>();
			lock (channelListLock)
			{
				foreach (ChannelItem ci in channelList.Values)
				{
					dupeChannelList.Add(ci.packetChannel.id, ci);
				}
			}
			return dupeChannelList;
		}
		/// <summary>
		/// Same copy rule as DupeChannelList, keyed by packetUser.id; a UserUpdate that swaps
		/// packetUser on an existing item is visible through the copy.
		/// </summary>
		public Dictionary<int, UserItem> DupeUserList()
		{
			Dictionary<int, UserItem> dupeUserList = new Dictionary<int, UserItem>();
			lock (userListLock)
			{
				foreach (UserItem ui in userList.Values)
				{
					dupeUserList.Add(ui.packetUser.id, ui);
				}
			}
			return dupeUserList;
		}
		public Dictionary<string, NVPItem> DupeNVPList()
		{
			Dictionary<string, NVPItem> dupeNVPList = new Dictionary<string, NVPItem>();
			lock (nvpListLock)
			{
				foreach (NVPItem nvpi in nvpList.Values)
				{
					dupeNVPList.Add(nvpi.packetNVP.name, nvpi);
				}
			}
			return dupeNVPList;
		}
		/// <summary>
		/// Returns the oldest queued DataIncoming item, or null when nothing is waiting; each item
		/// comes out once. While disconnected it returns null and leaves queued items where they
		/// are.
		/// </summary>
		public PacketItem CheckDataQueue()
		{
			if (!IsConnected())
			{
				return null;
			}
			PacketItem pi = null;
			if (pendingData.Count > 0)
			{
				lock (pendingDataLock)
				{
					pi = pendingData.Peek();
					if (pi != null)
					{
						pendingData.Dequeue();
					}
				}
				return pi;
			}
			return null;
		}
		/// <summary>
		/// An unknown name yields an empty string, so an absent pair and an empty value look the
		/// same to the caller.
		/// </summary>
		public string GetNVPValue(string name)
		{
			string value = string.Empty;
			lock (nvpListLock)
			{
				if (nvpList.ContainsKey(name))
				{
					value = nvpList[name].packetNVP.value;
				}
			}
			return value;
		}
		/// <summary>
		/// Runs as the NetBuffer callback on the receive thread each time a packet is queued, then
		/// drains any further queued packets through PacketLoop.
		/// </summary>
		private void HandleIncoming()
		{
			// Stop may clear netBuffer on another thread meanwhile.
			NetBuffer buffer = netBuffer;
			if (buffer == null)
			{
				return;
			}
			Packet p = buffer.CheckIncoming();
			if (p == null)
			{
				return;
			}
			ProcessIncomingPacket(p);
			PacketLoop();
		}
		private void PacketLoop()
		{
			while (true)
			{
				NetBuffer buffer = netBuffer;
				if (buffer == null)
				{
					return;
				}

				// keep looping till we're out of packets..
				Packet p = buffer.CheckIncoming();
				if (p == null)
				{
					return;
				}
				ProcessIncomingPacket(p);
			}
		}
		/// <summary>
		/// Dispatches on packet type; every branch except DataIncoming and Ping decodes the UTF-8
		/// body as JSON. Types not listed here are ignored.
		/// </summary>
		private void ProcessIncomingPacket(Packet packet)
		{
			PacketType pt = packet.GetPacketType();
			if (pt == PacketType.DataIncoming)
			{
				PacketItem pi = new PacketItem();
				pi.packet = packet;

				UserItem userItem = null;
				// A source id of 0 names no sender, so the item's userItem stays null.
				if (packet.source_id != 0)
				{
					lock (userList)
					{
						userList.TryGetValue(packet.source_id, out userItem);
					}
					if (userItem != null)
					{
						userItem.lastIncomingVoicePacket = DateTime.Now;
					}
				}
				pi.userItem = userItem;
				// add it to our list..
				lock (pendingDataLock)
				{
					pendingData.Enqueue(pi);
				}
				return;
			}
			if (pt == PacketType.Ping)
			{
				return;
			}
			if (pt == PacketType.ConnectResponse)
			{
				// extract id from packetdata..
				string json = packet.ToString();
				PacketConnectResponse p = Json.FromJson<PacketConnectResponse>(json);
				_id = p.id;
				// ConnectResponse and UserList may arrive in either order; both call
				// FindMyUserItem, so myUserItem resolves once both have been seen.
				FindMyUserItem();
				return;
			}
			if (pt == PacketType.UserList)
			{
				lock (userListLock)
				{
					string json = packet.ToString();
					Dictionary<int, PacketUser> received = Json.FromJson<Dictionary<int, PacketUser>>(json);
					// The whole list is replaced rather than merged, so users missing from this
					// packet disappear. New entries keep speakerIndex 0 until the next channel
					// packet recomputes it.
					userList = new Dictionary<int, UserItem>();
					foreach (PacketUser p in received.Values)
					{
						UserItem ui = new UserItem();
						ui.lastIncomingVoicePacket = DateTime.Now.AddMinutes(-1);
						ui.packetUser = p;
						userList.Add(p.id, ui);
					}
					FindMyUserItem();
				}
				return;
			}
			if (pt == PacketType.ChannelList)
			{
				lock (channelListLock)
				{
					string json = packet.ToString();
					Dictionary<int, PacketChannel> received = Json.FromJson<Dictionary<int, PacketChannel>>(json);
					channelList = new Dictionary<int, ChannelItem>();
					foreach (PacketChannel pc in received.Values)
					{
						ChannelItem chanItem = new ChannelItem();
						chanItem.packetChannel = pc;
						channelList.Add(pc.id, chanItem);
					}
					// Speaker indices and our channel id depend on channel membership, so they are
					// recomputed after every channel change, removals included.
					UpdateChannelStats();
				}
				return;
			}
			if (pt == PacketType.NVPList)
			{
				lock (nvpListLock)
				{
					string json = packet.ToString();
					Dictionary<string, PacketNVP> received = Json.FromJson<Dictionary<string, PacketNVP>>(json);
					nvpList = new Dictionary<string, NVPItem>();
					foreach (PacketNVP p in received.Values)
					{
						NVPItem nvpItem = new NVPItem();
						nvpItem.packetNVP = p;
						nvpList.Add(p.name, nvpItem);
					}
				}
				return;
			}
			if (pt == PacketType.UserUpdate)
			{
				string json = packet.ToString();
				PacketUser pu = Json.FromJson<PacketUser>(json);
				lock (userListLock)
				{
					// An update before any list exists starts an empty dictionary instead of
					// failing.
					if (userList == null)
					{
						userList = new Dictionary<int, UserItem>();
					}
					// An existing entry keeps its UserItem and only swaps packetUser, so
					// lastIncomingVoicePacket and speakerIndex survive the update.
					if (userList.ContainsKey(pu.id))
					{
						userList[pu.id].packetUser = pu;
					}
					else
					{
						UserItem ui = new UserItem();
						ui.packetUser = pu;
						ui.lastIncomingVoicePacket = DateTime.Now.AddMinutes(-1);
						userList.Add(pu.id, ui);
					}
					FindMyUserItem();
				}
				return;
			}
			if (pt == PacketType.UserRemove)
			{
				string json = packet.ToString();
				PacketUserRemove pu = Json.FromJson<PacketUserRemove>(json);
				lock (userListLock)
				{
					if (userList == null)
					{
						userList = new Dictionary<int, UserItem>();
					}
					if (userList.ContainsKey(pu.id))
					{
						userList.Remove(pu.id);
					}
				}
				return;
			}
			if (pt == PacketType.ChannelUpdate)
			{
				string json = packet.ToString();
				PacketChannel pc = Json.FromJson<PacketChannel>(json);
				lock (channelListLock)
				{
					if (channelList == null)
					{
						channelList = new Dictionary<int, ChannelItem>();
					}
					if (channelList.ContainsKey(pc.id))
					{
						channelList[pc.id].packetChannel = pc;
					}
					else
					{
						ChannelItem chanItem = new ChannelItem();
						chanItem.packetChannel = pc;
						channelList.Add(pc.id, chanItem);
					}
					UpdateChannelStats();
				}
				return;
			}
			if (pt == PacketType.ChannelRemove)
			{
				string json = packet.ToString();
				PacketChannelRemove pc = Json.FromJson<PacketChannelRemove>(json);
				lock (channelListLock)
				{
					if (channelList == null)
					{
						channelList = new Dictionary<int, ChannelItem>();
					}
					if (channelList.ContainsKey(pc.id))
					{
						channelList.Remove(pc.id);
					}
					UpdateChannelStats();
				}
				return;
			}
			if (pt == PacketType.NVPUpdate)
			{
				string json = packet.ToString();
				PacketNVP pn = Json.FromJson<PacketNVP>(json);
				lock (nvpListLock)
				{
					if (nvpList == null)
					{
						nvpList = new Dictionary<string, NVPItem>();
					}
					if (nvpList.ContainsKey(pn.name))
					{
						nvpList[pn.name].packetNVP = pn;
					}
					else
					{
						NVPItem nvp = new NVPItem();
						nvp.packetNVP = pn;
						nvpList.Add(pn.name, nvp);
					}
				}
				return;
			}
			if (pt == PacketType.NVPRemove)
			{
				string json = packet.ToString();
				PacketNVPRemove pn = Json.FromJson<PacketNVPRemove>(json);
				lock (nvpListLock)
				{
					if (nvpList == null)
					{
						nvpList = new Dictionary<string, NVPItem>();
					}
					if (nvpList.ContainsKey(pn.name))
					{
						nvpList.Remove(pn.name);
					}
				}
				return;
			}
		}
		/// <summary>
		/// Looks up our own entry by _id; TryGetValue sets myUserItem to null when the id is not
		/// listed yet.
		/// </summary>
		private void FindMyUserItem()
		{
			if (_id == 0)
			{
				myUserItem = null;
				return;
			}
			userList.TryGetValue(_id, out myUserItem);
		}
		/// <summary>
		/// Walks every channel's member ids. It sets _channel_id to the channel holding our id and
		/// gives each known member a speakerIndex from its list position: for members [7, 3, 9],
		/// user 9 gets index 2. Ids missing from userList are skipped. It is called with
		/// channelListLock held.
		/// </summary>
		private void UpdateChannelStats()
		{
			_channel_id = 0;
			foreach (ChannelItem ci in channelList.Values)
			{
				// Channels without a member list contribute nothing.
				if (ci.packetChannel.userList == null)
				{
					continue;
				}
				for (int i = 0; i < ci.packetChannel.userList.Count; i++)
				{
					int userId = ci.packetChannel.userList[i];
					if (userId == _id)
					{
						// If our id appears in several channels, the last one enumerated wins; if
						// it appears in none, the channel id stays 0.
						_channel_id = ci.packetChannel.id;
					}
					UserItem ui = null;
					if (userList.TryGetValue(userId, out ui))
					{
						ui.speakerIndex = i % MAX_VOICE_CHANNELS;
					}
				}
			}
		}

		/// <summary>
		/// Stops any earlier session first, then creates fresh locks and empty dictionaries before
		/// the connect thread can deliver packets into them.
		/// </summary>
		public void Start()
		{
			Stop();

			channelListLock = new object();
			channelList = new Dictionary<int, ChannelItem>();

			userListLock = new object();
			userList = new Dictionary<int, UserItem>();

			nvpListLock = new object();
			nvpList = new Dictionary<string, NVPItem>();

			connectThread = new Thread(new ThreadStart(DoConnect));
			connectThread.Start();
		}
		/// <summary>
		/// Resolves the host, takes its first address and opens an IPv4 TCP socket. BeginConnect
		/// returns at once and ConnectCallback finishes the work. Failures are only logged, which
		/// leaves IsConnected false.
		/// </summary>
		private void DoConnect()
		{
			try
			{
				IPHostEntry ipHostInfo = Dns.Resolve(server);
				IPAddress ipAddress = ipHostInfo.AddressList[0];
				IPEndPoint remoteEP = new IPEndPoint(ipAddress, port);
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), this);
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
			}
		}
		private void ConnectCallback(IAsyncResult ar)
		{
			try
			{
				socket.EndConnect(ar);
				Logger.Log(this.GetType().ToString(), "Connected!");

				// The NetBuffer must exist and be reading before the Connect packet goes out,
				// because the send goes through it and the reply arrives through HandleIncoming.
				netBuffer = new NetBuffer(socket, new IncomingCallBack(HandleIncoming));
				netBuffer.Start();
				SendPacketConnect(version, userName, serverPassword);
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
			}
		}
		/// <summary>
		/// Requests a channel by name with id 0. netBuffer is used directly, so call this only once
		/// the connection is up.
		/// </summary>
		public void SwitchChannel(string name)
		{
			PacketChannel p = new PacketChannel();
			p.id = 0;
			p.name = name;
			byte[] abPacketData = p.ToPacketData(PacketType.Channel);
			netBuffer.SendData(abPacketData);

		}
		/// <summary>
		/// This and the Send methods below build the packet first, then drop it silently when there
		/// is no NetBuffer; nothing is kept for later.
		/// </summary>
		public void SendPacketPing()
		{
			PacketPing p = new PacketPing();
			byte[] abPacketData = p.ToPacketData(PacketType.Ping);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}

		public void SendNVPSet(string nvpName, string nvpValue, int persist)
		{
			PacketNVP p = new PacketNVP();
			p.name = nvpName;
			p.value = nvpValue;
			p.persist = persist;
			byte[] abPacketData = p.ToPacketData(PacketType.NVP);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}
		public void SendNVPRemove(string nvpName)
		{
			PacketNVPRemove p = new PacketNVPRemove();
			p.name = nvpName;
			byte[] abPacketData = p.ToPacketData(PacketType.NVPRemove);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}
		public void SendNVPRemoveByPrefix(string prefix)
		{
			PacketNVPRemoveByPrefix p = new PacketNVPRemoveByPrefix();
			p.prefix = prefix;
			byte[] abPacketData = p.ToPacketData(PacketType.NVPRemoveByPrefix);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}
		public void SendPacketUserList()
		{
			PacketUserList p = new PacketUserList();
			byte[] abPacketData = p.ToPacketData(PacketType.UserList);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}
		public void SendPacketChannelList()
		{
			PacketChannelList p = new PacketChannelList();
			byte[] abPacketData = p.ToPacketData(PacketType.ChannelList);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}
		public void SendPacketConnect(string version, string name, string serverpassword)
		{
			PacketConnect p = new PacketConnect();
			p.version = version;
			p.name = name;
			p.serverpassword = serverpassword;

			byte[] abPacketData = p.ToPacketData(PacketType.Connect);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}
		/// <summary>
		/// Frames a raw message for one target: type byte, target count 1, target type, 4-byte
		/// big-endian target id, 4-byte big-endian length, then the bytes. A 3-byte message yields
		/// 14 bytes. A target id of 0 returns without sending.
		/// </summary>
		public void SendPacketData(TargetType targetType, int target_id, byte[] msg)
		{
			if (target_id == 0)
			{
				return;
			}
			byte[] packetData = new byte[1 + 1 + 1 + 4 + 4 + msg.Length];
			int pos = 0;

			packetData[pos++] = (byte)PacketType.Data;
			packetData[pos++] = 1;
			packetData[pos++] = (byte)targetType;

			byte[] targetIntBuf = Packet.IntToSizeBuf(target_id);
			Buffer.BlockCopy(targetIntBuf, 0, packetData, pos, 4);
			pos += 4;

			byte[] sizeBuf = Packet.IntToSizeBuf(msg.Length);
			Buffer.BlockCopy(sizeBuf, 0, packetData, pos, 4);
			pos += 4;

			Buffer.BlockCopy(msg, 0, packetData, pos, msg.Length);

			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(packetData);
		}
		public void SendLeaveChannel(string name)
		{
			PacketChannelLeave p = new PacketChannelLeave();
			p.name = name;
			byte[] abPacketData = p.ToPacketData(PacketType.ChannelLeave);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}
		public void SendLeaveChannelByPrefix(string prefix)
		{
			PacketChannelLeaveByPrefix p = new PacketChannelLeaveByPrefix();
			p.prefix = prefix;
			byte[] abPacketData = p.ToPacketData(PacketType.ChannelLeaveByPrefix);
			if (netBuffer == null)
			{
				return;
			}
			netBuffer.SendData(abPacketData);
		}

		/// <summary>
		/// Tears down the connect thread, the NetBuffer and the socket in that order; an exception
		/// is logged and skips the remaining steps. The dictionaries and the pending queue are left
		/// as they were.
		/// </summary>
		public void Stop()
		{
			try
			{
				if (connectThread != null)
				{
					connectThread.Abort();
					connectThread = null;
				}
				if (netBuffer != null)
				{
					netBuffer.Stop();
					netBuffer = null;
				}
				// A connect that failed or is still pending has a socket but no netBuffer.
				if (socket != null)
				{
					socket.Close();
					socket = null;
				}
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
			}
		}
	}
}
