using System;
using System.Text.RegularExpressions;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	/// <summary>This is a full extension that contains legacy type data.
	/// It will attempt to guess the type or will be marked as legacy unknown.</summary>
	public class ExtensionLegacy:ExtensionBase
	{
		/// <summary>Returns the Extension data.</summary>
		override public BufferOffset DataAsByte()
		{ return boData; }

		/// <summary>Legacy extensions have no header.</summary>
		override public BufferOffset Header()
		{ return Stuff.Ks.bufferOffsetEmpty; }

		/// <summary>Raw data</summary>
		protected BufferOffset boData = null;

		/// <summary>Extension ID</summary>
		protected ExtensionID ID_p = ExtensionID.Vs.Unknown;

		/// <summary>Creates an instance of ExtensionLegacy.</summary>
		public ExtensionLegacy()
		{}

		/// <summary>The total length of this extension.</summary>
		override public int TotalLength{ get{ return boData.size; } }

		/// <summary>Writes extension representation into buf.</summary>
		override public int Write(byte[] buf, int offset)
		{
			// Legacy extensions are written as raw bytes with no header or separator.
			boData.CopyTo(buf, offset);
			return TotalLength;
		}

		/// <summary>ExtensionID to optimize memory.</summary>
		override public ExtensionID ID{ get{ return ID_p; } }

		/// <summary>Low percentage, pattern based data determination.</summary>
		public ExtensionID TasteID(string location)
		{
			ExtensionID id = ExtensionID.Vs.LegacyUnknown;
			// The first rule that matches wins; an unknown location gives LegacyUnknown.
			string s = DataAsString(null);
			switch(location){
				case "QHFile":
					if (s.StartsWith("urn:"))
						id = ExtensionID.Vs.Bitzi.URN;
					else if (rBitrate.IsMatch(s))
						id = ExtensionID.Vs.Gnotella.Bitrate;
					else if (s.StartsWith(@"s:xml:"))
						id = ExtensionID.Vs.Morpheus.Metadata;
					break;
				case "QHDPrivate":
					// QHDPrivate data is only tested for an embedded XML declaration.
					if (s.IndexOf("<?xml") > -1)
						id = ExtensionID.Vs.Limewire.MetaSearchResult;
					break;
				case "Query":
					if (s.StartsWith("urn:"))
						id = ExtensionID.Vs.Bitzi.URN;
					else if (s.IndexOf("<?xml") > -1)
						id = ExtensionID.Vs.Limewire.MetaSearch;
					break;
			}
			return id;
		}

		/// <summary>Creates an instance of ExtensionLegacy.</summary>
		public static IExtension Load(BufferOffset bo, string location)
		{
			ExtensionLegacy e = new ExtensionLegacy();
			e.boData = new BufferOffset(bo);
			// The data ends at the first 0x1C separator, or failing that the first zero byte, or
			// else the end of the buffer.
			int index = e.boData.IndexOf(Vs.GEMFieldDelim);
			if (-1 == index)
				index = e.boData.IndexOf((byte)0);
			if (-1 == index)
				index = e.boData.size;
			// The result is capped at the buffer size so the view never grows.
			index = Math.Min(index, (int)e.boData.size);
			e.boData.size = index;

			// The type is guessed only after trimming, so a later extension's bytes do not affect
			// it.
			e.ID_p = e.TasteID(location);
			return e;
		}

		/// <summary>Creates an instance of ExtensionLegacy.</summary>
		public static IExtension Create(ExtensionDataBase ed)
		{ return Create(ed.GetRawData(), ed.ID_get(), null); }

		/// <summary>Creates an instance of ExtensionLegacy.</summary>
		public static IExtension Create(string s, ExtensionID ID, string location)
		{ return Create(new BufferOffset(Raw.String2Buf(s)), ID, location); }

		/// <summary>Creates an instance of ExtensionLegacy.</summary>
		public static IExtension Create(BufferOffset bo, ExtensionID ID, string location)
		{
			ExtensionLegacy e = new ExtensionLegacy();
			e.boData = new BufferOffset(bo);
			e.ID_p = ID;
			return e;
		}

		/// <summary>True if looks like a bit rate</summary>
		protected static Regex rBitrate = new Regex("(khz)|(kbps)", RegexOptions.IgnoreCase|RegexOptions.Compiled);

		/// <summary>Pretty obvious.</summary>
		public override bool Validate()
		{
			// Legacy data is always accepted, since it carries no structure to check.
			return true;
		}
	}
}
