/*
 * Packet body whose prefix selects every channel the sender leaves.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketChannelLeaveByPrefix : PacketBase {
		public PacketChannelLeaveByPrefix() {

		}

		public string prefix {get;set;}
	}
}
