/*
 * Vendor message that advertises a servent's id, address, remoting and Gnutella ports and its
 * remoting service URIs. The payload is a fixed 38-byte block followed by NUL-terminated strings:
 * each service URI, then user agent, application name and name. The offsets of these strings are
 * recomputed on every access by reading the strings before them, so the buffer has to be written
 * front to back. It can also build tcp or http URLs for its advertised services.
 */
using System;
using System.Collections;
using System.Net;
using System.Xml;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Remoting;

namespace QUANEVIK.Servent.VendorMessages
{
	public class ServicePong : VendorMessage
	{
		#region Members
		public static readonly new Identification Id = new Identification("RSLL", 0x1001, 0x0001);
		#endregion

		/// <summary>
		/// Fixed layout from offset 8: 16-byte servent id, 8-byte address, three 4-byte ports and a
		/// 2-byte service count. The strings start at 46.
		/// </summary>
		protected class Offsets2
		{
			public const int ServentId = VendorMessage.Offsets.Payload + 0;
			public const int Address = ServentId + 16;
			public const int PortTcp = Address + 8;
			public const int PortHttp = PortTcp + 4;
			public const int PortGnutella = PortHttp + 4;
			public const int ServiceCount = PortGnutella + 4;
			public const int Service0 = ServiceCount + 2;
		}
		public static VendorMessage CreateProc(byte[] bRaw)
		{
			// The ping has the same identification, so the creation table keeps this proc for
			// both; the ping is the one without a payload.
			if (VendorMessage.Offsets.Payload == bRaw.Length)
				return ServicePing.CreateProc(bRaw);
			return new ServicePong(bRaw);
		}

		/// <summary>
		/// Ports are looked up by channel type name in the remoting channel table, with 0 when
		/// absent. The name falls back to the host name when no friendly name is set.
		/// </summary>
		public static ServicePong Create(ServentManager sm)
		{
			// get tcp listen port on this machine
			Hashtable htChannelPorts = RemotingServices.ChannelPortsByType;
			return new ServicePong(
				sm.ServentId,
				sm.ServentAddressForMulticast,
				(int)Stuff.HashTableFind(htChannelPorts, "tcp", 0),
				(int)Stuff.HashTableFind(htChannelPorts, "http", 0),
				sm.serv.PortActual,
				sm.UserAgent,
				(Stuff.StringHasData(sm.FriendlyName)?sm.FriendlyName:sm.HostName),
				RemotingServices.RegisteredWellKnownServiceUris
				);
		}

		/// <summary>
		/// Each offset depends on the strings before it: the user agent follows the URIs, the
		/// application name follows the user agent, and the name follows the application name.
		/// </summary>
		protected int OffsetName
		{
			get { return OffsetApplicationName + 1 + ApplicationName.Length; }
		}
		protected int OffsetApplicationName
		{
			get { return OffsetUserAgent + 1 + UserAgent.Length; }
		}
		protected int OffsetUserAgent
		{
			get { return Offsets2.Service0 + StringCollectionLength(ServiceUris); }
		}

		private ServicePong(byte[] bRaw) : base(bRaw)
		{
		}

