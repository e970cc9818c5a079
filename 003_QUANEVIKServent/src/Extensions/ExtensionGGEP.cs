using System;
using System.Text;
using System.Collections;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	/// <summary>An extension holder that supports encoding between control character ranges\
	/// and optional compression of data.</summary>
	/// <remarks> Specification http://rfc-gnutella.sourceforge.net/developer/testing/old/GGEP.html.
	/// As of v0.5 of the spec the use of GGEP in a URNQuery and a QueryRequest are decprecated.
	/// I only created 5 bytes of overhead for the header, excess IDLenth is thrown away PERIOD.</remarks>
	public class ExtensionGGEP : ExtensionBase
	{
		public class Vs
		{
			public const string Version = "0.5";
			/// <summary>
			/// This must be the first byte of a block; Taste and WriteMany depend on it.
			/// </summary>
			public const byte MagicDefault = 0xC3;
			public const byte MinExtensionHeaderAndDataSize = 2;
			/// <summary>
			/// One flags byte plus room for the encoded data length; the ID bytes are added on top
			/// of this.
			/// </summary>
			public const byte MaxHeaderLenNoID = 5;
			/// <summary>
			/// Decompression is capped at this many bytes, so larger inflated data does not come
			/// back whole.
			/// </summary>
			public const int UncompressedMaxLen = 65536;
			public static bool On = true;
		}

		public enum Encoding
		{
			None,
			COBS
		}

		public enum Compression
		{
			None,
			Deflate
		}

		[Flags]
		public enum Flags:byte
		{
			LastExtension = 0x80,
			Encoding = 0x40,
			Compression = 0x20,
			ReservedMask = 0x10,
			IDLenMask = 0x0f,
		}

		/// <summary>Offsets of the header fields.</summary>
		protected enum Offsets
		{
			Flags = 0,
			ID = 1,
		}

		/// <summary>Extension header buffer.</summary>
		protected BufferOffset boHeader_p;

		/// <summary>Extension header buffer.</summary>
		protected BufferOffset boHeader
		{
			get{ return boHeader_p; }
			set{ boHeader_p = value; }
		}

		/// <summary>Extension data buffer.</summary>
		private BufferOffset boRawData_p;

		/// <summary>Extension data buffer.</summary>
		protected BufferOffset boRawData
		{
			get{ return boRawData_p; }
			// Setting the data also rewrites the length field in the header, so the header buffer
			// must already hold the ID.
			set{ boRawData_p = value; LengthData = (ushort)boRawData_p.size; }
		}

		/// <summary>ID encoded data with optional Compression and Encoding applied.</summary>
		internal ExtensionID ID_p = null;

		/// <summary>Returns true if first byte is the expected magic flag.</summary>
		public static bool Taste(BufferOffset bo)
		{
			return (byte)Vs.MagicDefault == bo.GetByte(0);
		}

		/// <summary>Returns the Encoding type.</summary>
		public Encoding encoding
		{
			get
			{
				// These properties all read and write the flags byte in the header buffer, so a
				// header must be attached first.
				if (((byte)Flags.Encoding) != ((byte)flags & (byte)Flags.Encoding))
					return Encoding.None;
				return Encoding.COBS;
			}
			set
			{
				if (value == Encoding.COBS)
					flags |= Flags.Encoding;
				else
					flags &= ~Flags.Encoding;
			}
		}

		/// <summary>Returns the Compression type.</summary>
		public Compression compression
		{
			get
			{
				if (((byte)Flags.Compression) != ((byte)flags & (byte)Flags.Compression))
					return Compression.None;
				return Compression.Deflate;
			}
			set
			{
				if (value == Compression.Deflate)
					flags |= Flags.Compression;
				else
					flags &= ~Flags.Compression;
			}
		}

		/// <summary>True if the LastExtension flags is set in Flags field.
		/// Note this flags is not stored and transparently managed.</summary>
		public bool LastExtension
		{
			get
			{
				return ((byte)Flags.LastExtension == ((byte)flags & (byte)Flags.LastExtension));
			}
			set
			{
				if (value)
					flags |= Flags.LastExtension;
				else
					flags &= ~Flags.LastExtension;
			}
		}

		/// <summary>--Note throws away excess ID Length-- pure data length.</summary>
		public ushort ExtensionIDLength
		{
			get
			{
				// Only the low four bits hold the ID length, so IDs longer than 15 bytes cannot be
				// represented.
				return (ushort)(((byte)flags ) & (byte)Flags.IDLenMask);
			}
			set
			{
				// The value is not masked, so a length above 15 spills into the reserved and
				// option bits.
				flags = (Flags)((((byte)flags ) & ~((byte)Flags.IDLenMask)) | (byte)value);
			}
		}

		/// <summary>The header Flags field.</summary>
		public Flags flags
		{
			get
			{
				return (Flags)boHeader.GetByte((int)Offsets.Flags);
			}
			set
			{
				boHeader.SetByte((int)Offsets.Flags, (byte)value);
			}
		}

		/// <summary>ExtensionID to optimize memory.</summary>
		public override ExtensionID ID
		{
			get
			{
				// The ID is built lazily from the header; Load then swaps it for the known ID from
				// the map.
				if (ID_p == null)
					ID_p = new ExtensionID(boHeader.GetBytes((int)Offsets.ID, (int)ExtensionIDLength));
				return ID_p;
			}
		}

		/// <summary>Internal members use this to set the ID.</summary>
		public void ExtensionID_set(ExtensionID val)
		{
			ExtensionIDLength = (ushort)val.ID.Length;
			val.ID.CopyTo(boHeader.buffer, boHeader.offset + (int)Offsets.ID);
		}

		///<summary>Read only</summary>
		public int OffsetDataLength
		{
			get
			{
				// This counts the ID bytes actually held, not the length field, so the two can
				// differ.
				return (int)ID.ID.Length +(int)Offsets.ID;
			}
		}

		/// <summary>Returns the header size. Note throws away excess ID Length</summary>
		public ushort HeaderSize
		{
			get
			{
				UInt16 len = 0;
				// The length field has a variable size; the out value is the number of bytes it
				// takes up.
				GGEPMungedLength.Read(boHeader.buffer, boHeader.offset + OffsetDataLength, out len);
				// For example, a two-byte ID with a one-byte length field gives a header of 1+2+1
				// = 4.
				return (ushort)(len + OffsetDataLength);
			}
		}

		/// <summary>Returns the data length.</summary>
		public UInt32 LengthData
		{
			get
			{
				UInt16 len = 0;
				return GGEPMungedLength.Read(boHeader.buffer, boHeader.offset + OffsetDataLength, out len);
			}
			set
			{
				GGEPMungedLength.Write(boHeader.buffer, boHeader.offset + OffsetDataLength, value);
			}
		}

		///<summary>Self explanatory.</summary>
		override public string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<ExtensionGGEP");
			sb.AppendFormat(" ID=\"{0}\"", ID);
			BufferOffset bo = Header();
			sb.AppendFormat(" Header=\"{0}\"", Raw.Buf2ASCIIString(bo.buffer, bo.offset, bo.size, false, false));
			sb.AppendFormat(" Encoding=\"{0}\"", encoding);
			sb.AppendFormat(" Compression=\"{0}\"", compression);
			sb.AppendFormat(" LastExtension=\"{0}\"", LastExtension);
			sb.AppendFormat(" ExtensionIDLength=\"{0}\"", ExtensionIDLength);
			sb.AppendFormat(" LengthData=\"{0}\"", LengthData);
			sb.Append(">\n");
			sb.Append(Format.Indent(Format.InsertLineBreaks(DataAsHuman())));
			sb.Append("\n</ExtensionGGEP>");
			return sb.ToString();
		}

		/// <summary>The total length of this extension including the header and data.</summary>
		override public int TotalLength { get { return (int)HeaderSize + (int)boRawData.size; } }

		/// <summary>Writes extension representation into buf.</summary>
		override public int Write(byte[] buf, int offset)
		{
			// The header and the data are copied back to back; the caller must supply TotalLength
			// bytes.
			Array.Copy(boHeader.buffer, boHeader.offset, buf, offset, (int)HeaderSize);
			Array.Copy(boRawData.buffer, boRawData.offset, buf, offset + (int)HeaderSize, boRawData.size);
			return TotalLength;
		}

		/// <summary>Returns a buffer with raw data inside... Buffer is decoded and decompressed transparently.</summary>
		protected BufferOffset boData
		{
			get
			{
				// Decoding has to come before decompression, because boData_set compresses first
				// and encodes second.
				BufferOffset r = boRawData;
				switch(encoding)
				{
					case Encoding.COBS:
						r = COBS.Decode(r.buffer, r.offset, r.size);
						break;
				}
				switch(compression)
				{
					case Compression.Deflate:
						r = new BufferOffset(QUANEVIK.Servent.Compression.Deflate(r.buffer, r.offset, r.size, (long)Vs.UncompressedMaxLen));
						break;
				}
				return r;
			}
		}

		/// <summary>SetData replacement that supports optional compression and encoding.</summary>
		protected void boData_set(BufferOffset val, bool EncodeNul)
		{
			BufferOffset boTmp = val;
			// The option bits are cleared first so that a reused header does not keep stale flags.
			flags = (flags & ~(Flags.Encoding | Flags.Compression));
			// Payloads of 128 bytes or less are never compressed.
			if (boTmp.size > 128) //Don't mess with tinys...
			{
				BufferOffset boTmp2 = new BufferOffset(QUANEVIK.Servent.Compression.Compress(boTmp.buffer, boTmp.offset, boTmp.size));
				// For example, 1000 bytes is compressed only if the result is under 850 bytes.
				if (boTmp2.size < boTmp.size * 0.85) // 15 percent compression goal...
				{
					boTmp = boTmp2;
					compression = Compression.Deflate;
				}
			}

			// COBS is applied only when the caller asks for it and a zero byte is present, since a
			// raw zero cannot appear in that location.
			if (EncodeNul && -1 < boTmp.IndexOf((byte)0))
			{
				boTmp = COBS.Encode(boTmp.buffer, boTmp.offset, boTmp.size);
				encoding = Encoding.COBS;
			}

			// This must come last: the setter writes the final size into the header's length
			// field.
			boRawData = boTmp;
		}

		/// <summary>Returns the Extension data.</summary>
		override public BufferOffset DataAsByte()
		{ return boData; }

		/// <summary>Returns the Extension Header.</summary>
		override public BufferOffset Header()
		{ return boHeader; }

		/// <summary>Not visible to users... use Load or Create To get an instance...</summary>
		protected ExtensionGGEP() : base() { }

		/// <summary>Creates an instance of ExtensionGGEP.</summary>
		public static ExtensionGGEP Load(BufferOffset raw)
		{
			ExtensionGGEP e = null;
			e = new ExtensionGGEP();
			// The header view starts over the whole input and is trimmed once the header size is
			// known.
			e.boHeader = new BufferOffset(raw);
			// The flags byte and the ID bytes must be present before the length field is read.
			if (raw.size < (int)Offsets.ID || raw.size < (int)Offsets.ID + (int)e.ExtensionIDLength + 1)
				throw new ArgumentOutOfRangeException("raw");
			int headerSize = (int)e.HeaderSize;
			long dataLength = (long)e.LengthData;
			// Long arithmetic keeps header size plus data length from overflowing.
			if (headerSize > raw.size || (long)headerSize + dataLength > (long)raw.size)
				throw new ArgumentOutOfRangeException("raw");
			e.boHeader.size = headerSize;
			BufferOffset o = new BufferOffset(raw);
			o.Advance(headerSize);
			o.size = (int)dataLength;
			e.boRawData_p = o;
			e.ID_p = emap.KnownIDfromNetID(e.ID);
			return e;
		}

		/// <summary>Creates an instance of ExtensionGGEP'sbo.Advance(1)' and returns true if all were successfully parsed. bo.offset@MagicByte.</summary>
		public static bool LoadMany(BufferOffset bo, ArrayList a)
		{
			ExtensionGGEP e;
			// The caller's offset is moved past the magic byte and each extension, so on success
			// it ends just after the block.
			bo.Advance(1); //Move pass the magic default marker.
			do
			{
				try
				{
					e = Load(bo);
				}
				catch(Exception ex){ DebugMessages.WriteException(ex); return false; }
				if (e.Validate())
				{
					a.Add(e);
					bo.Advance((int)e.TotalLength);
				}
				else
					return false;
			}while(!e.LastExtension);
			return true;
		}

		/// <summary>Creates an instance of ExtensionGGEP from local data.</summary>
		public static IExtension Create(IExtensionData ed, string location)
		{ return Create(ed.GetRawData(), ed.ID_get(), location); }

		/// <summary>Creates an instance of ExtensionGGEP from local data.</summary>
		public static IExtension Create(string s, ExtensionID ID, string location)
		{ return Create(new BufferOffset(Raw.String2Buf(s)), ID, location); }

		/// <summary>Creates an instance of ExtensionGGEP from local data.</summary>
		public static IExtension Create(BufferOffset bo, ExtensionID ID, string location)
		{
			ExtensionGGEP e = null;
			try
			{
				e = new ExtensionGGEP();
				// The buffer is sized to the maximum header for this ID, and the unused tail is
				// simply never written.
				e.boHeader = new BufferOffset(new byte[Vs.MaxHeaderLenNoID + (uint)ID.ID.Length]); //Battery included...
				e.ExtensionID_set(ID);
				// A fresh view is taken so that the caller's BufferOffset is not replaced.
				bo = new BufferOffset(bo);//We are possibly going to change the data and we don't want to know...
				// Zero bytes are encoded only for the QHFile location.
				e.boData_set(bo, location == "QHFile");
			}
			catch(Exception ee){ DebugMessages.WriteException(ee); }
			return e;
		}
		/// <summary>Writes the GGEP extensions into buf and returns the number of bytes written.</summary>
		public static int WriteMany(byte[] buf, int offset, ICollection extensions, int nGGEP)
		{
			// The count starts at one, for the magic byte written before any extension.
			int tl = 1;
			buf[offset] = Vs.MagicDefault;
			foreach(IExtension e in extensions)
			{
				if (e is ExtensionGGEP) // some others require this...
				{
					ExtensionGGEP ee = (ExtensionGGEP)e;
					nGGEP -= 1;
					// The caller must pass the exact number of GGEP extensions, or no extension,
					// or the wrong one, gets the last flag.
					ee.LastExtension = 0 == nGGEP;
					tl += ee.Write(buf, offset + tl);
				}
			}
			return tl;
		}

		/// <summary>Pretty obvious.</summary>
		public override bool Validate()
		{
			bool r = true;
			try
			{
				// The reserved bit must be clear, and the header plus data must total at least two
				// bytes.
				if ((((byte)flags & (byte)Flags.ReservedMask) != 0) || TotalLength < Vs.MinExtensionHeaderAndDataSize)
					r = false;

				// The decode is done only to see whether it throws; the result is thrown away.
				BufferOffset b1 = boData; //Validate we can decode the rub data...
			}
			catch(Exception){ r = false; }
			return r;
		}
	}
}
