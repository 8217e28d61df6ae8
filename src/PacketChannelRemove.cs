/*
 * Packet body carrying the id of a channel that maintenance removed.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketChannelRemove : PacketBase {
		public PacketChannelRemove() {

		}
		public int id {get;set;}
	}
}
