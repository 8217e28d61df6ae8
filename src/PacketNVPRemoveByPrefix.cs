/*
 * Packet body whose prefix selects every stored pair to delete.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketNVPRemoveByPrefix : PacketBase {
		public PacketNVPRemoveByPrefix() {

		}

		public string prefix {get;set;}
	}
}