		public override bool Validate()
		{
			if(!base.Validate()) return false;
			// An empty payload is a ping and passes.
			if(0 == PayloadLength) return true;
			if(bRaw.Length < Offsets2.Service0) return false;

			// service uris, then user agent, application name and name
			int count = ServiceCount + 3;
			int offset = Offsets2.Service0;
			for(int i=0; i < count; i++)
			{
				int end = Array.IndexOf<byte>(bRaw, 0, offset);
				if(end < 0 || end - offset >= 1024) return false;
				offset = end + 1;
			}
			return true;
		}
		/// <summary>
		/// Counts each string as its char length plus one terminator, the same way the strings are
		/// laid out.
		/// </summary>
		private static int StringCollectionLength(ICollection col)
		{
			int len = 0;
			foreach(string s in col)
				len += s.Length+1;
			return len;
		}
		/// <summary>
		/// Payload length example: one URI "svc", user agent "ab", an empty application name and
		/// name "host" give 38 + 4 + 3 + 1 + 5 = 51 bytes, in a 59-byte buffer.
		/// </summary>
		public ServicePong(
			byte[] ServentId,
			IPAddress Address, 
			int PortTcp,
			int PortHttp, 
			int PortGnutella,
			string UserAgent,
			string Name,
			string[] ServiceUris
			) : 
			base(
			Id,
			Offsets2.Service0 - Offsets.Payload + 
			StringCollectionLength(ServiceUris) +
			(System.Runtime.Remoting.RemotingConfiguration.ApplicationName ?? "").Length + 1 + 
			UserAgent.Length + 1 + 
			Name.Length+1
			)
		{
			this.ServentId = ServentId;
			this.Address = Address;
			this.PortTcp = PortTcp;
			this.PortHttp = PortHttp;
			this.PortGnutella = PortGnutella;

			// ServiceCount and the URIs go in first because OffsetUserAgent reads them back. The
			// user agent must be written before OffsetApplicationName reads it, and the same holds
			// for the name.
			ServiceCount = (ushort)ServiceUris.Length;
			this.ServiceUris = ServiceUris;

			// The buffer starts zero-filled, so the byte after each copied string is already 0.
			Raw.String2Buf(UserAgent).CopyTo(bRaw, OffsetUserAgent);
			// Nothing configures remoting, so the application name is null and goes out empty.
			Raw.String2Buf(System.Runtime.Remoting.RemotingConfiguration.ApplicationName ?? "").CopyTo(bRaw, OffsetApplicationName);
			Raw.String2Buf(Name).CopyTo(bRaw, OffsetName);
		}
		protected override void ToStringAVPairs(XmlTextWriter w)
		{
			base.ToStringAVPairs (w);
			w.WriteAttributeString("PortTcp", PortTcp.ToString());
			w.WriteAttributeString("PortHttp", PortHttp.ToString());
			w.WriteAttributeString("PortGnutella", PortGnutella.ToString());
			w.WriteAttributeString("Address", Address.ToString());
			w.WriteAttributeString("ServentId", 
				Raw.Buf2HexString(ServentId, 0, 16, false, false));
			w.WriteAttributeString("UserAgent", UserAgent);
			w.WriteAttributeString("Name", Name);
			w.WriteAttributeString("ApplicationName", ApplicationName);
			w.WriteAttributeString("ServiceCount", ServiceCount.ToString());
		}

		protected override void ToStringChildNodes(XmlTextWriter w)
		{
			base.ToStringChildNodes (w);

			// Writes both a tcp and an http URL for each service, whatever the ports are.
			foreach(string str in ServiceUris)
			{
				w.WriteStartElement("Service");
				
				w.WriteAttributeString("UrlTcp", 
					string.Format("tcp://{0}:{1}/{2}", Address, PortTcp, str));
				
				w.WriteAttributeString("UrlHttp", 
					string.Format("http://{0}:{1}/{2}", Address, PortHttp, str));
				
				w.WriteEndElement();
			}
		}

		public byte[] ServentId
		{
			get
			{
				byte[] ar = new byte[16];
				Array.Copy(bRaw, Offsets2.ServentId, ar, 0, 16);
				// Returns a copy, so changing it does not change the message.
				return ar;
			}
			set
			{
				if(16 != value.Length) throw new ArgumentOutOfRangeException("the length of this field must be 16");
				value.CopyTo(bRaw, Offsets2.ServentId);
			}
		}
		

