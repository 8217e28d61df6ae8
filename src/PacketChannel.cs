/*
 * Channel packet body; HandleIncoming reads only its name to join or create a channel.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace ixdaRia {
	public class PacketChannel : PacketBase {
		public PacketChannel() {}

		public int id {get;set;}
		public string name {get;set;}
		public List<int> userList {get;set;}

	}

}
