/*
 * Gives the request and reply types one way to become a wire frame: serialize with Json.ToJson,
 * encode as UTF-8, then frame with Packet.BuildData.
 */
using System.Text;

namespace ixdaRia
{
	public class PacketBase
	{
		public PacketBase()
		{
		}
		public string ToJson()
		{
			return Json.ToJson(this);
		}
		public byte [] ToBuffer(string json)
		{
			return Encoding.UTF8.GetBytes(json);
		}
		/// <summary>
		/// The frame's type byte comes from the caller, not from the class; a 5-byte JSON body
		/// gives a 10-byte frame.
		/// </summary>
		public byte[] ToPacketData(PacketType packetType)
		{
			string json = ToJson();
			byte[] abPacketData = ToBuffer(json);
			return Packet.BuildData(packetType, abPacketData.Length, abPacketData);
		}
	}
	public class PacketConnect : PacketBase
	{
		public PacketConnect()
		{
		}
		public string version
		{
			get;
			set;
		}
		public string name
		{
			get;
			set;
		}
		public string serverpassword
		{
			get;
			set;
		}
	}
	public class PacketConnectResponse : PacketBase
	{
		public PacketConnectResponse()
		{
		}
		public int id
		{
			get;
			set;
		}
	}
	public class PacketUser : PacketBase
	{
		public PacketUser()
		{
		}
		public int id
		{
			get;
			set;
		}
		public string name
		{
			get;
			set;
		}
	}
	public class PacketUserRemove : PacketBase
	{
		public PacketUserRemove()
		{
		}
		public int id
		{
			get;
			set;
		}
	}
}
