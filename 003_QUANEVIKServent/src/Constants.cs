/*
 * Reads and builds two binary message bodies held in byte arrays. QHDTrailer reads a region laid
 * out as a four-byte vendor code, a size byte, an open-data block and a private-data tail. The
 * open-data block's first two bytes hold paired flag bits. The tail may hold extension records
 * followed by an XML payload whose length is stored in open data. Query treats its first two bytes
 * as either a minimum speed or a flag byte, followed by a zero-terminated search string and then
 * extension records; keywords, XOR words and an XML query document are derived from these. Derived
 * values in both classes are computed on first read and cached.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.MetaBase;
using QUANEVIK.Servent.Extensions;

namespace QUANEVIK.Servent
{
	public class QHDTrailer
	{
		public class Vs
		{
			/// <summary>
			/// Upper bound, 16 KiB, passed to Compression.Deflate when a "{deflate}" XML payload is
			/// unpacked in XMLData.
			/// </summary>
			public static int MaxDeflatedXMLLength = 16 * 1024;
		}

		/// <summary>
		/// View over the whole trailer; every accessor reads and writes this shared buffer in
		/// place, so changes are visible through all properties at once.
		/// </summary>
		private BufferOffset bo;

		public void CopyTo(byte[] bDest, int offset) { bo.CopyTo(bDest, offset); }
		/// <summary>
		/// Byte positions inside the trailer. OpenDataXMLLength (7) is bytes 2–3 of the open-data
		/// block and is only meaningful when that block is exactly four bytes.
		/// </summary>
		protected enum Offsets
		{
			VendorCode	= 0,
			OpenDataSize = 4,
			OpenData	= 5,
			OpenDataXMLLength = 7,
		}
		/// <summary>
		/// Bit numbers used in both flag bytes of the open-data block; Push = 0 gives mask 0x01 and
		/// Proxied = 7 gives mask 0x80.
		/// </summary>
		public enum OpenDataOffsets
		{
			Proxied	= 7,
			GGEP	= 5,
			UploadSpeed	= 4,
			HaveUploaded	= 3,
			Busy	= 2,
			Push	= 0,
		}
		protected readonly XmlDocument[] NoXmlDocuments = new XmlDocument[0];

		static public Decoder d = System.Text.Encoding.ASCII.GetDecoder();
		
		private string VendorCode_p = null;
		protected 	System.Collections.ICollection	Extensions_p = null;

		public QHDTrailer(byte[] bRaw, int baseOffset, int length)
		{
			bo		= new BufferOffset(bRaw, baseOffset, length);
		}
		/// <summary>
		/// The buffer holds 5 header bytes, a 4-byte open-data block (two flag bytes plus the
		/// 16-bit XML length) and the private data. For PrivateDataSize 10 this is 19 bytes, with
		/// private data starting at offset 9.
		/// </summary>
		public QHDTrailer(int PrivateDataSize)
		{
			bo		= new BufferOffset(new byte[5 + 4 + PrivateDataSize]);
			OpenDataSize = sizeof(System.UInt16) + sizeof(System.UInt16);
		}
		/// <summary>
		/// Private data is extensions first, then XML. The base constructor sizes the buffer for
		/// both, treating a null part as 0 bytes.
		/// </summary>
		public QHDTrailer(BufferOffset boExtensions, BufferOffset boXML) : this((boExtensions == null ? 0 : boExtensions.size)+(boXML == null ? 0 : boXML.size))
		{
			int iDestOffset = PrivateDataOffset;

			if(null != boExtensions)
			{
				boExtensions.CopyTo(bo.buffer, bo.offset + iDestOffset);
				// Marking GGEP as Yes is what makes the Extensions getter look for records in the
				// private data later.
				OpenDataFlagGGEP	= Ternary.Yes;
				iDestOffset += boExtensions.size;
			}
			if(null != boXML)
			{
				boXML.CopyTo(bo.buffer, bo.offset + iDestOffset);
				iDestOffset += boXML.size;
			}
		}

		public System.UInt16 XMLDataLength
		{
			get
			{
				// A length is stored only when the open-data block is exactly 4 bytes. With any
				// other size, reads return 0 and writes are ignored.
				if(sizeof(System.UInt16) + sizeof(System.UInt16) != OpenDataSize) return 0;
				return Raw.ReadUInt16FromBuf(bo.buffer, bo.offset + (int)Offsets.OpenDataXMLLength);
			}
			set
			{
				if(sizeof(System.UInt16) + sizeof(System.UInt16) == OpenDataSize) Raw.WriteUInt16ToBuf(bo.buffer, bo.offset + (int)Offsets.OpenDataXMLLength, value);
			}
		}
		public string XMLData
		{
			get
			{
				// XML occupies the last XMLDataLength bytes of the private data. Lengths of 0 or 1
				// yield an empty string.
				System.Int32 iLen = XMLDataLength;
				string s = "";
				if(1 < iLen)
				{
					try
					{
						BufferOffset boXML	= new BufferOffset(PrivateData);
						// Skips everything before the XML. For example, with 50 private bytes and
						// an XML length of 20, this skips 30 bytes.
						boXML.Advance(boXML.size - iLen);

						// The payload starts with a compression tag up to and including the first
						// '}'. For "{plaintext}<?xml…", the tag is 11 bytes and the rest is
						// returned as text.
						System.Int32 iBrak	= boXML.IndexOf((byte)'}');
						string		sCommand = iBrak > -1 ? Raw.Buf2String(boXML.buffer, boXML.offset, iBrak+1) : "";
						boXML.Advance(iBrak+1);
						// string.IsInterned returns the interned instance, and C# literals are
						// interned, so the case labels match. With no '}', the tag is "", which
						// falls to default and throws.
						switch(string.IsInterned(sCommand))
						{
							case("{}"):
							case("{plaintext}"):
								s = Raw.Buf2String(boXML.buffer, boXML.offset, boXML.size);
								break;
							case("{deflate}"):
								s = Raw.Buf2String(Compression.Deflate(boXML.buffer, boXML.offset, boXML.size, QHDTrailer.Vs.MaxDeflatedXMLLength));
								break;
							default:
								throw new Exception(string.Format("Unknown XMLPayload Compression type=[{0}]", sCommand));
						}
					}
					catch(Exception E) { DebugMessages.WriteException(E);  s = ""; }
				}
				return s;
			}
		}

		public XmlDocument[] XMLDocuments
		{
			get
			{
				ArrayList			a	= null;
				try{
					string				data	= XMLData;
					Int32				i		= 0;

					while(i < data.Length)
					{
						// Searching from i+1 skips the declaration at i itself, so each piece runs
						// from one "<?xml" to the next or to the end.
						Int32	j = data.IndexOf("<?xml", i+1);
						if(j == -1) j = data.Length;

						string	sPart = data.Substring(i, j-i);
						i = j;

						string			s;
						// Replaces the 29-character "xsi:noNamespaceSchemaLocation" (or, failing
						// that, the 25-character form without the prefix) with "xmlns" before
						// loading.
						int				iIndex = sPart.IndexOf("xsi:noNamespaceSchemaLocation");
						if(iIndex > -1)
						{
							s = Stuff.StringReplaceSection(sPart, iIndex, 29, "xmlns");
						}
						else
						{
							iIndex = sPart.IndexOf("noNamespaceSchemaLocation");
							s = Stuff.StringReplaceSection(sPart, iIndex, 25, "xmlns");
						}
						XmlDocument		xd = new XmlDocument();
						// With the resolver set to null, LoadXml does not fetch external DTDs or
						// entities.
						xd.XmlResolver = null;
						xd.LoadXml(s);

						Stuff.ArrayListAdd(ref a, xd);
						// Stops after the fourth document has been added.
						if(a.Count > 3) break;
					}
				}
				catch(System.Exception e) { DebugMessages.WriteException(e); }
				// Empty XML text never enters the loop, leaving a null list and returning the
				// empty array.
				return null == a ? NoXmlDocuments : (XmlDocument[])a.ToArray(typeof(XmlDocument));
			}
		}

		public bool Validate()
		{
			System.Int32	iBase = 5 + OpenDataSize, iPrivSize = PrivateDataSize;
			return bo.size == iPrivSize + iBase;
		}

		public override string ToString()
		{
			StringBuilder	r = new StringBuilder();

			r.Append("<QHDTrailer");
			r.AppendFormat(" VendorCode=\"{0}\"", VendorCode);
			r.AppendFormat(" OpenDataFlagBusy=\"{0}\"", OpenDataFlagBusy);
			r.AppendFormat(" OpenDataFlagPush=\"{0}\"", OpenDataFlagPush);
			r.AppendFormat(" OpenDataFlagHaveUploaded=\"{0}\"", OpenDataFlagHaveUploaded);
			r.AppendFormat(" OpenDataFlagUploadSpeed=\"{0}\"", OpenDataFlagUploadSpeed);
			r.AppendFormat(" OpenDataFlagGGEP=\"{0}\"", OpenDataFlagGGEP);
			r.AppendFormat(" OpenDataFlagProxied=\"{0}\"", OpenDataFlagProxied);
			r.Append(">\n");
			// Falls back to dumping raw private data when no extensions were parsed.
			r.AppendFormat("{0}\n", Format.Indent(OpenData.ToString("OpenData")));
			if(Extensions.Count>0)
				r.AppendFormat("{0}\n", Format.Indent(ExtensionBase.PrintMany(Extensions)));
			else
				r.AppendFormat("{0}\n", Format.Indent(PrivateData.ToString("PrivateData")));
			// XMLData is decoded anew on each access here, including any deflate step.
			if(0 < this.XMLData.Length)
			{
				r.AppendFormat("\t<XMLData RawLength=\"{0}\">\n", XMLDataLength);
				r.Append(Format.Indent(Format.InsertLineBreaks(XMLData, 60), "\t\t"));
				r.AppendFormat("\n\t</XMLData>\n", XMLDataLength);
			}
			r.Append("</QHDTrailer>");

			return r.ToString();
		}

		/// <summary>
		/// Returns the tail length.
		/// </summary>
		public System.Int32		Length { get { return bo.size; } }

		static public string		VendorCodeRead(byte[] buffer, int offset)
		{
			// Reads four bytes as ASCII. All-zero bytes map to "", and any other non-alphanumeric
			// content maps to "????".
			string			s = Raw.Buf2String(buffer, offset, 4, d);
			if(!System.Char.IsLetterOrDigit(s[0]) || !System.Char.IsLetterOrDigit(s[1]) || !System.Char.IsLetterOrDigit(s[2]) || !System.Char.IsLetterOrDigit(s[3]))
			{
				if(0==buffer[offset+0] && 0==buffer[offset+1] && 0==buffer[offset+2] && 0==buffer[offset+3])
				{
					s = "";
				}
				else
				{
					s = "????";
				}
			}
			return s;
		}
		static public void			VendorCodeWrite(string VendorCode, byte[] buffer, int offset)
		{
			// Accepts only "" or exactly four characters. "" is stored as four zero bytes,
			// matching what VendorCodeRead maps back to "".
			if(VendorCode != "" && VendorCode.Length != 4) throw new Exception("Vendor Code MUST be 4 bytes OR nul");

			if(VendorCode == "")
			{
				buffer[offset+0] = 0;
				buffer[offset+1] = 0;
				buffer[offset+2] = 0;
				buffer[offset+3] = 0;
			}
			else
			{
				byte[]			b = System.Text.ASCIIEncoding.ASCII.GetBytes(VendorCode);
				b.CopyTo(buffer, offset);
			}
		}

		public string		VendorCode
		{
			get
			{
				if(null == VendorCode_p) VendorCode_p = VendorCodeRead(bo.buffer, bo.offset);
				return(VendorCode_p);
			}
			set 
			{
				VendorCodeWrite(value, bo.buffer, bo.offset);
				// Clears the cached text so the next read decodes the bytes just written.
				VendorCode_p = null;
			}
		}
		public System.Byte	OpenDataSize
		{
			get {	return bo.GetByte((int)Offsets.OpenDataSize);	}
			set {	bo.SetByte((int)Offsets.OpenDataSize, value);	}
		}
		public	System.Collections.ICollection		Extensions
		{
			get
			{
				// Parsed once and cached; later flag or buffer changes do not refresh it.
				if(null == Extensions_p)
				{
					Extensions_p = Stuff.Ks.listEmpty;
					// Records are looked for only when the GGEP flag reads Yes and the private
					// data is longer than one byte. Otherwise the shared empty list is kept.
					if(Ternary.Yes == OpenDataFlagGGEP)
					if(1 < PrivateDataSize)
					{
						// Records are read starting at the first 0xc3 byte found from the
						// private-data offset.
						Int32		i = bo.IndexOf((byte)0xc3, PrivateDataOffset);
						Extensions_p	= ExtensionBase.LoadMany(new BufferOffset(bo, i), "QHDPrivate");
					}
				}
				return Extensions_p;
			}
		}
		/// <summary>
		/// Byte 0 says whether the flag is present and byte 1 gives its sense. For Busy (mask
		/// 0x04), byte 0 = 0x04 and byte 1 = 0x00 gives Maybe, and byte 0 = 0x00 gives No
		/// regardless of byte 1.
		/// </summary>
		protected Ternary OpenDataFlag_get(int offset)
		{
			byte	bit	= (byte)(1 << offset);
			BufferOffset	b	= OpenData;

			if(0 == (b.GetByte(0) & bit)) return Ternary.No;
			if(0 != (b.GetByte(1) & bit)) return Ternary.Yes;
			return Ternary.Maybe;
		}
		/// <summary>
		/// The inverse of OpenDataFlag_get. It rewrites only the chosen bit in both bytes, so other
		/// flags are untouched.
		/// </summary>
		protected void OpenDataFlag_set(int offset, Ternary t)
		{
			byte	bit	= (byte)(1 << offset);
			BufferOffset			b		= OpenData;

			byte[]	buffer = b.buffer;
			int		ofs = b.offset;
			switch(t)
			{
				case(Ternary.Yes):	// We know it's there, & it has an affirmative association.
					buffer[0+ofs] |= bit;
					buffer[1+ofs] |= bit;
					break;
				case(Ternary.Maybe):	// We know it's there, but overall the sense is negative.
					buffer[0+ofs] |= bit;
					buffer[1+ofs] &= (byte)~bit;
					break;
				case(Ternary.No):	// We know it's not there.
					buffer[0+ofs] &= (byte)~bit;
					buffer[1+ofs] &= (byte)~bit;
					break;
			}
		}

		public 	QUANEVIK.ZALDETOR.Ternary	OpenDataFlagProxied
		{
			get { return OpenDataFlag_get((int)OpenDataOffsets.Proxied); }
			set { OpenDataFlag_set((int)OpenDataOffsets.Proxied, value); }
		}
		public 	QUANEVIK.ZALDETOR.Ternary	OpenDataFlagGGEP
		{
			get { return OpenDataFlag_get((int)OpenDataOffsets.GGEP); }
			set { OpenDataFlag_set((int)OpenDataOffsets.GGEP, value); }
		}
		public 	QUANEVIK.ZALDETOR.Ternary	OpenDataFlagUploadSpeed
		{
			get { return OpenDataFlag_get((int)OpenDataOffsets.UploadSpeed); }
			set { OpenDataFlag_set((int)OpenDataOffsets.UploadSpeed, value); }
		}
		public 	QUANEVIK.ZALDETOR.Ternary	OpenDataFlagHaveUploaded
		{
			get { return OpenDataFlag_get((int)OpenDataOffsets.HaveUploaded); }
			set { OpenDataFlag_set((int)OpenDataOffsets.HaveUploaded, value); }
		}
		public 	QUANEVIK.ZALDETOR.Ternary	OpenDataFlagBusy
		{
			get { return OpenDataFlag_get((int)OpenDataOffsets.Busy); }
			set { OpenDataFlag_set((int)OpenDataOffsets.Busy, value); }
		}
		public 	QUANEVIK.ZALDETOR.Ternary	OpenDataFlagPush
		{
			get { return OpenDataFlag_get((int)OpenDataOffsets.Push); }
			set { OpenDataFlag_set((int)OpenDataOffsets.Push, value); }
		}

		public BufferOffset		OpenData
		{
			// Returns a view of OpenDataSize bytes starting at offset 5 in the same buffer, not a
			// copy.
			get	{ return new BufferOffset(bo.buffer, (int)(bo.offset+Offsets.OpenData), OpenDataSize); }
			// Copies bytes in at offset 5 but leaves the stored OpenDataSize unchanged.
			set { value.CopyTo(bo.buffer, bo.offset+(int)Offsets.OpenData); }
		}

		public BufferOffset		PrivateData
		{
			get {	return new BufferOffset(bo, PrivateDataOffset); }
		}
		/// <summary>
		/// Private data follows the 5 header bytes and the open-data block. With an open-data size
		/// of 4, it starts at 9.
		/// </summary>
		private Int32	PrivateDataOffset { get { return OpenDataSize + (int)Offsets.OpenData; } }
		private Int32	PrivateDataSize { get { return bo.size - PrivateDataOffset; } }

	}

	public class Query 	: Payload
	{
		public class Vs
		{
			/// <summary>
			/// Minimum criteria length used by Validate and Clean.
			/// </summary>
			public static int MinSearchCriteriaLength = 4;
			/// <summary>
			/// Controls whether ToString appends the XmlQuery element.
			/// </summary>
			public static bool PrintXmlQuery = true;
			public static bool IncludeXmlDocumentPrefixDuringAutogen = false;

			public static readonly ExtensionDataURN urnFilterDefaultIn = (ExtensionDataURN)ExtensionDataURN.Create("urn:sha1:");
			public static readonly ExtensionDataURN urnFilterDefaultOut = (ExtensionDataURN)ExtensionDataURN.Create("urn:sha1:");
		}

		protected enum FlagsA : byte
		{
			/// <summary>
			/// Bit masks for byte 0. OverloadedMinSpeed (0x80) decides whether bytes 0–1 are read
			/// as flags or as a 16-bit minimum speed.
			/// </summary>
			OverloadedMinSpeed	= 0x80,
			IAmFirewalled		= 0x40,
			WantXmlMetadata		= 0x20,
		}
		/// <summary>
		/// FlagsA and MinSpeed both sit at offset 0 because the same bytes are read one way or the
		/// other. The criteria text starts at offset 2.
		/// </summary>
		protected enum Offsets
		{
			FlagsA		= 0,
			FlagsB		= 1,
			MinSpeed	= 0,
			Criteria	= 2
		};

		/// <summary>
		/// Updated with Interlocked.Increment in both constructors, so concurrent construction
		/// keeps an accurate count.
		/// </summary>
		public	static	      long			TotalCreated = 0;

		private int				CriteriaLength_p = -1;
		private string			Criteria_p = null;
		private System.Collections.ICollection	XORWords_p = null;
		private System.Collections.ICollection	Keywords_p = null;

		/// <summary>
		/// No means not yet computed. IsNativeXmlQuery stores Maybe for an absent extension and Yes
		/// for a present one.
		/// </summary>
		private Ternary IsNativeXmlQuery_p = Ternary.No;
		static public Decoder d = System.Text.Encoding.ASCII.GetDecoder();

		public override string ToString()
		{
			StringBuilder		r = new StringBuilder();

			r.AppendFormat("<Query MinSpeed=\"{0}\"", MinSpeed);
			r.AppendFormat(" OverloadedMinSpeed=\"{0}\"", OverloadedMinSpeed);
			r.AppendFormat(" IAmFirewalled=\"{0}\"", IAmFirewalled);
			r.AppendFormat(" WantXmlMetadata=\"{0}\"", WantXmlMetadata);
			// Criteria containing bytes above 127 are printed as "[ScrewyName]" instead of being
			// decoded.
			r.AppendFormat(" Criteria=\"{0}\"", Query.ScrewyName(bRaw, 2, CriteriaLength) ? "[ScrewyName]" : Criteria);

			if(Extensions.Count > 0 || Vs.PrintXmlQuery)
			{
				r.Append(">\n");
				if(Extensions.Count > 0)
				{
					r.Append(Format.Indent(ExtensionBase.PrintMany(Extensions)));
					r.Append("\n");
				}
				if(Vs.PrintXmlQuery)
				{
					r.AppendFormat("\t<XmlQuery Native=\"{0}\">\n", IsNativeXmlQuery);
					r.Append(Format.Indent(XmlQuery, "\t\t"));
					r.Append("\n");
					r.Append("\t</XmlQuery>\n");
				}
				r.Append("\n</Query>");
			}
			else
			{
				r.Append(" />");
			}

			return r.ToString();
		}
		private Int32	CriteriaLength
		{
			get
			{
				if(-1 == CriteriaLength_p)
				{
					int	i;
					int	j = bRaw.Length;
					// Scans from offset 2 to the first zero byte. For [x, x, 'a', 'b', 'c', 0, …]
					// the length is 3. If no zero byte exists, everything after offset 2 counts as
					// criteria.
					for(i=2;i<j;i++) if(bRaw[i] == 0) break;
					CriteriaLength_p = i - 2;	// This holds.  The search criteria is guaranteed to be null delimited.
				}
				return CriteriaLength_p;
			}
		}
		public string			Criteria
		{
			get
			{
				if(null == Criteria_p)
				{
					// Decoded as ASCII and lowercased once, then cached.
					Criteria_p = Raw.Buf2String(bRaw, (int)Offsets.Criteria, this.CriteriaLength, d).ToLower();
				}

				return Criteria_p;
			}
		}
		protected override System.Collections.ICollection 	ExtensionsGet()
		{
			BufferOffset	bo = new BufferOffset(bRaw);
			// Skips the two leading bytes, the criteria and its zero terminator. For criteria of
			// length 3, extensions start at offset 6.
			bo.Advance(1 + CriteriaLength + (int)Offsets.Criteria);
			return ExtensionBase.LoadMany(bo, "Query");
		}
		public	string				MetaInformationSearch
		{
			get
			{

				IExtension	eb = ExtensionBase.Find(this.Extensions, ExtensionID.Vs.Limewire.MetaSearch);
				return eb == null ? "" : eb.DataAsString(null);
			}
		}
		public	System.Collections.ICollection XORWords
		{
			get
			{
				if(null == XORWords_p) XORWords_p = RouteTable.XORBuf(bRaw, (int)Offsets.Criteria, this.CriteriaLength);
				return XORWords_p;
			}
		}
		public System.Collections.ICollection Keywords
		{
			get
			{
				if(null == Keywords_p)
				{
					string[] s0= QUANEVIK.ZALDETOR.Stuff.RegexCommon.NonWordChar.Split(Criteria);
					int				i, li	= s0.Length, iLen = 0;
					// Counts the non-empty pieces. The split array is kept as-is when none are
					// empty; otherwise the empty pieces are dropped into a new array, for example
					// {"foo", "", "bar"} becomes {"foo", "bar"}.
					for(i=0; i<li; i++) if(s0[i].Length > 0) iLen++;
					if(iLen == s0.Length) Keywords_p = s0;
					if(iLen != s0.Length)
					{
						Keywords_p	= new string[iLen];
						iLen		= i = 0;
						for(i=0; i<li; i++) if(s0[i].Length > 0) ((string[])Keywords_p)[iLen++] = s0[i];
					}
				}
				return Keywords_p;
			}
		}
		public	ExtensionDataURN	URN
		{
			get
			{
				IExtension e = ExtensionBase.Find(this.Extensions, ExtensionID.Vs.Bitzi.URN);
				return e == null ? null : (ExtensionDataURN)e.ED;
			}
		}


		/// <summary>
		/// True only when every bit of the mask is set in byte 0.
		/// </summary>
		protected bool FlagsAGet(FlagsA option) { return (byte)option == (bRaw[0] & (byte)option); }
		protected void FlagsASet(FlagsA option, bool val)
		{
			bRaw[0] &= (byte)~(byte)option;
			if(val) bRaw[0] |= (byte)option;
		}
		public bool OverloadedMinSpeed { get { return FlagsAGet(FlagsA.OverloadedMinSpeed);  } set { FlagsASet(FlagsA.OverloadedMinSpeed, value);   } }
		/// <summary>
		/// These two flags are meaningful only when OverloadedMinSpeed is set. Their setters force
		/// it on, while their getters fall back to false and true respectively when it is clear.
		/// </summary>
		public bool IAmFirewalled      { get { return OverloadedMinSpeed && FlagsAGet(FlagsA.IAmFirewalled); } set { FlagsASet(FlagsA.IAmFirewalled, value); OverloadedMinSpeed = true; } }
		public bool WantXmlMetadata    { get { return !OverloadedMinSpeed || FlagsAGet(FlagsA.WantXmlMetadata); } set { FlagsASet(FlagsA.WantXmlMetadata, value); OverloadedMinSpeed = true; } }
		/// <summary>
		/// When overloaded, bytes 0–1 hold flags, so the reported minimum speed is 0.
		/// </summary>
		public Int32 MinSpeed          { get { return OverloadedMinSpeed ? 0 : QUANEVIK.ZALDETOR.Raw.ReadInt16FromBuf(bRaw, (int)Offsets.MinSpeed); } }
		public override DescriptorHeader.PayloadDescriptor GetDescriptor() { return DescriptorHeader.PayloadDescriptor.Query; }

		public	Query(byte[] bRaw)
		{
			Interlocked.Increment(ref TotalCreated);
			this.bRaw = bRaw;
		}
		/// <summary>
		/// Builds a new body: two zero bytes (minimum speed 0, no flags), the ASCII criteria, a
		/// zero terminator and the extension records. For criteria "abcd" and 10 extension bytes,
		/// the array is 17 bytes with extensions at offset 7.
		/// </summary>
		public	Query(Int32 MinSpeed, string Criteria, System.Collections.ICollection Extensions)
		{
			if(null == Extensions) Extensions = QUANEVIK.Servent.Extensions.ExtensionBase.Vs.ExtensionsEmpty;

			Interlocked.Increment(ref TotalCreated);
			byte[]	bCriteria	= null == Criteria ? QUANEVIK.ZALDETOR.Stuff.Ks.byteArrayEmpty : ASCIIEncoding.ASCII.GetBytes(Criteria.ToCharArray());
			BufferOffset	boES	= QUANEVIK.Servent.Extensions.ExtensionBase.WriteMany(Extensions, "Query");
			bRaw						= new byte[boES.size + bCriteria.Length + 1 + sizeof(System.Int16)];
			bCriteria.CopyTo(bRaw, 2);
			// The terminator byte at 2 + criteria length is never written; it stays zero from the
			// array allocation.
			boES.CopyTo(bRaw, 2 + bCriteria.Length  + 1);
		}
		/// <summary>
		/// True when any byte in the range is above 127, i.e. outside 7-bit ASCII.
		/// </summary>
		static public bool ScrewyName(byte[] buf, int offset, int len)
		{
			while(len-->0)
				if(buf[offset++]>127)
					return true;
			return false;
		}
		/// <summary>
		/// Splits on single spaces and requires the longest word to reach
		/// Vs.MinSearchCriteriaLength. "a bc de" throws, while "a song" passes, and the original,
		/// un-lowercased string is returned.
		/// </summary>
		static public string Clean(string Criteria, int MinStringLen)
		{
			if(Criteria == null) throw new ArgumentNullException("Criteria");
			string[]	parts	= Criteria.ToLower().Split(' ');
			int			n = 0;
			foreach(string s in parts)
				n = Math.Max(n, s.Length);
			if(n < Vs.MinSearchCriteriaLength) throw new Exception(string.Format("At least 1 word in the criteria must have a length of {0}", MinStringLen));

			return Criteria;
		}
		/// <summary>
		/// Non-word characters become spaces, and words shorter than MinStringLen are dropped. With
		/// minimum 3, "Foo-Bar x" gives "foo bar"; if no word survives, the original string is
		/// returned.
		/// </summary>
		static public string CleanForResearch(string Criteria, int MinStringLen)
		{
			if(Criteria == null) throw new ArgumentNullException("Criteria");
			string	s = QUANEVIK.ZALDETOR.Stuff.RegexCommon.NonWordChar.Replace(Criteria, " ");
			string	s1 = s.ToLower();
			string[]	arrA = s1.Split(new char[]{' '});

			ArrayList	arrB = new ArrayList(arrA.Length);
			foreach(string aa in arrA) if(aa.Length >= MinStringLen) arrB.Add(aa);
			if(arrB.Count == 0) return Criteria;

			return Format.List(arrB, " ");
		}

		public override bool Validate()
		{
			bool	b = false;
			try
			{
				// A query is valid if it has at least four criteria bytes or any extension, and
				// base validation passes. Exceptions, for example from extension parsing, make it
				// invalid.
				b =  CriteriaLength >= Vs.MinSearchCriteriaLength || this.Extensions.Count > 0;
				b = b && base.Validate();
			}
			catch(Exception E)
			{
				DebugMessages.WriteException(E);
				b = false;
			}
			return b;
		}

		public bool		IsNativeXmlQuery
		{
			get
			{
				if(Ternary.No == IsNativeXmlQuery_p) IsNativeXmlQuery_p = ExtensionBase.Find(this.Extensions, ExtensionID.Vs.Swapper.XmlQuery) == null ? Ternary.Maybe : Ternary.Yes;
				return Ternary.Yes == IsNativeXmlQuery_p;
			}
		}
		public string	XmlQuery
		{
			get
			{
				try
				{
					System.Xml.XmlTextWriter w = Stuff.XmlTWCreate();
					this.XmlQueryDoc.WriteTo(w);
					// Any failure, including a null document from XmlQueryDoc, yields null.
					return Stuff.XmlTWClose(ref w);
				}
				catch(System.Exception) { return null; }
			}
		}

		static private System.Xml.XmlAttribute CreateAttribute(System.Xml.XmlDocument xd, string name, object val)
		{
			System.Xml.XmlAttribute	xa = xd.CreateAttribute(name);
			xa.Value = val.ToString();
			return xa;
		}
		public System.Xml.XmlDocument	XmlQueryDoc
		{
			get
			{
				System.Xml.XmlDocument	xd = new System.Xml.XmlDocument();
				xd.XmlResolver = null;

				try
				{
					// A native XML query extension is used verbatim. Otherwise a document is
					// synthesised from the URNs, the size range and the keywords.
					IExtension		ie = ExtensionBase.Find(this.Extensions, ExtensionID.Vs.Swapper.XmlQuery);
					if(ie != null)
					{
						ExtensionDataXmlQuery	xq = (ExtensionDataXmlQuery)ie.ED;
						xd.LoadXml(xq.xml);
					}
					else
					{
						ExtensionDataQueryStuff	eq1 = null;
						int						c = 0;
						foreach(IExtension ie0 in this.Extensions)
						{
							if(ie0.ID == ExtensionID.Vs.Bitzi.URN)
							{
								// Counts URN extensions that are not filters; entries whose data
								// cannot be cast are skipped.
								try	{ ExtensionDataURN eu = (ExtensionDataURN)ie0.ED; if(!eu.IsFilter) c++; }
								catch(System.Exception) { continue; }
							}

							if(ie0.ID == ExtensionID.Vs.Swapper.QueryStuff)
							{
								eq1 = (ExtensionDataQueryStuff)ie0.ED;
							}
						}
						XmlNode		xn0 = xd.CreateElement(Engine.Node.XQ.ToString()), xn1;
						xd.AppendChild(xn0);
						// Any non-filter URN makes this a URN lookup and the keywords are ignored.
						// With two or more URNs, the S elements are grouped under an Engine.Node.U
						// element; a single URN sits directly under the root.
						if(0 < c)
						{
							if(1 < c)
							{
								xn1 = xd.CreateElement(Engine.Node.U.ToString());
								xn0.AppendChild(xn1);
								xn0 = xn1;
								xn1 = null;
							}
							foreach(IExtension ie0 in this.Extensions)
							{
								if(ie0.ID == ExtensionID.Vs.Bitzi.URN)
								{
									// Unlike the counting loop, this cast is not wrapped, so an
									// exception here makes the whole getter return null.
									ExtensionDataURN eu = (ExtensionDataURN)ie0.ED;
									if(null != eu && !eu.IsFilter)
									{
										xn1		= xd.CreateElement(Engine.Node.S.ToString());
										xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.n.ToString(), "FileInfo.URN"));
										xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.v.ToString(), ie0.DataAsString(null)));
										xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.o.ToString(), Engine.Op.eq.ToString()));
										xn0.AppendChild(xn1);
									}
								}
							}
						}
						else
						{
							// With no URNs, an Engine.Node.I element holds an optional size
							// condition from the last QueryStuff extension (operator b with v and
							// v2) plus one equality condition per keyword.
							xn1 = xd.CreateElement(Engine.Node.I.ToString());
							xn0.AppendChild(xn1);
							xn0 = xn1;
							if(null != eq1)
							{
								xn1		= xd.CreateElement(Engine.Node.S.ToString());
								xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.n.ToString(), "FileInfo.Size"));
								xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.v.ToString(), eq1.Min));
								xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.v2.ToString(), eq1.Max));
								xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.o.ToString(), Engine.Op.b.ToString()));
								xn0.AppendChild(xn1);
							}

							foreach(string s in this.Keywords)
							{
								xn1		= xd.CreateElement(Engine.Node.S.ToString());
								xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.n.ToString(), "M.Gen.FilenameWord"));
								xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.v.ToString(), s));
								xn1.Attributes.Append(CreateAttribute(xd, Engine.SelectParams.o.ToString(), Engine.Op.eq.ToString()));
								xn0.AppendChild(xn1);
							}
						}
					}
				}
				catch(System.Exception e) { DebugMessages.WriteException(e); return null; }
				return xd;
			}
		}
	}
}
