/*
 * Unpacks a received voice packet into a VoicePacketWrapper, and returns false when the bytes are
 * too short, lack the leading 0 byte, or carry headers the wrapper rejects.
 */
using DaikonForge.VoIP;

using ixdaRia;

public partial class dalvevikClientController
{
	// Reads back what OnAudioDataEncoded writes: a 0 byte, the header length, the headers, the raw data.
	bool ProcessRawBuf(PacketItem item, ref VoicePacketWrapper voicePacket)
	{
		byte[] data = item.packet.GetPacketData();
		// With 12 header bytes, data must hold at least 14 bytes; whatever follows them is the raw
		// data.
		if (data.Length < 2 || data[0] != 0 || data.Length < 2 + data[1]) { return false; }
		
		byte[] headers = new byte[data[1]];
		byte[] rawData = new byte[data.Length - 2 - headers.Length];
		System.Buffer.BlockCopy(data, 2, headers, 0, headers.Length);
		System.Buffer.BlockCopy(data, 2 + headers.Length, rawData, 0, rawData.Length);
		try
		{
			voicePacket = new VoicePacketWrapper(headers, rawData);
		}
		catch (System.ArgumentException)
		{
			return false;
		}
		voicePacket.userItem = item.userItem;
		return true;
	}
}
