using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using ixdaRia;
using Xunit;

// Every test that starts a Server takes the fixed port 55555, so none run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts a real Server for each test and stops it afterwards; clients reach it over loopback.
/// </summary>
public class ServerTest : IDisposable {
	protected Server server = new Server();

	public ServerTest() {
		server.Start();
	}

	public void Dispose() {
		server.Stop();
	}

	public static void WaitFor(Func<bool> condition, int seconds = 10, [CallerLineNumber] int line = 0) {
		Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds)), "condition at line " + line + " not met in time");
	}

	/// <summary>
	/// Starts a client, starting it again until the server answers with its own user item.
	/// </summary>
	public static Client Connect(string name) {
		Client client = new Client(Dns.GetHostName(), 55555, name, string.Empty);
		for (int i = 0; i < 50 && client.myUserItem == null; i++) {
			client.Start();
			SpinWait.SpinUntil(() => client.myUserItem != null, 200);
		}
		Assert.NotNull(client.myUserItem);
		return client;
	}
}
