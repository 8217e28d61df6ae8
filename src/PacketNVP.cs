/*
 * Name/value pair packet; the server stores it by name, keeping persist.
 */
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketNVP : PacketBase {
		public PacketNVP() {

		}

		public string name {get;set;}
		public string value {get;set;}
		public int persist {get;set;}
	}
}
