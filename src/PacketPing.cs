/*
 * Empty packet body; the server answers a Ping by sending a Ping back.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketPing : PacketBase {
		public PacketPing() {

		}
	}
}
