/*
 * Empty packet body; a UserList request returns the server's whole user dictionary.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketUserList : PacketBase {
		public PacketUserList() {

		}
	}
}
