/*
 * Packet kinds, sent as one byte and numbered from 1; inserting one renumbers all after it.
 */
namespace ixdaRia {
	public enum PacketType : byte {
		Connect = 1,
		ConnectResponse,
		Ping,
		UserList,
		UserUpdate,
		UserRemove,
		ChannelList,
		Channel,
		ChannelUpdate,
		ChannelRemove,
		ChannelLeave,
		ChannelLeaveByPrefix,
		NVPList,
		NVP,
		NVPUpdate,
		NVPRemove,
		NVPRemoveByPrefix,
		Data,
		DataIncoming
	}
}
