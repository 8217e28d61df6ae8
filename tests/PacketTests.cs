/*
 * Tests Packet's framing. Process parses from a given offset, keeps a partial frame between calls,
 * and reports where it stopped, or -1 for a bad size. The file also checks the target lists of a
 * Data frame and the DataIncoming frame built from it.
 */
using System.Linq;
using ixdaRia;
using Xunit;

public class PacketTests {
	// Parses a whole frame the way NetBuffer does, calling Process again from where it stopped.
	static Packet Parse(byte[] frame) {
		Packet packet = new Packet();
		int pos = 0;
		while (!packet.Process(frame, frame.Length, pos, out pos)) Assert.InRange(pos, 0, frame.Length - 1);
		Assert.Equal(frame.Length, pos);
		return packet;
	}

	[Fact]
	public void FrameSplitAcrossReadsAndTwoFramesInOneRead() {
		byte[] first = Packet.BuildData(PacketType.NVP, "{\"name\":\"a\"}");
		byte[] second = Packet.BuildData(PacketType.Ping, "{}");
		byte[] both = first.Concat(second).ToArray();

		Packet split = new Packet();
		int pos;
		// With only 3 bytes read, the frame is incomplete; the next call resumes at 3 with the
		// whole buffer.
		Assert.False(split.Process(both.Take(3).ToArray(), 3, 0, out pos));
		Assert.Equal(3, pos);
		Assert.True(split.Process(both, both.Length, 3, out pos));
		Assert.Equal(first.Length, pos);
		Assert.Equal(PacketType.NVP, split.GetPacketType());
		Assert.Equal("{\"name\":\"a\"}", split.ToString());

		Packet next = new Packet();
		Assert.True(next.Process(both, both.Length, pos, out pos));
		Assert.Equal(both.Length, pos);
		Assert.Equal(PacketType.Ping, next.GetPacketType());

		// A frame with an empty body that ends the read is whole at once.
		Assert.Empty(Parse(Packet.BuildData(PacketType.Ping, "")).GetPacketData());
	}

	[Fact]
	public void DataFrameTargetsAndDataIncomingSourceId() {
		// Ids and sizes are 4 bytes with the high byte first: 0,0,1,2 is 258, then channel 9, then
		// a size of 2 for the payload 7,8.
		byte[] frame = { (byte)PacketType.Data, 2, (byte)TargetType.User, 0, 0, 1, 2, (byte)TargetType.Channel, 0, 0, 0, 9, 0, 0, 0, 2, 7, 8 };
		Packet data = Parse(frame);
		Assert.Equal(new[] { 258 }, data.userTargets);
		Assert.Equal(new[] { 9 }, data.channelTargets);

		// 70000 needs more than 16 bits, so this shows the source id keeps all four bytes.
		Packet relayed = Parse(data.GetDataPacket(70000));
		Assert.Equal(PacketType.DataIncoming, relayed.GetPacketType());
		Assert.Equal(70000, relayed.source_id);
		Assert.Equal(new byte[] { 7, 8 }, relayed.GetPacketData());
	}

	[Fact]
	public void SizeOverOneMegabyteIsAnError() {
		// Size bytes 0, 0x10, 0, 1 give 1048577, one over 1048576, so Process fails with position
		// -1.
		byte[] frame = { (byte)PacketType.NVP, 0, 0x10, 0, 1 };
		int pos;
		Assert.False(new Packet().Process(frame, frame.Length, 0, out pos));
		Assert.Equal(-1, pos);
	}
}
