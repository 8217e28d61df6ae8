/*
 * Packet body naming one pair to delete; it is also rebroadcast as the removal notice.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketNVPRemove : PacketBase {
		public PacketNVPRemove() {

		}

		public string name {get;set;}
	}
}
