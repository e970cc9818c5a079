/*
 * Holds an extension's identity: a readable name, the raw ID bytes that appear in extension
 * headers, and option flags. The nested Vs classes provide static, predefined IDs grouped by
 * vendor, built from short ID strings. IDs parsed from the network are built from their raw bytes
 * instead. Equality and hashing depend only on those bytes, so a parsed ID can be matched against
 * a predefined one.
 */
using System;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	/// <summary>Extension ID</summary>
	public class ExtensionID
	{
		public class Vs
		{
			public static readonly ExtensionID Unknown = new ExtensionID("Unknown", "?");
			public static readonly ExtensionID LegacyUnknown = new ExtensionID("LUnknown", "?");
			public class Limewire
			{
				public static readonly ExtensionID MetaSearch = new ExtensionID("MetaSearch", "M");
				public static readonly ExtensionID MetaSearchResult = new ExtensionID("MetaSearchResult", "m");
				public static readonly ExtensionID BrowseHost = new ExtensionID("BrowseHost", "BH");
				public static readonly ExtensionID Guess = new ExtensionID("GUESS", "GUE");
				public static readonly ExtensionID UP = new ExtensionID("Ultrapeer", "UP");
				public static readonly ExtensionID Mcast = new ExtensionID("Multicast", "MCAST");
			}
			public class Bitzi
			{
				public static readonly ExtensionID URN = new ExtensionID("URN", "H");
			}
			public class Gnotella
			{
				public static readonly ExtensionID Bitrate = new ExtensionID("Bitrate", "b");
			}
			public class Morpheus
			{
				public static readonly ExtensionID Metadata = new ExtensionID("Metadata", "md");
			}
			public class Swapper
			{
				public static readonly ExtensionID ServentInfo = new ExtensionID("Servent Info", "SWAP.s");
				/// <summary>
				/// Of the predefined IDs, only this one carries the FileSystemIItemFilter flag; the
				/// rest pass through the two-string constructor with no flags.
				/// </summary>
				public static readonly ExtensionID QueryStuff =
					new ExtensionID("Query Stuff", "SWAP.q", ExtensionID.Flags.FileSystemIItemFilter);
				public static readonly ExtensionID XmlQuery = new ExtensionID("XmlQuery", "SWAP.X");
				public static readonly ExtensionID MetaRequest = new ExtensionID("MetaRequest", "SWAP.M");
				public static readonly ExtensionID MetaResponse = new ExtensionID("MetaResponse", "SWAP.m");
				public static readonly ExtensionID AltQueryHitRequest = new ExtensionID("AltQueryHitRequest", "SWAP.AQ");
				public static readonly ExtensionID AltQueryHitResponse = new ExtensionID("AltQueryHitResponse", "SWAP.aq");
				public static readonly ExtensionID VC = new ExtensionID("VendorCode", "VC");
			}
			public class Internal
			{
				public static readonly ExtensionID XmlMetaData = new ExtensionID("XmlMetaData", "INT.XmlMetaData");
			}
		}

		[Flags]
		public enum Flags : int
		{
			FileSystemIItemFilter = 0x01,
		}

		public string HumanName;
		public byte[] ID;
		public ExtensionID.Flags flags;

		/// <summary>
		/// Passes zero flags; the ID string is turned into the stored byte array by Raw.String2Buf.
		/// </summary>
		protected ExtensionID(string HumanName, string ID) : this(HumanName, ID, 0){}
		public ExtensionID(string HumanName, string ID, ExtensionID.Flags flags)
		{
			this.flags = flags;
			this.HumanName = HumanName;
			this.ID = Raw.String2Buf(ID);
		}

		/// <summary>
		/// Used for IDs read as raw bytes: HumanName is derived from those bytes, and flags keep
		/// the default of zero.
		/// </summary>
		public ExtensionID(byte[] ID)
		{
			this.HumanName = Raw.Buf2ASCIIString(ID, false);
			this.ID = ID;
		}

		/// <summary>
		/// Requires exactly ExtensionID, not a subclass, and equal hash codes of the ID bytes;
		/// HumanName and flags are ignored, so a parsed ID equals a predefined one with the same
		/// bytes.
		/// </summary>
		public override bool Equals(object other){ return other != null && (other.GetType() == typeof(ExtensionID)) && GetHashCode() == other.GetHashCode(); }
		public override int GetHashCode() { return HashCodes.GetHashCode(ID, true); }
		public override string ToString() { return HumanName; }

	}
}
