/*
 * Provides parsed payloads for text-based and binary extensions that ExtensionBase's map creates
 * by ID. ExtensionDataSelfParse derives raw bytes from Persist, so its subclasses only need to
 * render themselves as text. Bitrate parses a "kbps khz m:ss" string; Guess wraps one packed
 * version byte; BrowseHost and Mcast carry no data; MetaRequest is "key;schema,schema";
 * MetaResponse is a run of index, name and data strings, each followed by two zero bytes. The
 * Bitrate and Guess factories catch parse failures and return null.
 */
using System;
using System.Text;
using System.Collections;
using System.Xml;
using System.Text.RegularExpressions;

using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.TransferStuff;
using MetaDataStuff = QUANEVIK.Servent.MetaDataStuff;

namespace QUANEVIK.Servent.Extensions
{
	// Contain parsed extensions.
	// These are protocol-independent.
	public abstract class ExtensionDataSelfParse : ExtensionDataBase
	{
		public abstract string Persist();

		public ExtensionDataSelfParse(){}

		/* Used to debug stuff. */
		public override string ToString()
		{
			return Persist();
		}

		public override BufferOffset GetRawData()
		{
			// Builds a new buffer from Persist on every call.
			return new BufferOffset(Raw.String2Buf(Persist()));
		}
	}

	public class ExtensionDataBitrate : ExtensionDataSelfParse
	{
		public int Bps;
		public int Hz;
		public int Seconds;

