/*
 * Moves framed packets over one connected socket. A read callback feeds each received chunk
 * through the current Packet parser, queues completed packets and calls the owner's callback on
 * the receive thread. Outgoing buffers are queued so that one send is in flight at a time, and
 * each completed send starts the next. Start must be called once to begin reading; Stop closes the
 * socket and marks the buffer disconnected.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;

namespace ixdaRia
{
	public class NetBuffer
	{
		private const int bufferSize = 1024;

		private object incomingQueueLock;
		private Queue<Packet> incomingQueue;

		private object outgoingQueueLock;
		private Queue<byte[]> outgoingQueue;

		/// <summary>
		/// True from construction; set false on a zero-byte or failed read, a failed send or Stop,
		/// and never set true again.
		/// </summary>
		private bool isConnected;

		private Socket socket;
		/// <summary>
		/// Refreshed on every read callback, failed ones included; TimedOut compares it against
		/// timeOut, which is 30 seconds.
		/// </summary>
		private DateTime lastPing;
		private TimeSpan timeOut;
		private byte[] buffer;
		/// <summary>
		/// Holds a half-parsed packet across reads, so a frame split over two receives continues
		/// where it stopped.
		/// </summary>
		private Packet currentPacket;
		IncomingCallBack incomingCallBack;

		public NetBuffer(Socket socket, IncomingCallBack incomingCallBack)
		{
			isConnected = true;

			this.socket = socket;
			lastPing = DateTime.Now;
			timeOut = TimeSpan.FromSeconds(30);
			buffer = new byte[bufferSize];
			currentPacket = new Packet();
			incomingQueue = new Queue<Packet>();
			incomingQueueLock = new object();

			outgoingQueue = new Queue<byte[]>();
			outgoingQueueLock = new object();

			this.incomingCallBack = incomingCallBack;
		}
		public bool IsConnected()
		{
			return isConnected;
		}
		/// <summary>
		/// Removes and returns the oldest complete packet, or null when none is queued.
		/// </summary>
		public Packet CheckIncoming()
		{
			if (incomingQueue == null)
			{
				return null;
			}
			if (incomingQueueLock == null)
			{
				return null;
			}
			Packet packet = null;
			lock (incomingQueueLock)
			{
				if (incomingQueue.Count <= 0)
				{
					return null;
				}
				packet = incomingQueue.Dequeue();
			}
			return packet;
		}
		public void Start()
		{
			try
			{
				socket.BeginReceive(buffer, 0, bufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), this);
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
			}
		}
		public void SendData(PacketType packetType, string s)
		{
			if (!isConnected)
			{
				return;
			}
			byte[] buf = Packet.BuildData(packetType, s);
			SendData(buf);
		}
		public void SendData(byte[] data)
		{
			if (!isConnected)
			{
				return;
			}
			try
			{
				lock (outgoingQueueLock)
				{
					outgoingQueue.Enqueue(data);
					// A count of 1 means the queue was empty and no send is running; otherwise
					// SendCallback picks this buffer up in order.
					if (outgoingQueue.Count <= 1)
					{
						socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), this);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
				// The queued buffer can no longer go out, so the connection counts as lost.
				isConnected = false;
			}
		}
		private void SendCallback(IAsyncResult ar)
		{
			if (socket == null)
			{
				return;
			}
			try
			{
				socket.EndSend(ar);

				lock (outgoingQueueLock)
				{
					// The head is the buffer whose send just finished. It is removed only now so
					// that SendData sees a non-empty queue while a send is active.
					if (outgoingQueue.Count > 0)
					{
						outgoingQueue.Dequeue();
					}
					if (outgoingQueue.Count > 0)
					{
						byte[] data = outgoingQueue.Peek();
						socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), this);
					}
				}

			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
				isConnected = false;
			}
		}
		public void ReadCallback(IAsyncResult ar)
		{
			lastPing = DateTime.Now;
			if (socket == null)
			{
				isConnected = false;
				return;
			}
			int bytesRead = 0;
			try
			{
				bytesRead = socket.EndReceive(ar);
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
			}
			if (bytesRead <= 0)
			{
				isConnected = false;
			}
			else
			{
				// Parsing happens before the next BeginReceive because the same buffer is reused
				// for every read.
				ProcessData(bytesRead, 0);
				if (socket == null)
				{
					return;
				}
				try
				{
					socket.BeginReceive(buffer, 0, bufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), this);
				}
				catch (Exception e)
				{
					Logger.Log(this.GetType().ToString(), e);
				}
			}
		}
		/// <summary>
		/// Feeds the bytes to currentPacket repeatedly until they are used up. One read can finish
		/// several packets, and each is queued and announced before a fresh Packet takes over. A
		/// negative pos from the parser means malformed input and closes the connection.
		/// </summary>
		private void ProcessData(int bytesRead, int startPos)
		{
			try
			{
				int pos = startPos;
				while (pos < bytesRead)
				{
					bool haspacket = currentPacket.Process(buffer, bytesRead, startPos, out pos);
					if (pos < 0)
					{
						// we've gotten garbage, disconnect..
						Stop();
						return;
					}
					if (haspacket)
					{
						lock (incomingQueueLock)
						{
							incomingQueue.Enqueue(currentPacket);
						}
						if (incomingCallBack != null)
						{
							incomingCallBack();
						}
						currentPacket = new Packet();
					}
					startPos = pos;
				}

			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
			}
		}

		// return true if we've timed out..
		public bool TimedOut()
		{
			try
			{
				if (DateTime.Now - lastPing > timeOut)
				{
					return true;
				}
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
			}
			return false;
		}

		public void Stop()
		{
			try
			{
				if (socket != null)
				{
					socket.Close();
					socket = null;
					isConnected = false;
				}
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
			}
		}
	}
}
