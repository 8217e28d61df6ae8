/*
 * Packet body naming the one channel the sender leaves.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketChannelLeave : PacketBase {
		public PacketChannelLeave() {

		}
		public string name {get;set;}
	}

}
