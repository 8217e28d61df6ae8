/*
 * Empty packet body; the server answers the ChannelList type with its whole channel dictionary.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketChannelList : PacketBase {
		public PacketChannelList() {

		}
	}
}
