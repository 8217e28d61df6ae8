/*
 * Tests the relay server from ServerTest through Client and a bare NetBuffer. It covers
 * connecting, answers to list requests, channel switching and speaker slots, NVP updates, joins
 * under load, routing of Data packets, and the server's removal of closed and idle users and empty
 * channels. Named and Holds read a client's own copy of the channel list, so each check waits
 * until the server's updates have reached that client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ixdaRia;
using Xunit;

public class RelayTests : ServerTest {
	static ChannelItem Named(Client client, string name) {
		return client.DupeChannelList().Values.FirstOrDefault(c => c.packetChannel.name == name);
	}

	static bool Holds(Client client, string name, int userId) {
		ChannelItem channel = Named(client, name);
		return channel != null && channel.packetChannel.userList.Contains(userId);
	}

	[Fact]
	public void ConnectGivesIdListsAndNameAndRefusesVersionOne() {
		Client a = Connect("alice");
		Client b = Connect("bob");
		Assert.NotEqual(0, a.id);
		Assert.Equal(a.id, a.myUserItem.packetUser.id);
		WaitFor(() => b.DupeUserList().ContainsKey(a.id) && b.DupeUserList()[a.id].packetUser.name == "alice");
		// A fresh server holds four channels, with ids 1, 2, 3 and 255, and no NVPs.
		WaitFor(() => b.DupeChannelList().Count == 4);
		Assert.Equal(new[] { 1, 2, 3, 255 }, b.DupeChannelList().Keys.OrderBy(id => id));
		Assert.Empty(b.DupeNVPList());
		Assert.Contains("Connected!", Logger.LogToString());

		// A Start after Stop reconnects with a new session.
		int oldId = a.id;
		a.Stop();
		Assert.False(a.IsConnected());
		a.Start();
		WaitFor(() => a.IsConnected() && a.id != oldId && a.myUserItem != null);

		// The server closes b's connection when it receives a Connect with version 1.0.
		b.SendPacketConnect("1.0", "old", string.Empty);
		WaitFor(() => !b.IsConnected());
		a.Stop();
	}

	[Fact]
	public void RequestsAreAnswered() {
		// A Client first, so that the server is known to be listening.
		Connect("first").Stop();
		// A raw socket with a NetBuffer, and no Client, shows what the server sends by itself and
		// what it sends in answer to each request.
		Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		socket.Connect(Dns.GetHostName(), 55555);
		List<PacketType> received = new List<PacketType>();
		NetBuffer buffer = null;
		// buffer is declared as null first so the callback can refer to it. Each callback run
		// drains every complete packet, and received is locked because the test reads it too.
		buffer = new NetBuffer(socket, () => {
			for (Packet p = buffer.CheckIncoming(); p != null; p = buffer.CheckIncoming()) {
				lock (received) received.Add(p.GetPacketType());
			}
		});
		buffer.Start();
		buffer.SendData(new PacketPing().ToPacketData(PacketType.Ping));
		buffer.SendData(new PacketUserList().ToPacketData(PacketType.UserList));
		buffer.SendData(new PacketChannelList().ToPacketData(PacketType.ChannelList));
		buffer.SendData(new PacketNVPList().ToPacketData(PacketType.NVPList));
		// Four packets arrive on connect without being asked for, then one answer per request, in
		// the order sent.
		WaitFor(() => { lock (received) return received.Count == 8; });
		Assert.Equal(new[] { PacketType.ConnectResponse, PacketType.UserList, PacketType.ChannelList, PacketType.NVPList,
			PacketType.Ping, PacketType.UserList, PacketType.ChannelList, PacketType.NVPList }, received.ToArray());
		buffer.Stop();
	}

	[Fact]
	public void ChannelsSwitchLeaveAndGiveSpeakerSlots() {
		Client a = Connect("a");
		Client b = Connect("b");
		a.SwitchChannel("t|one");
		WaitFor(() => Holds(a, "t|one", a.id));
		Assert.Equal(Named(a, "t|one").packetChannel.id, a.channel_id);

		b.SwitchChannel("t|one");
		WaitFor(() => Holds(a, "t|one", b.id));
		// Slots follow join order in a channel: a gets 0 and b gets 1, and once a has left, b
		// moves to 0.
		Assert.Equal(0, a.DupeUserList()[a.id].speakerIndex);
		Assert.Equal(1, a.DupeUserList()[b.id].speakerIndex);

		a.SwitchChannel("t|two");
		WaitFor(() => Holds(a, "t|two", a.id) && Holds(b, "t|two", a.id));
		Assert.False(Holds(b, "t|one", a.id));
		Assert.Equal(Named(a, "t|two").packetChannel.id, a.channel_id);
		Assert.Equal(0, b.DupeUserList()[b.id].speakerIndex);

		a.SendLeaveChannel("t|two");
		// Leaving the current channel, by name or by prefix, resets channel_id to 0.
		WaitFor(() => !Holds(b, "t|two", a.id) && a.channel_id == 0);
		b.SendLeaveChannelByPrefix("t|");
		WaitFor(() => !Holds(a, "t|one", b.id) && b.channel_id == 0);
		a.Stop();
		b.Stop();
	}

	[Fact]
	public void NVPsSetRemoveAndRemoveByPrefix() {
		Client a = Connect("a");
		Client b = Connect("b");
		a.SendNVPSet("n|x", "1", 0);
		WaitFor(() => b.GetNVPValue("n|x") == "1");
		Assert.Equal("[n|x:1]\n", b.NVPDebug());

		// An NVP with an empty name is set and removed again, so it is absent from the keys
		// checked below.
		a.SendNVPSet("", "empty", 0);
		a.SendNVPRemove("");
		a.SendNVPSet("n|y", "2", 1);
		a.SendNVPSet("other", "3", 0);
		WaitFor(() => b.GetNVPValue("other") == "3");
		Assert.Equal(new[] { "n|x", "n|y", "other" }, b.DupeNVPList().Keys.OrderBy(k => k));

		a.SendNVPRemove("n|x");
		// A missing NVP reads as the empty string.
		WaitFor(() => b.GetNVPValue("n|x") == string.Empty);
		a.SendNVPRemoveByPrefix("n|");
		WaitFor(() => b.GetNVPValue("n|y") == string.Empty);
		Assert.Equal("3", b.GetNVPValue("other"));
		a.Stop();
		b.Stop();
	}

	[Fact]
	public void PlayersJoinWhileChannelsAndNVPsChange() {
		Client a = Connect("a");
		Thread busy = new Thread(() => {
			for (int i = 0; i < 1000; i++) {
				a.SwitchChannel("r|" + i);
				a.SendNVPSet("r|" + i, "1", 0);
			}
		});
		busy.Start();
		// Each player who joins meanwhile gets its id and the lists.
		for (int i = 0; i < 10; i++) {
			Client b = new Client(Dns.GetHostName(), 55555, "b" + i, string.Empty);
			b.Start();
			// A join counts once the server has given b its own user item, even while a's changes
			// keep arriving.
			WaitFor(() => b.myUserItem != null, 5);
			b.Stop();
		}
		busy.Join();
		a.Stop();
	}

	[Fact]
	public void DataReachesChannelMembersAndUserTargets() {
		Client a = Connect("a");
		Client b = Connect("b");
		Client c = Connect("c");
		a.SwitchChannel("d|x");
		b.SwitchChannel("d|x");
		WaitFor(() => Holds(a, "d|x", a.id) && Holds(a, "d|x", b.id));

		a.SendPacketData(TargetType.Channel, a.channel_id, new byte[] { 1, 2, 3 });
		PacketItem item = null;
		WaitFor(() => (item = b.CheckDataQueue()) != null);
		Assert.Equal(PacketType.DataIncoming, item.packet.GetPacketType());
		Assert.Equal(a.id, item.packet.source_id);
		// The queued item holds the same UserItem object as b's user list, not a copy.
		Assert.Same(b.DupeUserList()[a.id], item.userItem);
		Assert.Equal(new byte[] { 1, 2, 3 }, item.packet.GetPacketData());

		// The sender gets none of its own channel data: the first item it sees is b's.
		b.SendPacketData(TargetType.User, a.id, new byte[] { 4 });
		WaitFor(() => (item = a.CheckDataQueue()) != null);
		Assert.Equal(b.id, item.packet.source_id);

		// User id 0 reaches nobody: c's first item is the 6, and b received neither payload.
		a.SendPacketData(TargetType.User, 0, new byte[] { 5 });
		a.SendPacketData(TargetType.User, c.id, new byte[] { 6 });
		WaitFor(() => (item = c.CheckDataQueue()) != null);
		Assert.Equal(new byte[] { 6 }, item.packet.GetPacketData());
		Assert.Null(b.CheckDataQueue());
		a.Stop();
		b.Stop();
		c.Stop();
	}

	[Fact]
	public void MaintenanceDropsClosedAndIdleUsersAndEmptyChannels() {
		Client a = Connect("a");
		Client b = Connect("b");
		Client idle = Connect("idle");
		a.SwitchChannel("m|x");
		b.SwitchChannel("m|x");
		WaitFor(() => Holds(b, "m|x", a.id) && Holds(b, "m|x", b.id));
		int channelId = Named(b, "m|x").packetChannel.id;
		a.Stop();

		// b keeps talking to the server so that it does not time out itself.
		Func<Func<bool>, Func<bool>> pinging = condition => () => {
			b.SendPacketPing();
			return SpinWait.SpinUntil(condition, 1000);
		};
		// a has stopped, so the server drops it and its channel membership; idle never pings and
		// is dropped later.
		WaitFor(pinging(() => !b.DupeUserList().ContainsKey(a.id) && !Holds(b, "m|x", a.id)), 45);
		b.SendLeaveChannel("m|x");
		WaitFor(pinging(() => !b.DupeUserList().ContainsKey(idle.id) && !idle.IsConnected()), 45);
		// Once b has left, m|x has no members and is removed.
		WaitFor(pinging(() => !b.DupeChannelList().ContainsKey(channelId)), 75);
		Assert.True(b.IsConnected());
		b.Stop();
	}
}
