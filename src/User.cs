/*
 * Represents one connected client: an id assigned by the server, a display name, and a NetBuffer
 * that owns the socket. The buffer is built with IncomingCallBack, which hands this user back to
 * Server.HandleIncoming. Every other member forwards to the buffer and treats a missing buffer as
 * disconnected and timed out.
 */
using UnityEngine;
using System;
using System.Net.Sockets;

namespace ixdaRia {
	public class User {

		private int _id;
		private string _name;
		private int _channel_id;
		private NetBuffer netBuffer = null;
		private Server server;

		public User(int id, Socket socket, Server server) {
			_id = id;
			_name = String.Empty;

			this.server = server;
			// The buffer is created here but started only by Start; AcceptCallback queues the
			// user's first packets before calling Start.
			this.netBuffer = new NetBuffer(socket, IncomingCallBack);
		}

		public int id {
			get { return _id; }
		}

		public string name {
			get { return _name; }
		}

		public void Start() {
			if (netBuffer != null) netBuffer.Start();
		}

		public void SetName(string name) {
			_name = name;
		}

		/// <summary>
		/// Passes this user to the server, which then takes one packet through CheckIncoming.
		/// </summary>
		private void IncomingCallBack() {
			server.HandleIncoming(this);
		}

		public Packet CheckIncoming() {
			if (this.netBuffer == null) return null;
			return this.netBuffer.CheckIncoming();
		}

		public void SendData(PacketType packetType, string s) {
			if (this.netBuffer == null) return;
			this.netBuffer.SendData(packetType, s);
		}

		public void SendData(byte[] data) {
			if (this.netBuffer == null) return;
			this.netBuffer.SendData(data);
		}

		public bool IsConnected() {
			if (this.netBuffer == null) return false;
			return this.netBuffer.IsConnected();
		}

		/// <summary>
		/// A missing buffer counts as timed out, so Maintenance stops and removes such a user.
		/// </summary>
		public bool TimedOut() {
			if (this.netBuffer == null) return true;
			return this.netBuffer.TimedOut();
		}

		public void Stop() {
			if (this.netBuffer != null) this.netBuffer.Stop();
		}


	}






}
