/*
 * Wraps a query-hit payload as one byte buffer and reads or writes its fields in place. The buffer
 * holds a fixed 11-byte header (hit count, port, address, speed), then the packed results, then an
 * optional QHD trailer, and ends with a 16-byte servent ID. Offsets past the header are therefore
 * found by walking result lengths from the front, or by counting back 16 bytes from the end. One
 * constructor wraps received bytes; the other lays out a new buffer from shared items, sizing it
 * from each Result's length before copying. Result views one entry, either inside the parent
 * buffer or in its own array, and caches the lengths, extensions and URN it parses on first read.
 */
namespace QUANEVIK.Servent
{
	using System;
	using System.Collections;
	using System.Xml;
	using System.Text;
	using System.Threading;
	using System.Net;
	using static FileSystem;
	using QUANEVIK.ZALDETOR;
	using Extensions;
	using System.IO;

	/// <summary>
	/// summary comment
	/// </summary>
	public class QueryHit : Payload
	{
		/// <summary>
		/// summary comment
		/// </summary>
		public enum HUGEMode : int
		{
			/// <summary>
			/// summary comment
			/// </summary>
			Legacy = 0,
			/// <summary>
			/// summary comment
			/// </summary>
			GGEPAndLegacy = 1,
			/// <summary>
			/// summary comment
			/// </summary>
			GGEP = 2,
		};
		/// <summary>
		/// summary comment
		/// </summary>
		protected enum Offsets : int
		{
			/// <summary>
			/// Byte positions in the header: a one-byte count at 0, a two-byte port at 1, a
			/// four-byte address at 3 and a four-byte speed at 7, so results start at 11.
			/// </summary>
			NumberOfHits	= 0,
			Port			= 1,
			Addr			= 3,
			Speed			= 7,
			ResultSet		= 11,
		};

		/// <summary>
		/// summary comment
		/// </summary>
		public static HUGEMode mode = HUGEMode.Legacy;
		/// <summary>
		/// summary comment
		/// </summary>
		public static readonly byte MaxResults = 254;

		/// <summary>
		/// -1 means not yet computed; this value and Hits_p are filled on first use and never
		/// reset.
		/// </summary>
		private int ExtensionOffset_p = -1;
		private Result[] Hits_p = null;

		/// <summary>
		/// summary comment
		/// </summary>
		public static long TotalCreated = 0;
		/// <summary>
		/// summary comment
		/// </summary>
		public static Decoder d = Encoding.ASCII.GetDecoder();

        /// <summary>
        /// Wraps received bytes as they are; nothing is parsed until a property or GetHits reads
        /// them.
        /// </summary>
        public QueryHit(byte[] bRaw)
		{
			// Interlocked keeps the shared count exact when payloads are built on several threads.
			Interlocked.Increment(ref TotalCreated);
			this.bRaw = bRaw;
		}
        /// <summary>
        /// Builds a new payload from Length items of ResultSet, starting at offset. Each item
        /// becomes a standalone Result first, so the total size is known before bRaw is allocated.
        /// Speed is never written and stays zero.
        /// </summary>
        public QueryHit(FileSystem.IItem[] ResultSet, int offset, int Length, IPAddress addr, ushort Port, byte[] ServentId, BufferOffset boExtensions, ExtensionDataURN urnFilter)
		{
			Interlocked.Increment(ref TotalCreated);
			int totalLength = 0;
			// The count field is a single byte, so at most MaxResults items are taken; Length 300
			// gives 254 hits. Length itself is clamped on the next line so the loop matches the
			// array.
			Result[] hits = new Result[Math.Min((int)MaxResults, Length)];
			Length = Math.Min((int)MaxResults, Length);
			// With no filter given, the default from Query.Vs decides which URNs are attached.
			if (urnFilter == null)
				urnFilter = Query.Vs.urnFilterDefaultIn;
			for (int i = 0; i < Length; i++)
			{
				IItem item = ResultSet[offset + i];
				Result hit = new Result(this, item, urnFilter);
				totalLength += hit.Length;
				hits[i] = hit;
			}
			// The trailer is built first only for its Length, which the allocation below needs.
			QHDTrailer qhd = new QHDTrailer(boExtensions, null);
			// Worked size: two hits of 20 bytes and a 7-byte trailer give 40 + 11 + 7 + 16 = 74
			// bytes, with hits at 11 and 31, the trailer at 51 and the servent ID at 58.
			this.bRaw = new byte[totalLength + (int)Offsets.ResultSet + qhd.Length + 16 /* ServentID */];
			this.Port = Port;
			this.Addr = addr;
			this.NumberOfHits = (byte)hits.Length;
			// offset is reused as the running position within the result area.
			offset = 0;
			foreach(Result hit in hits)
			{
				hit.CopyTo(this.bRaw, (int)Offsets.ResultSet + offset);
				offset += hit.Length;
			}
			// The trailer lands right after the last hit, which is where ExtensionOffset later
			// finds it by summing hit lengths.
			qhd.CopyTo(this.bRaw, (int)Offsets.ResultSet + offset);
			// Written last; the setter locates the ID from the end of bRaw, so it depends only on
			// the buffer's final size.
			this.ServentId = ServentId;
		}

