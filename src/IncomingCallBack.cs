namespace ixdaRia {
	/// <summary>
	/// Called by NetBuffer on its read thread each time it queues a packet.
	/// </summary>
	public delegate void IncomingCallBack();
}
