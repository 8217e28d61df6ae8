namespace ixdaRia {
	public class Program {
		// Starts the relay server; its thread keeps the process alive.
		public static void Main(string[] args) {
			Server server = new Server();
			server.Start();
		}
	}
}