		public string UserAgent
		{
			get
			{
				// Each string is read up to its NUL, at most 1024 bytes.
				return Raw.Buf2AsciiSZ(bRaw, OffsetUserAgent, 1024);
			}
		}
		public string Name
		{
			get
			{
				return Raw.Buf2AsciiSZ(bRaw, OffsetName, 1024);
			}
		}
		public string ApplicationName
		{
			get
			{
				return Raw.Buf2AsciiSZ(bRaw, OffsetApplicationName, 1024);
			}
		}

		public string [] ServiceUris
		{
			get
			{
				// Walks the URIs from offset 46, moving on by each string's length plus its
				// terminator.
				string [] strs = new string[ServiceCount];
				int offset = Offsets2.Service0;
				for(int i=0; i < strs.Length; i++)
				{
					strs[i] = Raw.Buf2AsciiSZ(bRaw, offset, 1024);
					offset += strs[i].Length + 1;
				}
				return strs;
			}
			set
			{
				int offset = Offsets2.Service0;
				byte[] buf;
				foreach(string s in value)
				{
					buf = Raw.String2Buf(s);
					buf.CopyTo(bRaw, offset);
					bRaw[offset+buf.Length] = 0;
					offset += buf.Length+1;
				}
			}
		}
		public ushort ServiceCount
		{
			get { return Raw.ReadUInt16FromBuf(bRaw, Offsets2.ServiceCount); }
			set { Raw.WriteUInt16ToBuf(bRaw, Offsets2.ServiceCount, value); }
		}

		public int PortTcp
		{
			get { return Raw.ReadInt32FromBuf(bRaw, Offsets2.PortTcp); }
			set { Raw.WriteInt32ToBuf(bRaw, Offsets2.PortTcp, value); }
		}
		public int PortHttp
		{
			get { return Raw.ReadInt32FromBuf(bRaw, Offsets2.PortHttp); }
			set { Raw.WriteInt32ToBuf(bRaw, Offsets2.PortHttp, value); }
		}
		public int PortGnutella
		{
			get { return Raw.ReadInt32FromBuf(bRaw, Offsets2.PortGnutella); }
			set { Raw.WriteInt32ToBuf(bRaw, Offsets2.PortGnutella, value); }
		}

		public IPAddress Address
		{
			get
			{
				// The address is kept as the 64-bit IPAddress.Address value, which only covers
				// IPv4.
				return new IPAddress(Raw.ReadInt64FromBuf(bRaw, Offsets2.Address));
			}
			set
			{
				Raw.WriteInt64ToBuf(bRaw, Offsets2.Address, value.Address);
			}
		}

		#region Geebus
		/// <summary>
		/// Prefers the TCP port, then HTTP, and returns false when both are 0.
		/// </summary>
		protected bool GetServicePrefixAndPort(out string prefix, out int port)
		{
			prefix="";
			port = 0;
			if(0 != PortTcp)
			{
				port = this.PortTcp;
				prefix = "tcp";
			}
			else if(0 != this.PortHttp)
			{
				port = this.PortHttp;
				prefix = "http";
			}
			return (0 != port);
		}

		public string CreateUrlForUri(string Uri, IPAddress Addr)
		{
			string prefix;
			int port;
			if(GetServicePrefixAndPort(out prefix, out port) && 
				(new ArrayList(this.ServiceUris).Contains(Uri))
				)
			{
				if(null == Addr) Addr = this.Address;
				string ret = string.Format("{0}://{1}:{2}/{3}",
					prefix, Addr, port, Uri);
				return ret;
			}
			return null;
		}

		/// <summary>
		/// Works like CreateUrlForUri, but with the application name as the path and no check
		/// against the service list.
		/// </summary>
		public string CreateUrlForClientActivatedObject(IPAddress Addr)
		{
			string prefix;
			int port;
			if(GetServicePrefixAndPort(out prefix, out port))
			{
				if(null == Addr) Addr = this.Address;
				string ret = string.Format("{0}://{1}:{2}/{3}",
					prefix, Addr, port, this.ApplicationName);
				return ret;
			}
			return null;
		}
		#endregion
	}
}