		/// <summary>
		/// Captures kbps, khz, minutes and seconds, case-insensitively, as in "128 kbps 44 khz
		/// 3:05".
		/// </summary>
		protected static Regex rBitrate = new Regex(
			@"\s*(\d+)\s+kbps\S*\s+(\d+)\s+khz\s+(\d+):(\d+)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		public int Kbps
		{
			get
			{
				// Uses a factor of 1024, so Kbps 128 stores Bps 131072 and reads back as 128.
				return Bps/1024;
			}
			set
			{
				Bps = value*1024;
			}
		}

		public int Khz
		{
			get
			{
				return Hz/1024;
			}
			set
			{
				Hz = value*1024;
			}
		}

		public override ExtensionID ID_get()	{ return ExtensionID.Vs.Gnotella.Bitrate; }

		public static IExtensionData Create(string StupidlyFormattedString)
		{
			return Create(new BufferOffset(Raw.String2Buf(StupidlyFormattedString)));
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			ExtensionDataBitrate br = null;
			try
			{
				string strOrig = Raw.Buf2String(bo.buffer, bo.offset, bo.size, null);
				string []getMatch = Stuff.RegexMatches(strOrig, rBitrate, false);
				// For "128 kbps 44 khz 3:05" the four captures give Bps 131072, Hz 45056 and
				// Seconds 185.
				if (4 == getMatch.Length)
				{
					int bps = 1024*Convert.ToInt32(getMatch[0]);
					int hz = 1024*Convert.ToInt32(getMatch[1]);
					int seconds = 60*Convert.ToInt32(getMatch[2]) + Convert.ToInt32(getMatch[3]);
					br = new ExtensionDataBitrate(bps, hz, seconds);
				}
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
			return br;
		}
		
		public ExtensionDataBitrate(int Bps, int Hz, int Seconds)
		{
			this.Bps = Bps;
			this.Hz = Hz;
			this.Seconds = Seconds;
		}

		public override bool Validate()
		{
			// All three values must be positive.
			return Seconds > 0 && Hz > 0 && Bps > 0;
		}

		public override string Persist()
		{
			// Seconds are not zero-padded, so 185 persists as "3:5", which the regex reads back as
			// 3*60+5 = 185.
			return string.Format("{0} Kbps {1} Khz {2}:{3}",
				Kbps, Khz, Seconds/60, Seconds%60);
		}
	}

	public class ExtensionDataBrowseHost : ExtensionDataSelfParse
	{
		public class Vs
		{
			public const string MimeType = "application/x-gnutella-packets";
		}

		public override ExtensionID ID_get()	{ return ExtensionID.Vs.Limewire.BrowseHost; }

		public void Parse(BufferOffset bo)
		{
		}

		public ExtensionDataBrowseHost(){}

		public override BufferOffset GetRawData()
		{
			return Stuff.Ks.bufferOffsetEmpty;
		}

		public override string Persist()
		{
			return "";
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			ExtensionDataBrowseHost eh = new ExtensionDataBrowseHost();
			eh.Parse(bo);

			return eh;
		}
	}

	public class ExtensionDataGuess : ExtensionDataSelfParse
	{
		public class Vs
		{
			public const string Name = "X-Guess";
			public const string Version = "0.1";
			public static readonly float VersionNum = (float)Convert.ToDouble(Version, Stuff.cultureUS);
			public static readonly byte VersionPacked  = VersionWrite(VersionNum);
			public static bool On = false;
		}

		private readonly BufferOffset bo;

		public override ExtensionID ID_get()	{ return ExtensionID.Vs.Limewire.Guess; }

		/* 1 Byte version format is:
		 * 4 bits interpreted as number to the radix point
		 * 4 bits interpreted as 1 digit to the right of the radix point */
		public static float VersionRead(byte PackedVersion)
		{
			return (float)(Raw.GetHiSNibble(PackedVersion) + Raw.GetLoSNibble(PackedVersion)/10.0);
		}

		/// <summary>
		/// Splits the value into integer and tenths parts: 1.5 gives 1 and 5, which VersionRead
		/// turns back into 1 + 5/10.
		/// </summary>
		public static byte VersionWrite(float Version)
		{
			byte integral = (byte)Math.Floor(Version);
			byte fractional = (byte)Math.Floor(10 * (Version - integral));

			return VersionWrite(integral, fractional);
		}

		public static byte VersionWrite(byte Major, byte Minor)
		{
			// Each part must fit in 4 bits, so a version of 16.0 throws.
			if (Major > 15 || Minor > 15)
			{
				throw new Exception("Each of the Major and Minor parts of a version must be < 16");
			}
			return Raw.MakeByte(Major, Minor);
		}

		public static IExtensionData Create()
		{
			BufferOffset bo = new BufferOffset(new byte[] {Vs.VersionPacked});
			return Create(bo);
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			ExtensionDataGuess eh = null;
			try
			{
				eh = new ExtensionDataGuess(bo);
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
			return eh;
		}

		public float VersionNum
		{
			get
			{
				return ExtensionDataGuess.VersionRead(bo.GetByte(0));
			}
			set
			{
				bo.SetByte(0, ExtensionDataGuess.VersionWrite(value));
			}
		}

		public ExtensionDataGuess(BufferOffset bo)
		{
			// The payload must be exactly one byte; Create catches this exception and returns
			// null.
			if (1 != bo.size)
			{
				throw new Exception("ExtensionDataGuess BufferOffset MUST have length=1");
			}
			this.bo = bo;
		}

		public ExtensionDataGuess()
		{
			bo = new BufferOffset(new byte[] {Vs.VersionPacked});
		}

		public override BufferOffset GetRawData()
		{
			return bo;
		}

		public override bool Validate()
		{
			// A version of 0.0 fails validation.
			return VersionNum > 0;
		}

		public override string Persist()
		{
			return string.Format("Version={0}", VersionNum);
		}
	}

	public class ExtensionDataMcast : ExtensionDataSelfParse
	{
		public override ExtensionID ID_get()	{ return ExtensionID.Vs.Limewire.Mcast; }

		public void Parse(BufferOffset bo)
		{

		}

		public ExtensionDataMcast(){}

		public override BufferOffset GetRawData()
		{
			return Stuff.Ks.bufferOffsetEmpty;
		}

		public override string Persist()
		{
			return "";
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			ExtensionDataMcast eh = new ExtensionDataMcast();
			eh.Parse(bo);
			return eh;
		}
	}

	public class ExtensionDataMetaRequest : ExtensionDataSelfParse
	{
		public class Vs
		{
			public const string AllSchemas = "*";
			public const string KeyNoEncrypt = "P1";
			public const string KeyEncrypt = "M1";
			public static string DefaultKeyName = KeyNoEncrypt;
		}

		private string KeyName_p;
		public string KeyName { get { return KeyName_p; } }

		/// <summary>
		/// Starts as the shared empty list; the Schemas getter returns a copy, so callers cannot
		/// change the stored list.
		/// </summary>
		private ArrayList Schemas_p = Stuff.Ks.alEmpty;
		public ArrayList Schemas { get { return new ArrayList(Schemas_p); } }

		public override ExtensionID ID_get()	{ return ExtensionID.Vs.Swapper.MetaRequest; }

		public ExtensionDataMetaRequest() {}

		public ExtensionDataMetaRequest(string KeyName, ICollection Schemas)
		{
			KeyName_p = KeyName;
			Schemas_p = new ArrayList(Schemas);
		}

		public void Parse(BufferOffset bo)
		{
			string str = Raw.Buf2String(bo.buffer, bo.offset, bo.size, null);
			// Splits at the first ';', so "P1;a,b" gives KeyName "P1" and schemas a and b; without
			// a ';' KeyName stays null and Schemas stays empty.
			int p1 = str.IndexOf(";");
			if (p1 > -1)
			{
				KeyName_p = str.Substring(0, p1);
				str = str.Substring(p1+1);
				Schemas_p = new ArrayList(str.Split(','));
			}
		}

		public override string Persist()
		{
			return string.Format("{0};{1}",
				this.KeyName,
				Format.List(this.Schemas, ","));
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			ExtensionDataMetaRequest eh = new ExtensionDataMetaRequest();
			eh.Parse(bo);
			return eh;
		}
	}

	public class ExtensionDataMetaResponse : ExtensionDataBinary
	{
		[Serializable]
		public struct Item
		{
			public string name;
			public int FileIndex;
			public object data;

			public Item(string name, int FileIndex, object data)
			{
				this.name = name;
				this.FileIndex = FileIndex;
				this.data = data;
			}
		}

		public override ExtensionID ID_get()	{ return ExtensionID.Vs.Swapper.MetaResponse; }

		protected readonly Item[] Items_p = null;

		protected ExtensionDataMetaResponse(BufferOffset bo)
		{
			boRawData = bo;
			// Works on a byte-array copy of the payload.
			byte [] ab = (byte[])new object[] {GetRawData().GetBytes()}[0];
			ArrayList list = new ArrayList();
			// Each record is three strings in the writer's order, FileIndex, name and data; each
			// step skips the string plus the two bytes after it.
			for (int i=0; i<ab.Length; )
			{
				string str3 = Raw.Buf2AsciiSZ(ab, i);
				i += str3.Length + 2;
				string str = Raw.Buf2AsciiSZ(ab, i);
				i += str.Length + 2;
				string str2 = Raw.Buf2AsciiSZ(ab, i);
				i += str2.Length + 2;
				// A FileIndex that does not parse falls back to -1.
				Item it = new Item(str, Stuff.ParseInt32(str3,-1), str2);
				list.Add(it);
			}
			Items_p = (Item[])list.ToArray(typeof(Item));
		}

		public ICollection Items
		{
			get
			{
				return Items_p;
			}
		}

		public ExtensionDataMetaResponse(Item [] items)
		{
			Items_p = items;

			int sum = 0;
			ArrayList tuples = new ArrayList(3 * items.Length);
			for (int i=0; i<items.Length; i++)
			{
				Item item = items[i];
				tuples.Add(Raw.String2Buf(item.FileIndex.ToString()));
				tuples.Add(Raw.String2Buf(item.name.ToString()));
				tuples.Add(Raw.String2Buf(item.data.ToString()));
			}
			for (int i=0; i<tuples.Count; i++)
			{
				sum += ((byte[])tuples[i]).Length;
			}

			// The new array is zero-filled, so two zero bytes follow each string: item (3,
			// "audio", "<x/>") takes 1+5+4 bytes plus 6 separator bytes, 16 in all.
			byte[] bs = new byte[sum + 2 * tuples.Count];
			sum = 0;
			for (int i=0; i<tuples.Count; i++)
			{
				byte[] b = (byte[])tuples[i];
				b.CopyTo(bs, sum);
				sum += b.Length + 2;
			}

			boRawData = new BufferOffset(bs);

		}

		/// <summary>
		/// Returns the items whose FileIndex matches, or the shared empty list when none do.
		/// </summary>
		public ICollection GetItems(int FileIndex)
		{
			ArrayList items = null;
			foreach (Item item in Items)
			{
				if (item.FileIndex == FileIndex)
				{
					Stuff.ArrayListAdd(ref items, item);
				}
			}

			if (null != items)
			{
				return items;
			}
			return Stuff.Ks.alEmpty;
		}


		public static ExtensionDataMetaResponse Create(ExtensionDataMetaRequest req,
			FileSystem.IItem[] rs, int offset, int len)
		{
			// No response is built for a null request, zero len, no schemas, or a key name other
			// than the two known keys.
			if (null == req || 0 == len || 0 == req.Schemas.Count)
			{
				return null;
			}

			if (ExtensionDataMetaRequest.Vs.KeyEncrypt != req.KeyName
				&& ExtensionDataMetaRequest.Vs.KeyNoEncrypt != req.KeyName)
			{
				return null;
			}

			ArrayList list = null;
			// A single "*" schema means every schema is requested.
			bool AllSchemas = 1 == req.Schemas.Count && ExtensionDataMetaRequest.Vs.AllSchemas.Equals(req.Schemas[0]);

			for (int i=0; i<len; i++)
			{
				FileSystem.IItem item = rs[i + offset];
				Transfer t = item.transfer;
				foreach (MetaDataStuff.SchemaInfoXmlTuple tuple in t.MetaDataTuples)
				{
					// A schema is included only when it is marked Transmit, is requested, and is
					// relevant to the item's name.
					if (null != tuple.si && tuple.si.sm.Transmit)
					{
						if (AllSchemas || req.Schemas.Contains(tuple.si.Name))
						{
							if (tuple.si.sm.Relevant(item.Name))
							{
								Stuff.ArrayListAdd(ref list, new Item(tuple.si.Name, item.FileIndex, tuple.Xml));
							}
						}
					}
				}
			}

			// Null means nothing matched, in which case no response is produced.
			if (null == list)
			{
				return null;
			}

			return new ExtensionDataMetaResponse((Item[])list.ToArray(typeof(Item)));
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			ExtensionDataMetaResponse eh = new ExtensionDataMetaResponse(bo);
			return eh;
		}
	}
}
