using System;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.IO;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	/// <summary>
	/// The XML intermediate parent for extension data.
	/// </summary>
	public abstract class ExtensionDataXmlSerialization : ExtensionDataBase
	{
		public override string ToString()
		{
			// Returns null-safe text only if GetRawData succeeded; a failed serialization leaves
			// raw null here.
			BufferOffset raw = this.GetRawData();
			return Raw.Buf2String(raw.buffer, raw.offset, raw.size);
		}

		protected void Save(Stream st, XmlSerializer ser)
		{
			ser.Serialize(st, this);
		}

		protected BufferOffset GetRawData(XmlSerializer ser)
		{
			MemoryStream st = null;
			BufferOffset buf = null;

			try
			{
				st = new MemoryStream();
				this.Save(st, ser);
				st.Position = 0;
				// Rewinds, reads the whole stream, passes the text through Stuff.XMLKillJunk and
				// re-encodes it, so the returned buffer holds the filtered text rather than the
				// raw serializer output.
				buf = new BufferOffset(Raw.String2Buf(Stuff.XMLKillJunk(Raw.Buf2String(Stuff.Stream2Buf(st)))));
			}
			catch (Exception e)
			{
				// Any failure is logged and swallowed, and the method then returns null, so
				// callers must handle a null buffer.
				DebugMessages.WriteException(e);
			}

			if (st != null) st.Close();
			return buf;
		}

		protected static IExtensionData Create(BufferOffset bo, XmlSerializer ser)
		{
			IExtensionData ed = null;

			try
			{
				// Malformed or foreign XML is logged and yields null rather than an exception; the
				// cast also fails, and returns null, if the document holds another type.
				ed = (IExtensionData) ser.Deserialize(Raw.Buf2Stream(bo.buffer, bo.offset, bo.size, false));
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}

			return ed;
		}
	}

	/// <summary>
	/// Provides type information about a Servent.
	/// </summary>
	[Serializable()]
	[XmlType(TypeName="si")]
	public class ExtensionDataServentInfo : ExtensionDataXmlSerialization
	{
		/// <summary>
		/// IP Address in dotted-decimal format
		/// </summary>
		[XmlAttribute("Addr")]
		public string DottedAddr;
		/// <summary>
		/// Parsed on every access, not stored, and kept out of the XML so only the dotted form is
		/// written.
		/// </summary>
		[XmlIgnore()]
		public IPAddress Addr { get { return IPAddress.Parse(this.DottedAddr); } }
		/// <summary>
		/// Port number
		/// </summary>
		[XmlAttribute()]
		public int Port;
		/// <summary>
		/// SSL port number, or 0 if none.
		/// </summary>
		[XmlAttribute()]
		public int PortSecure = 0;
		/// <summary>
		/// Returns the protocol and a port number that corresponds to the PortSecure, if applicable.
		/// </summary>
		/// <param name="protocol">Original protocol</param>
		/// <param name="addr">Original IP Address</param>
		/// <param name="Port">Original port</param>
		/// <returns>true on fixup (protocol will be https and Port will be PortSecure)</returns>
		public bool FixupPortProtocol(ref string protocol, IPAddress addr, ref int Port)
		{
			// Redirects only a plain "http" request aimed at this node's own address and plain
			// port, and only when a secure port is set (nonzero). The request's address is
			// compared through IPAddress.Equals, so Addr must parse or this throws.
			if (protocol == "http" && this.PortSecure != 0 && addr.Equals(this.Addr) && Port == this.Port)
			{
				Port = this.PortSecure;
				protocol = "https";
				return true;
			}

			return false;
		}
		/// <summary>
		/// HTTPClient UserAgent string, which describes the server application.
		/// </summary>
		[XmlAttribute()]
		public string UserAgent;
		/// <summary>
		/// What type of UserAgent rewrite to perform.
		/// </summary>
		public enum UACensorship_e
		{
            /// <summary>
            /// No UA rewrite
            /// </summary>
			None,
            /// <summary>
            /// UA rewritten as a web browser
            /// </summary>
			WebBrowser,
            /// <summary>
            /// UA rewritten as another client
            /// </summary>
			Other,
		}
		/// <summary>
		/// The type of UserAgent rewrite.
		/// </summary>
		[XmlAttribute()]
		public UACensorship_e UACensorship = UACensorship_e.None;
		/// <summary>
		/// True if the Servent reports allowing directory browsing, and False if not.
		/// </summary>
		[XmlAttribute()]
		public bool DirBrowse;
		/// <summary>
		/// Minutes since startup
		/// </summary>
		[XmlAttribute()]
		public int Uptime;
		/// <summary>
		/// Timezone, as determined by TimeZone.CurrentTimeZone.StandardName.
		/// </summary>
		[XmlAttribute()]
		public string TZ;
		/// <summary>
		/// ISO region, as determined by RegionInfo.CurrentRegion.ThreeLetterISORegionName.
		/// </summary>
		[XmlAttribute()]
		public string Region;

		/// <summary>
		/// Constructor needed by the serializer
		/// </summary>
		public ExtensionDataServentInfo()
		{
		}

		/// <summary>
		/// Constructor to fill a ExtensionDataServentInfo with information.
		/// </summary>
		public ExtensionDataServentInfo(ServentManager sm, ServentWebserver sw, ServentGnutella sg, IPAddress Addr)
		{
			this.DottedAddr = Addr.ToString();
			this.Port = sm.LocalServerPortActual;
			this.PortSecure = sm.LocalServerPortActualSSL;
			this.TZ = TimeZone.CurrentTimeZone.StandardName;
			this.Region = System.Globalization.RegionInfo.CurrentRegion.ThreeLetterISORegionName;

			// Uptime is whole minutes, truncated: 90 seconds since dtCreated gives 1.
			TimeSpan d = DateTime.Now - sm.dtCreated;
			this.Uptime = (int)d.TotalMinutes;
			this.UserAgent = sm.UserAgent;
			this.DirBrowse = sw.AllowDirectoryBrowsing;
		}

		public override ExtensionID ID_get()
		{
			return ExtensionID.Vs.Swapper.ServentInfo;
		}

		private static XmlSerializer Serializer_p = null;
		internal static XmlSerializer Serializer
		{
			get
			{
				// The serializer is built on first use and cached; it is not locked, so concurrent
				// first calls may each build one.
				if (Serializer_p == null)
				{
					Type[] overrides = { };

					Serializer_p = new XmlSerializer(typeof(ExtensionDataServentInfo), overrides);
				}

				return Serializer_p;
			}
		}

		protected void Save(Stream st)
		{
			ExtensionDataServentInfo.Serializer.Serialize(st, this);
		}

		public override BufferOffset GetRawData()
		{
			return this.GetRawData(ExtensionDataServentInfo.Serializer);
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			return ExtensionDataXmlSerialization.Create(bo, ExtensionDataServentInfo.Serializer);
		}

		public override bool Validate()
		{
			try
			{
				// Validity here means only that DottedAddr parses as an IP address; a null or
				// malformed value makes the getter throw and the method return false. Ports and
				// other fields are not checked.
				IPAddress junk = this.Addr;
				return true;
			}
			catch (Exception)
			{
			}

			return false;
		}
	} // ExtensionDataServentInfo
}