		/// <summary>
		/// summary comment
		/// </summary>
		/// <returns>summary comment</returns>
		public override string ToString()
		{
			// Renders an XML-like dump: header fields as attributes, then the trailer if it
			// validates, then each hit indented inside Results.
			StringBuilder sb = new StringBuilder();
			sb.Append("<QueryHit");
			sb.AppendFormat(" NumberOfHits=\"{0}\"", this.NumberOfHits);
			sb.AppendFormat(" Addr=\"{0}\" Port=\"{1}\"", this.Addr, this.Port);
			sb.AppendFormat(" Speed=\"{0}\"", this.Speed);
			sb.AppendFormat(" ServentId=\"{0}\"", Raw.Buf2HexString(this.ServentId));
			sb.Append(">\n");
			{
				QHDTrailer qhdtTemp = this.Trailer;
				if (qhdtTemp != null)
				{
					sb.Append(Format.Indent(qhdtTemp));
					sb.Append("\n");
				}
			}
			Result[] hits = this.GetHits();
			if (hits.Length > 0)
			{
				sb.Append("\t<Results>\n");				int i = 0;
				foreach(Result hit in hits)
				{
					// A newline goes between hits but not before the first one.
					if (i++ > 0)
						sb.Append("\n");
					sb.Append(Format.Indent(hit, "\t\t"));
				}
				sb.Append("\n\t</Results>\n");
			}
			sb.Append("</QueryHit>");
			return(sb.ToString());
		}
		/// <summary>
		/// summary comment
		/// </summary>
		private int ExtensionOffset
		{
			get
			{
				// Sums the lengths of the parsed hits from offset 11. GetHits drops a truncated
				// tail, so bytes of a hit that failed to parse count as trailer bytes and are then
				// subject to the Validate check in Trailer.
				if (-1 == this.ExtensionOffset_p)
				{
					int offset = (int)Offsets.ResultSet;
					foreach(Result hit in this.GetHits())
					{
						offset += hit.Length;
					}
					this.ExtensionOffset_p = offset;
				}
				return(this.ExtensionOffset_p);
			}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		private int ExtensionLength
		{
			// These are the bytes between the last hit and the servent ID; zero means there is no
			// trailer.
			get {return(this.ServentIdOffset - this.ExtensionOffset);}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		private int ServentIdOffset
		{
			// The servent ID occupies the final 16 bytes, so its position follows from the buffer
			// length alone.
			get {return(this.bRaw.Length - 16 /* ServentID */);}
		}

		/// <summary>
		/// summary comment
		/// </summary>
		public byte[] ServentId
        {
			get
			{
				// Returns a copy, so changing the returned array does not alter the payload; use
				// the setter to write.
				byte[] baReturn = new byte[16];
				Array.Copy(this.bRaw, this.ServentIdOffset, baReturn, 0, 16);
				return(baReturn);
			}
			// Copies the given bytes over the last 16 bytes; it expects a 16-byte array, since a
			// longer one makes CopyTo throw.
			set {value.CopyTo(this.bRaw, this.ServentIdOffset);}
		}
        /// <summary>
        /// BufferOffset for Servent ID.
        /// </summary>
        public BufferOffset ServentIdBO
        {
            get { return new BufferOffset(this.bRaw, this.ServentIdOffset, 16); }
        }

		/// <summary>
		/// summary comment
		/// </summary>
		public QHDTrailer Trailer
		{
			get
			{
				QHDTrailer qhd = null;
				// A missing trailer and one that fails Validate both yield null, so callers only
				// need a null check. A new QHDTrailer is parsed on every read.
				if (this.ExtensionLength > 0)
				{
					qhd = new QHDTrailer(this.bRaw, this.ExtensionOffset, this.ExtensionLength);
					if (!qhd.Validate())
						qhd = null;
				}
				return(qhd);
			}
		}

		/// <summary>
		/// summary comment
		/// </summary>
		/// <returns>summary comment</returns>
		public Result[] GetHits()
		{
			// Parses once and caches the result; the array reflects bRaw as it was at the first
			// call.
			if (null == this.Hits_p)
			{
				int offset = (int)Offsets.ResultSet;
				// l is the count claimed by byte 0, which received data may overstate.
				int i, l = this.NumberOfHits;
				// Hits must end before the servent ID; the 8 bytes checked are a Result's fixed
				// FileIndex and FileSize fields.
				int limit = this.ServentIdOffset;
				Result[] hitsArray = new Result[l];
				for(i=0; i<l && offset + 8 <= limit; i++)
				{
					Result hit = new Result(this, this.bRaw, offset);
					// A hit whose null-terminated fields run past the ID area stops parsing, and
					// it and every later hit are dropped.
					if (offset + hit.Length > limit)
						break;
					// Index is the hit's position in this payload, which Extensions2 matches
					// against the index attribute of trailer XML.
					hit.Index = i;
					hitsArray[i] = hit;
					offset += hit.Length;
				}
				// Example: a count of 5 with only 3 complete hits yields a 3-element array, so
				// callers should use the returned Length rather than NumberOfHits.
				if (i < l)
				{
					Result[] hitsParsed = new Result[i];
					Array.Copy(hitsArray, hitsParsed, i);
					hitsArray = hitsParsed;
				}
				this.Hits_p = hitsArray;
			}
			return(this.Hits_p);
		}

		/// <summary>
		/// summary comment
		/// </summary>
		public int NumberOfKBytes
		{
			get
			{
				Result[] hits = this.GetHits();
				// Adds FileSize over the parsed hits in a long, then divides by 1000: 1500 and
				// 2600 bytes give 4100 / 1000 = 4, because the integer division truncates.
				long l = 0;
				foreach(Result hit in hits)
				{
					l += hit.FileSize;
				}
				return((int)(l / 1000));
			}
		}

		/// <summary>
		/// summary comment
		/// </summary>
		public byte NumberOfHits
		{
			get {return(this.bRaw[(int)Offsets.NumberOfHits]);}
			set {this.bRaw[(int)Offsets.NumberOfHits] = value;}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		public int Speed
		{
			// The field is stored scaled by 8 and divided on read, so writing 100 stores 800, and
			// a raw 805 reads back as 100.
			get {return(Raw.ReadInt32FromBuf(this.bRaw, (int)Offsets.Speed) / 8);}
			set {Raw.WriteInt32ToBuf(this.bRaw, (int)Offsets.Speed, value * 8);}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		internal long AddrRaw
		{
			// The setter keeps the low 32 bits; the getter reads them as unsigned, so the long
			// handed to IPAddress is never negative.
			set { Raw.WriteInt32ToBuf(this.bRaw, (int)Offsets.Addr, (int)value);}
			get {return((uint)Raw.ReadInt32FromBuf(this.bRaw, (int)Offsets.Addr));}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		public IPAddress Addr
		{
			set
			{
				// IPAddress.Address only exists for IPv4 addresses, which matches the 4-byte
				// field.
				int ip = (int)value.Address;
				this.AddrRaw = ip;
			}
			// A new IPAddress is built on each read from the same integer form the setter wrote,
			// so the pair round-trips.
			get {return(new IPAddress(this.AddrRaw));}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		public ushort Port
		{
			get {return(Raw.ReadUInt16FromBuf(this.bRaw, (int)Offsets.Port));}
			set {Raw.WriteUInt16ToBuf(this.bRaw, (int)Offsets.Port, value);}
		}
		public IPEndPoint ep
        {
			get {return(new IPEndPoint(this.Addr, this.Port));}
		}

		/// <summary>
		/// summary comment
		/// </summary>
		/// <returns>summary comment</returns>
		public override DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return(DescriptorHeader.PayloadDescriptor.QueryHit);
		}

		/// <summary>
		/// summary comment
		/// </summary>
		public class Result
		{
			/// <summary>
			/// summary comment
			/// </summary>
			public enum CompareMode : int
			{
			/// <summary>
			/// summary comment
			/// </summary>
				Hash = 0,
			/// <summary>
			/// summary comment
			/// </summary>
				HashEqualsOld = 1,
			};
			/// <summary>
			/// summary comment
			/// </summary>
			public static CompareMode compareMode = CompareMode.Hash;

			/// <summary>
			/// This is either the parent payload's buffer, shared with the QueryHit, or an array
			/// owned by this result; baseOffset says where the entry starts in it.
			/// </summary>
			private byte[] bRaw;
			private int baseOffset;
			/// <summary>
			/// Stays -1 until GetHits assigns the position; results built from items keep -1.
			/// </summary>
			public int Index = -1;
			
			/// <summary>
			/// The caches below are filled on first read; only FileNameLower_p is ever reset, and
			/// that happens in the FileName setter.
			/// </summary>
			protected int FileNameFieldLength_p = -1;
			protected int FileNameLength_p = -1;
			protected ICollection Extensions_p = null;
			private ICollection Extensions2_p = null;
			/// <summary>
			/// A separate flag is needed because a null URN_p is a valid cached answer meaning no
			/// URN.
			/// </summary>
			private bool URN_check = false;
			private ExtensionDataURN URN_p = null;
			/// <summary>
			/// summary comment
			/// </summary>
			protected readonly QueryHit qh;
			/// <summary>
			/// summary comment
			/// </summary>
			protected enum Offsets : int
			{
				/// <summary>
				/// Entry layout: a four-byte file index, a four-byte size, then the name, a null,
				/// optional extension bytes and a closing null.
				/// </summary>
				FileIndex	= 0,
				FileSize	= 4,
				FileName	= 8,
			};
			private string FileNameLower_p = null;

			/// <summary>
			/// Hashing on size alone agrees with Equals, which never reports equal for different
			/// sizes.
			/// </summary>
			public override int GetHashCode()
			{
				return(this.FileSize);
			}
			public override bool Equals(object o)
			{
				if (this == o)
					return(true);
				if (o == null || (!(o is Result)))
					return(false);
				Result result2 = (Result)o;
				// Equality is by size, URN and lowercase name, as decided by the static overload
				// under the global compareMode.
				return(Equals(compareMode, this.FileNameLower, this.FileSize, this.URN, result2.FileNameLower, result2.FileSize, result2.URN));
			}
			/// <summary>
			/// summary comment
			/// </summary>
			/// <param name="NameLower1"></param>
			/// <param name="Size1"></param>
			/// <param name="urn1"></param>
			/// <param name="NameLower2"></param>
			/// <param name="Size2"></param>
			/// <param name="urn2"></param>
			/// <returns></returns>
			public static bool Equals(CompareMode cm, string NameLower1, long Size1, ExtensionDataURN urn1, string NameLower2, long Size2, ExtensionDataURN urn2)
			{
				// Different sizes never match. Two URNs decide alone. A URN on only one side fails
				// under Hash but falls through to the name check under HashEqualsOld. With no
				// URNs, lowercase names are compared. Same size, one URN and the same name give
				// false under Hash and true under HashEqualsOld.
				if (Size1 != Size2)
					return(false);
				if (urn1 != null || urn2 != null)
				{
					if (urn1 != null && urn2 != null)
						return(urn1.Equals(urn2));
					else if (CompareMode.Hash == cm)
						return(false);
				}
				return(NameLower1 == NameLower2);
			}

			/// <summary>
			/// summary comment
			/// </summary>
			/// <param name="qh"></param>
			/// <param name="item"></param>
			/// <param name="urnFilter"></param>
			internal Result(QueryHit qh, IItem item, ExtensionDataURN urnFilter)
			{
				this.qh = qh;
				IList urnList = item.URNs;
				byte[] bFileName = Encoding.ASCII.GetBytes(item.Name);
				// Size before extensions is 8 fixed bytes, the ASCII name and two terminators; a
				// 5-byte name gives 15.
				int length = (int)QueryHit.Result.Offsets.FileName + bFileName.Length + 2 /* Null; Null */;
				BufferOffset boExtensions = Stuff.Ks.bufferOffsetEmpty;
				// URN extensions are written only when the item has URNs and a filter exists. Each
				// URN the filter accepts is encoded as legacy, GGEP or both, depending on the
				// global QueryHit.mode.
				if (urnList != null && urnList.Count > 0 && urnFilter != null)
				{
					ArrayList extensions = new ArrayList(urnList.Count);
					foreach (object oTemp in urnList)
					{
						if (urnFilter.IsMatch(oTemp.ToString()))
						{
							switch (QueryHit.mode)
							{
								case HUGEMode.Legacy:
									extensions.Add(ExtensionLegacy.Create(oTemp.ToString(), ExtensionID.Vs.Bitzi.URN, "QHFile"));
									break;
								case HUGEMode.GGEPAndLegacy:
									extensions.Add(ExtensionLegacy.Create(oTemp.ToString(), ExtensionID.Vs.Bitzi.URN, "QHFile"));
									extensions.Add(ExtensionGGEP.Create(oTemp.ToString(), ExtensionID.Vs.Bitzi.URN, "QHFile"));
									break;
								case HUGEMode.GGEP:
									extensions.Add(ExtensionGGEP.Create(oTemp.ToString(), ExtensionID.Vs.Bitzi.URN, "QHFile"));
									break;
							}
						}
					}
					// The extensions are serialized in one pass, so their total size is known
					// before the array is allocated.
					boExtensions = ExtensionBase.WriteMany(extensions, "QHFile");
				}

				// A new array starts zero-filled, which supplies both terminators, since the
				// setters below never write them.
				this.bRaw = new byte[length + boExtensions.size];
				this.baseOffset = 0;

				// FileSize is an int field, so the item's long length is cast down to 32 bits.
				this.FileIndex = item.FileIndex;
				this.FileSize = (int)item.Length;
				this.FileName = item.Name;
				// Extensions start after the name and its null; the last byte stays zero as the
				// closing terminator.
				boExtensions.CopyTo(this.bRaw, (int)Offsets.FileName + 1 + bFileName.Length); /* skip terminator byte on file name */
			}
			/// <summary>
			/// summary comment
			/// </summary>
			/// <param name="qh"></param>
			/// <param name="bRaw"></param>
			/// <param name="baseOffset"></param>
			public Result(QueryHit qh, byte[] bRaw, int baseOffset)
			{
				// Views an entry inside another buffer without copying; its lengths are found by
				// scanning for nulls on first read.
				this.qh = qh;
				this.bRaw = bRaw;
				this.baseOffset = baseOffset;
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public ArrayList HashList
			{
				get { return(Stuff.Ks.alEmpty); }
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public string KeywordsString
			{
				get
				{
					// Joins the file name and any text extension data with spaces; a name with one
					// text extension gives "name text".
					string sRet = this.FileName;
					foreach (IExtension ext in this.Extensions)
					{
						if (ext.DataIsText)
						{
							sRet += " " + ext.DataAsString(null);
						}
					}
					return (sRet);
				}
			}
			/// <summary>
			/// summary comment
			/// </summary>
			/// <param name="bDest"></param>
			/// <param name="offset"></param>
			public void CopyTo(byte[] bDest, int offset)
			{
				// Copies exactly Length bytes, both terminators included, so hits can be packed
				// back to back.
				Array.Copy(this.bRaw, this.baseOffset, bDest, offset, this.Length);
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public int FileIndex
			{
				get { return(Raw.ReadInt32FromBuf(this.bRaw, this.baseOffset + (int)Offsets.FileIndex)); }
				set { Raw.WriteInt32ToBuf(this.bRaw, this.baseOffset + (int)Offsets.FileIndex, value); }
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public int FileSize
			{
				get { return(Raw.ReadInt32FromBuf(this.bRaw, this.baseOffset + (int)Offsets.FileSize)); }
				set { Raw.WriteInt32ToBuf(this.bRaw, this.baseOffset + (int)Offsets.FileSize, value); }
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public int Length
			{
				// The total entry size is the 8 fixed bytes plus the name-and-extensions field.
				get {return(this.FileNameFieldLength + 8);}
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public int FileNameFieldLength
			{
				get
				{
					if (-1 == this.FileNameFieldLength_p)
					{
						int i;
						int nulls = 0;
						// Counts from the start of the name through the second zero byte,
						// inclusive. The bytes a, b, 0, x, y, z, 0 give 7, so Length is 15.
						int start = this.baseOffset + 8;
						int buflen = this.bRaw.Length;
						for(i=start; i<buflen; i++)
						{
							byte val = this.bRaw[i];
							if ((byte)0 == val)
							{
								if (2 == ++nulls)
									break;
							}
						}
						// If fewer than two zeros are found, the count runs to the end of bRaw,
						// which GetHits then rejects as past its limit.
						i = Math.Max(0, i - start + 1);
						this.FileNameFieldLength_p = i;
					}
					return(this.FileNameFieldLength_p);
				}
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public int FileNameLength
			{
				get
				{
					if (-1 == this.FileNameLength_p)
					{
						int i;
						int start = this.baseOffset + 8;
						int buflen = this.bRaw.Length;
						// Counts bytes up to, but not including, the first zero; a, b, 0 gives 2.
						for(i=start; i<buflen; i++)
						{
							byte val = this.bRaw[i];
							if ((byte)0 == val)
							{
								break;
							}
						}
						i = Math.Max(0, i - start);
						this.FileNameLength_p = i;
					}
					return(this.FileNameLength_p);
				}
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public ICollection Extensions
			{
				get
				{
					if (null == this.Extensions_p)
					{
						BufferOffset bo = new BufferOffset(this.bRaw);
						// Skips the fixed fields, the name and its terminator to reach the
						// extension bytes.
						bo.Advance(this.baseOffset + 8 + this.FileNameLength + 1);
						int iNull = bo.IndexOf((object)(byte)0);
						// Cuts the window at the next zero byte, the closing terminator, so the
						// trailer or following hits are not parsed as extensions.
						if (iNull > -1)
							bo.size = Math.Min(bo.size, iNull);
						this.Extensions_p = ExtensionBase.LoadMany(bo, "QHFile");
					}
					return(this.Extensions_p);
				}
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public ICollection Extensions2
			{
				get
				{
					if (null == this.Extensions2_p)
					{
						// ret collects metadata derived from the trailer and extensions; it is
						// null when nothing was found, and that selects the plain Extensions
						// below.
						ArrayList ret = null;
						QHDTrailer qhd = this.qh.Trailer;
						if (qhd != null)
						{
							// A meta-response block in the trailer holds items keyed by file
							// index. Each string item becomes an XML metadata extension, and a
							// failure to build one skips only that item.
							ExtensionDataMetaResponse mr = (ExtensionDataMetaResponse)ExtensionBase.FindData(qhd.Extensions, ExtensionID.Vs.Swapper.MetaResponse);
							if (mr != null)
							{
								foreach(ExtensionDataMetaResponse.Item mri in mr.GetItems(this.FileIndex))
								{
									if (mri.data != null && (mri.data is string))
									{
										try
										{
											ExtensionGGEP ext = (ExtensionGGEP)ExtensionGGEP.Create(new ExtensionDataXmlMetaData((string)mri.data), "QHFile");
											ext.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
											Stuff.ArrayListAdd(ref ret, ext);
										}
										catch (Exception)
										{
										}
									}
								}
							}
							// Trailer XML in the audio schema lists one child per hit, matched by
							// its index attribute against this result's position from GetHits. A
							// matching child yields a Music and an Audio metadata extension.
							foreach(System.Xml.XmlDocument xmld in qhd.XMLDocuments)
							{
								try
								{
									XmlNode xn = xmld.DocumentElement;
									if (xn.Name == "audios" && xn.NamespaceURI == "http://www.limewire.com/schemas/audio.xsd")
									{
										foreach(XmlNode xnTemp in xn.ChildNodes)
										{
											XmlAttribute xa = xnTemp.Attributes["index"];
											if (xa != null && xa.Value == this.Index.ToString())
											{
												XmlTextWriter xtw = Stuff.XmlTWCreate();
												string source;
												ExtensionGGEP ext;
												xtw.WriteStartElement("Music");
												Transfer(xnTemp, "title",  xtw, null);
												Transfer(xnTemp, "artist", xtw, "Artist");
												Transfer(xnTemp, "album",  xtw, "Album_Title");
												Transfer(xnTemp, "genre",  xtw, "Genre");
												Transfer(xnTemp, "year",   xtw, "Year");
												Transfer(xnTemp, "track",  xtw, "Track_Number");
												xtw.WriteEndElement();
												source = Stuff.XmlTWClose(ref xtw);
												ext = (ExtensionGGEP)ExtensionGGEP.Create(new ExtensionDataXmlMetaData(source), "QHFile");
												ext.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
												Stuff.ArrayListAdd(ref ret, ext);

												xtw = Stuff.XmlTWCreate();
												xtw.WriteStartElement("Audio");
												XmlAttribute xaBitRate = xnTemp.Attributes["bitrate"];
												if (xaBitRate != null)
													xtw.WriteAttributeString("Bit_Rate", (1024 * Convert.ToInt32(xaBitRate.Value)).ToString());
												Transfer(xnTemp, "seconds", xtw, "Duration");
												xtw.WriteEndElement();
												source = Stuff.XmlTWClose(ref xtw);
												ext = (ExtensionGGEP)ExtensionGGEP.Create(new ExtensionDataXmlMetaData(source), "QHFile");
												ext.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
												Stuff.ArrayListAdd(ref ret, ext);
											}
										}
									}
								}
								catch (Exception e)
								{
									DebugMessages.WriteException(e);
								}
							}
						}
						{
							// A bitrate extension on the hit itself also yields an Audio element,
							// built from its Bps and Seconds.
							ExtensionDataBitrate edb = (ExtensionDataBitrate)ExtensionBase.FindData(this.Extensions, ExtensionID.Vs.Gnotella.Bitrate);
							if (edb != null)
							{
								XmlTextWriter xtw = Stuff.XmlTWCreate();
								string source;
								ExtensionGGEP ext;
								xtw.WriteStartElement("Audio");
								xtw.WriteAttributeString("Bit_Rate",  edb.Bps.ToString());
								xtw.WriteAttributeString("Duration",  edb.Seconds.ToString());
								xtw.WriteEndElement();
								source = Stuff.XmlTWClose(ref xtw);
								ext = (ExtensionGGEP)ExtensionGGEP.Create(new ExtensionDataXmlMetaData(source), "QHFile");
								ext.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
								Stuff.ArrayListAdd(ref ret, ext);
							}
						}
						{
							ExtensionDataMorpheusMetadata edmm = (ExtensionDataMorpheusMetadata)ExtensionBase.FindData(this.Extensions, ExtensionID.Vs.Morpheus.Metadata);
							// Extensions supplied by a Morpheus metadata block are added as they
							// are.
							if (edmm != null)
								Stuff.ArrayListAddRange(ref ret, edmm.OutputExtensions);
							// Derived entries come first, then the original extensions; the list
							// is cached for later reads.
							if (ret != null)
							{
								ret.AddRange(this.Extensions);
								this.Extensions2_p = ret;
							}
							else
							{
								this.Extensions2_p = this.Extensions;
							}
						}
					}
					return(this.Extensions2_p);
				}
			}
			/// <summary>
			/// Copies one attribute if present, renaming it to AttrOut, or keeping its name when
			/// AttrOut is null.
			/// </summary>
			private static void Transfer(XmlNode n, string AttrIn, XmlWriter w, string AttrOut)
			{
				XmlAttribute xa = n.Attributes[AttrIn];
				if (xa != null)
					w.WriteAttributeString(AttrOut == null ? AttrIn : AttrOut, xa.Value);
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public ExtensionDataURN URN
			{
				get
				{
					if (!this.URN_check)
					{
						// The flag set below records that the search ran, even when no URN
						// extension was found.
						IExtension ext = ExtensionBase.Find(this.Extensions, ExtensionID.Vs.Bitzi.URN);
						this.URN_p = ext == null ? null : (ExtensionDataURN)ext.ED;
						this.URN_check = true;
					}
					return (this.URN_p);
				}
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public string FileName
			{
				// Decodes FileNameLength bytes through the ASCII decoder that all results share on
				// QueryHit.
				get { return(Raw.Buf2String(this.bRaw, this.baseOffset + (int)Offsets.FileName, this.FileNameLength, QueryHit.d)); }
				set
				{
					// Clears the lowercase cache so FileNameLower reflects the new name. Only the
					// name bytes are written; the terminator is whatever the buffer already holds.
					this.FileNameLower_p = null;
					byte[] bFileName = Encoding.ASCII.GetBytes(value);
					bFileName.CopyTo(this.bRaw, this.baseOffset + (int)Offsets.FileName);
				}
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public string FileNameLower
			{
				get
				{
					if (this.FileNameLower_p == null)
					{
						// Computed once per name; Equals uses it on every comparison.
						this.FileNameLower_p = this.FileName.ToLower();
					}
					return(this.FileNameLower_p);
				}
			}
			/// <summary>
			/// summary comment
			/// </summary>
			/// <returns>summary comment</returns>
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("<Result");
				sb.AppendFormat(" Index=\"{0}\"", this.Index);
				sb.AppendFormat(" FileIndex=\"{0}\"", this.FileIndex);
				sb.AppendFormat(" FileSize=\"{0}\"", this.FileSize);
				// Names that Query.ScrewyName rejects are shown as a placeholder instead of their
				// bytes.
				sb.AppendFormat(" FileName=\"{0}\"", Query.ScrewyName(this.bRaw, this.baseOffset + (int)Offsets.FileName, this.FileNameLength) == true ? "[ScrewyName]" : this.FileName);
				// Uses Extensions2, so derived metadata appears in the dump; an empty list gives a
				// self-closing element.
				if (this.Extensions2.Count > 0)
				{
					sb.Append(">\n");
					sb.Append(Format.Indent(ExtensionBase.PrintMany(this.Extensions2)));
					sb.Append("\n</Result>");
				}
				else
				{
					sb.Append("/>");
				}
				return(sb.ToString());
			}
		}
	}
}
