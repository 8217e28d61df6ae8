/*
 * Parses one framed packet incrementally and builds frames for sending. A frame is a type byte,
 * then for Data a target count and, per target, a type byte and a 4-byte id, for DataIncoming a
 * 4-byte source id, then a 4-byte big-endian body length and the body. Process keeps its place in
 * state between calls, so headers and bodies may be split across any number of reads. Each Packet
 * parses a single frame; the caller starts a new one after Process returns true.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace ixdaRia
{
	public class Packet
	{
		/// <summary>
		/// One state per header byte, so a read boundary may fall between any two bytes.
		/// </summary>
		private enum State
		{
			GetPacketType,
			GetTargetCount,
			GetTargetType,
			PacketSize_1,
			PacketSize_2,
			PacketSize_3,
			PacketSize_4,
			Target_1,
			Target_2,
			Target_3,
			Target_4,
			FillBuf
		};

		// max packet size of 1 meg..
		private const int MAX_PACKET_SIZE = (1024*1024);

		private State state;

		private PacketType packetType;
		private TargetType targetType;
		private int packetSize;
		private int packetPos;
		private byte[] packetSizeBuf;

		private byte[] packetData;

		private List<int> _userTargets;
		private List<int> _channelTargets;
		private byte targetCount;
		private byte currentTarget;
		private byte[] targetIntBuf;

		private int _source_id;

		public Packet()
		{
			state = State.GetPacketType;
			packetPos = 0;
			packetSizeBuf = new byte[4];
		}

		public int source_id { get { return _source_id; } }

		public List<int> userTargets { get { return _userTargets; } }
		public List<int> channelTargets { get { return _channelTargets; } }
		public PacketType GetPacketType()
		{
			return packetType;
		}
		public TargetType GetTargetType()
		{
			return targetType;
		}
		public byte[] GetPacketData()
		{
			return packetData;
		}

		/// <summary>
		/// Re-frames a received body as DataIncoming from user_id: type byte, 4-byte sender id,
		/// 4-byte length, then the body. A 10-byte body gives 19 bytes, and Process reads this
		/// layout back through Target_1 to FillBuf.
		/// </summary>
		public byte[] GetDataPacket( int user_id )
		{
			int pos = 0;
			byte[] dataPacket = new byte[1 + 4 + 4 + packetData.Length];
			dataPacket[pos++] = (byte)PacketType.DataIncoming;
			byte[] userIdBuf = IntToSizeBuf( user_id );
			Buffer.BlockCopy( userIdBuf, 0, dataPacket, pos, 4 );
			pos += 4;
			byte[] sizeBuf = IntToSizeBuf( packetSize );
			Buffer.BlockCopy( sizeBuf, 0, dataPacket, pos, 4 );
			pos += 4;
			Buffer.BlockCopy( packetData, 0, dataPacket, pos, packetSize );
			return dataPacket;
		}
		public static byte[] BuildData(PacketType packetType, string json)
		{
			byte[] abPacketData = Encoding.UTF8.GetBytes(json);
			return BuildData(packetType, abPacketData.Length, abPacketData);
		}
		/// <summary>
		/// Frames a packet as a type byte, a 4-byte big-endian length and the body; a 2-byte body
		/// gives 7 bytes.
		/// </summary>
		public static byte[] BuildData(PacketType packetType, int packetSize, byte[] packetData)
		{
			byte[] pd = new byte[packetSize + 1 + 4];
			pd[0] = (byte)packetType;
			byte[] sizeBuf = IntToSizeBuf(packetSize);
			Buffer.BlockCopy(sizeBuf, 0, pd, 1, 4);
			Buffer.BlockCopy(packetData, 0, pd, 5, packetSize);
			return pd;
		}
		public String ToString()
		{
			return Encoding.UTF8.GetString(packetData);
		}

		/// <summary>
		/// Consumes bytes from startPos up to sizeOfBuf and reports in pos where it stopped.
		/// Returns true once the body is complete and false when the buffer runs out first; after
		/// an exception pos is -1. Each state block returns as soon as the buffer is used up, so
		/// the next call resumes at the saved state.
		/// </summary>
		public bool Process(byte[] buf, int sizeOfBuf, int startPos, out int pos)
		{
			pos = startPos;
			try
			{
				if( state == State.GetPacketType )
				{
					packetType = (PacketType)buf[pos++];
					if( packetType == PacketType.Data )
					{
						targetCount = 0;
						currentTarget = 0;
						_channelTargets = new List<int>();
						_userTargets = new List<int>();
						targetIntBuf = new byte[4];
						state = State.GetTargetCount;
					}
					else if( packetType == PacketType.DataIncoming )
					{
						_source_id = 0;
						targetIntBuf = new byte[4];
						state = State.Target_1;
					}
					else
					{
						state = State.PacketSize_1;
					}
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}

				if( state == State.GetTargetCount )
				{
					targetCount = buf[pos++];
					// A target count of 0 skips straight to the length.
					if( currentTarget < targetCount )
					{
						state = State.GetTargetType;
					}
					else
					{
						state = State.PacketSize_1;
					}
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}

				if( state == State.GetTargetType )
				{
					targetType = (TargetType)buf[pos++];
					state = State.Target_1;
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}

				if( state == State.Target_1 )
				{
					targetIntBuf[0] = buf[pos++];
					state = State.Target_2;
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}
				if( state == State.Target_2 )
				{
					targetIntBuf[1] = buf[pos++];
					state = State.Target_3;
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}
				if( state == State.Target_3 )
				{
					targetIntBuf[2] = buf[pos++];
					state = State.Target_4;
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}
				if( state == State.Target_4 )
				{
					targetIntBuf[3] = buf[pos++];
					// Targets whose type is neither User nor Channel are read and dropped.
					if( packetType == PacketType.Data )
					{
						int target = SizeBufToInt( targetIntBuf, 0 );
						if( targetType == TargetType.User )
						{
							_userTargets.Add( target );
						}
						else if( targetType == TargetType.Channel )
						{
							_channelTargets.Add( target );
						}
						currentTarget++;
						if( currentTarget < targetCount )
						{
							state = State.GetTargetType;
						}
						else
						{
							state = State.PacketSize_1;
						}
					}
					else if( packetType == PacketType.DataIncoming )
					{
						_source_id = SizeBufToInt( targetIntBuf, 0 );
						state = State.PacketSize_1;
					}
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}



				if (state == State.PacketSize_1)
				{
					packetSizeBuf[0] = buf[pos++];
					state = State.PacketSize_2;
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}
				if (state == State.PacketSize_2)
				{
					packetSizeBuf[1] = buf[pos++];
					state = State.PacketSize_3;
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}
				if (state == State.PacketSize_3)
				{
					packetSizeBuf[2] = buf[pos++];
					state = State.PacketSize_4;
					if (pos >= sizeOfBuf)
					{
						return false;
					}
				}
				if (state == State.PacketSize_4)
				{
					packetSizeBuf[3] = buf[pos++];
					state = State.FillBuf;
					packetSize = SizeBufToInt(packetSizeBuf, 0);
					packetPos = 0;
					// A length over 1 MiB throws here, and a negative length makes the array
					// allocation throw; both end in pos -1.
					if (packetSize > MAX_PACKET_SIZE)
					{
						throw new Exception(packetType.ToString() + " packetSize: " + packetSize + " is way too big!!");
					}
					packetData = new byte[packetSize];
					// An empty body is already whole, even where the read ends here.
					if (pos >= sizeOfBuf && packetSize > 0)
					{
						return false;
					}
				}
				if (state == State.FillBuf)
				{
					int bytesInBuf = sizeOfBuf - pos;
					int bytesLeft = packetSize - packetPos;
					// When the buffer holds the rest of the body, only bytesLeft are taken, so any
					// following frame stays for the next call.
					if (bytesInBuf >= bytesLeft)
					{
						Buffer.BlockCopy(buf, pos, packetData, packetPos, bytesLeft);
						packetPos += bytesLeft;
						pos += bytesLeft;
						return true;
					}
					Buffer.BlockCopy(buf, pos, packetData, packetPos, bytesInBuf);
					packetPos += bytesInBuf;
					pos += bytesInBuf;
					return false;
				}
			}
			catch (Exception e)
			{
				Logger.Log(this.GetType().ToString(), e);
				pos = -1;
			}
			return false;
		}

		/// <summary>
		/// Reverses the four bytes in place before reading them, so the caller's array is left
		/// reversed; 00 00 01 2C reads as 300 on a little-endian host.
		/// </summary>
		public static int SizeBufToInt(byte[] buf, int pos)
		{
			Array.Reverse(buf, pos, 4);
			return BitConverter.ToInt32(buf, pos);
		}
		/// <summary>
		/// Produces big-endian bytes on a little-endian host: 300 becomes 00 00 01 2C.
		/// </summary>
		public static byte[] IntToSizeBuf(int x)
		{
			byte[] buf = BitConverter.GetBytes(x);
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(buf);
			}
			return buf;
		}
	}
}
