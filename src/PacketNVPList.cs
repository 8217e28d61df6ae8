/*
 * Empty packet body; an NVPList request is answered with all stored pairs.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketNVPList : PacketBase {
		public PacketNVPList() {

		}
	}
}
