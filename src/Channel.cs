using System.Collections.Generic;

namespace ixdaRia {
	public class Channel {
		public int id;
		public string name;
		public List<int> userList = new List<int>();

		// Server passes this; nothing reads it.
		private bool shouldBroadcast;
		private int emptyCount = 0;

		public Channel(int id, string name, bool shouldBroadcast) {
			this.id = id;
			this.name = name;
			this.shouldBroadcast = shouldBroadcast;
		}

		public void AddUser(int id) {
			userList.Add(id);
		}

		public void RemoveUser(int id) {
			userList.Remove(id);
		}

		/// <summary>
		/// Called once a maintenance pass: how many passes in a row have found the channel empty.
		/// </summary>
		public int CheckEmpty() {
			emptyCount = (userList.Count == 0) ? emptyCount + 1 : 0;
			return emptyCount;
		}
	}
}
