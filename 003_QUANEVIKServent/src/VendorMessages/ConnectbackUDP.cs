/*
 * Vendor message carrying a UDP port and a 16-byte GUID in an 18-byte payload. PhoneHome sends
 * four zero bytes to that port through a socket the caller supplies.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Crypto;
using QUANEVIK.Servent;

namespace QUANEVIK.Servent.VendorMessages
{
	public class ConnectbackUDP : VendorMessage
	{
		#region Members
		public static readonly new Identification Id = new Identification("RSLL", 0x1003, 0x0001);
		#endregion
		protected class Offsets2
		{
			public const int Port = VendorMessage.Offsets.Payload;
			public const int Guid = Port + 2;
		}

		protected override void ToStringAVPairs(XmlTextWriter w)
		{
			base.ToStringAVPairs (w);
			w.WriteAttributeString("Port", Port.ToString());
			if(Stuff.ArrayHasData(Guid))
			{
				w.WriteAttributeString("GUID", Raw.Buf2HexString(Guid, 0, 16, false, false));
			}
		}
		private static readonly byte[] BufNN = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)0));

		public static VendorMessage CreateProc(byte[] bRaw)
		{
			return new ConnectbackUDP(bRaw);
		}

		private ConnectbackUDP(byte[] bRaw) : base(bRaw)
		{
		}

		public ConnectbackUDP(int Port, byte[] Guid) : base(Id, 2+16)
		{
			this.Port = Port;
			// When Stuff.ArrayHasData finds no GUID data, a random 16-byte value is used so the
			// payload is always filled.
			if(!Stuff.ArrayHasData(Guid)) Guid = Salt.CreateRandomBuf(16);
			this.Guid = Guid;
		}

		public void PhoneHome(Socket s, IPAddress ipaddr)
		{
			// No callback or state is passed, so the completion of the asynchronous send is not
			// observed here.
			s.BeginSendTo(
				BufNN, 
				0, 
				BufNN.Length, 
				SocketFlags.None, 
				new IPEndPoint(ipaddr, Port), 
				null, 
				null);
		}

		public int Port
		{
			get { return Raw.ReadUInt16FromBuf(bRaw, 8); }
			set { Raw.WriteUInt16ToBuf(bRaw, 8, (ushort)value); }
		}

		public byte[] Guid
		{
			get
			{
				// Only a payload of exactly 18 bytes carries a GUID, and a copy of it is returned.
				// Any other length yields null.
				if(PayloadLength == 2+16)
					return Raw.Xerox(bRaw, 8+2, 16);
				return null;
			}
			set
			{
				// Written at offset 10, right after the port.
				if(null == value || 16 != value.Length)
					throw new ArgumentException("Guid MUST be 16 bytes");
				value.CopyTo(this.bRaw, 8+2);
			}
		}
	}
}
