/*
 * Defines the common base for message extensions, where subclasses supply the ID, length, header,
 * raw data and Write, and the base adds static helpers to find, print, serialize and parse
 * collections of extensions. WriteMany writes the legacy extensions first, then all GGEP
 * extensions as one block through ExtensionGGEP.WriteMany, putting a location-dependent separator
 * byte between entries and retrying with a larger buffer when a write throws. LoadMany reverses
 * this by alternating GGEP and legacy parsing and skipping one zero or 0x1C byte between blocks. A
 * static ExtensionMap, filled in the static constructor, turns an ID and raw bytes into parsed
 * IExtensionData, which ED creates lazily per instance.
 */
using System;
using System.Text;
using System.Collections;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	public abstract class ExtensionBase : IExtension
	{
		public class Vs
		{
			/* Byte that demarks 2 v0.4 header entries. */
			public const byte GEMFieldDelim = 0x1C;

			/* An empty list of IExtension */
			public static readonly IExtension[] ExtensionsEmpty = new IExtension[] {};
		}

		/// <summary>
		/// Location names passed to WriteMany, LoadMany and WriteSeparator; WriteSeparator compares
		/// against these values to decide whether a separator byte is written.
		/// </summary>
		public class Locations
		{
			public const string Ping = "Ping";
			public const string Pong = "Pong";
			public const string Push = "Push";
			public const string Query = "Query";
			public const string QHDPrivate = "QHDPrivate";
			public const string QHFile = "QHFile";
		}

		/// <summary>
		/// Shared registry filled once by the static constructor; ED uses it to build parsed data
		/// from an ID and raw bytes.
		/// </summary>
		public static ExtensionMap emap;

		protected bool Error = false;
		/// <summary>
		/// Cache for DataIsText: Probably means not yet computed, and the first read replaces it
		/// with True or False.
		/// </summary>
		protected Ternary DataIsText_p = Ternary.Probably;

		/* Check for errors.
		 **********************************/
		public abstract bool Validate();

		/* Retrieve fields.
		 **********************************/
		public abstract ExtensionID ID
		{
			get;
		}
		/* Get total length of this extension.
		 **********************************/
		public abstract int TotalLength
		{
			get;
		}


		/* Store
		 **********************************/
		public abstract int Write(byte[] buf, int offset);


		/* Retrieve
		 **********************************/
		public abstract BufferOffset Header();
		public abstract BufferOffset DataAsByte();


		/// <summary>
		/// Linear scan that returns the first extension with a matching ID, or null when none
		/// matches.
		/// </summary>
		public static IExtension Find(ICollection extensions, ExtensionID ID)
		{
			foreach (IExtension e in extensions)
			{
				if (ID == e.ID)
				{
					return e;
				}
			}
			return null;
		}

		public static IExtensionData FindData(ICollection extensions, ExtensionID ID)
		{
			IExtension e = Find(extensions, ID);
			if (e != null)
			{
				return e.ED;
			}
			return null;
		}

		public static string PrintMany(ICollection extensions)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<Extensions>\n");
			sb.Append(Format.Indent(Format.List(extensions, "\n", "{0}")));
			sb.Append("\n");
			sb.Append("</Extensions>");
			return sb.ToString();
		}

		/// <summary>
		/// Joins each extension's HumanName with ", ", so two extensions give "A, B"; a null or
		/// empty collection gives "".
		/// </summary>
		public static string PrintSummary(ICollection extensions)
		{
			if (null == extensions || extensions.Count == 0)
			{
				return "";
			}
			string str = "";
			foreach (IExtension e in extensions)
			{
				if (str.Length > 0)
				{
					str += ", ";
				}
				str += e.ID.HumanName;
			}
			return str;
		}

		/**********************************/
		/* Locations which use the 28 trick?
		 **********************************/
		protected static int WriteSeparator(BufferOffset bo, int offset, string location)
		{
			// string.IsInterned returns the pooled copy of location, which matches the constants
			// by value; a string with no pooled copy yields null and falls through to default.
			switch (string.IsInterned(location))
			{
				case Locations.QHFile:
				case Locations.QHDPrivate:
				case Locations.Query:
				{
					// Query and query-hit locations get one 0x1C byte and report 1 so the caller
					// advances past it; Ping, Pong, Push and unknown locations write nothing.
					bo.SetByte(offset, Vs.GEMFieldDelim);
					return 1;
				}

				case Locations.Ping:
				case Locations.Pong:
				case Locations.Push:
				{
					return 0;
				}

				default:
				{
					return 0;
				}
			}

		}

		public static BufferOffset WriteMany(ICollection extensions, string location)
		{

			// An empty collection returns the shared empty buffer without allocating.
			if (extensions.Count == 0)
			{
				return Stuff.Ks.bufferOffsetEmpty;
			}
			int ggeps = 0;
			// The size estimate is 64 plus TotalLength+16 per extension, but it is only summed
			// when GGEP is on; for lengths 10 and 20 it is 64+26+36 = 126. When GGEP is off, ggeps
			// stays 0, so no GGEP block is written and the buffer stays at 64 bytes unless the
			// retry loop grows it.
			int capacity = 64;
			if(ExtensionGGEP.Vs.On)
			{
				foreach (IExtension e in extensions)
				{
					if (e is ExtensionGGEP) {ggeps++;}
					capacity += e.TotalLength + 16;
				}
			}

			// Each pass allocates a fresh buffer of the current capacity and rewrites everything
			// from offset 0; the catch either grows the capacity and loops, or gives up.
			while (true)
			{

				int offset = 0;

				BufferOffset bo = new BufferOffset(new byte[capacity]);
			
				try
				{
					int legacy = 0;
					foreach (IExtension e in extensions)
					{
						if (e is ExtensionLegacy)
						{	
							// The separator goes only between entries, never before the first one.
							if (offset > 0)
							{
								offset += WriteSeparator(bo, offset, location);
							}
							offset += e.Write(bo.buffer, offset);
							legacy++;
						}
					}
					if (legacy > 0)
					{
						// In the Query location, the legacy block is followed by a zero byte,
						// which LoadMany later skips.
						if ("Query" == location)
						{
							bo.SetByte(offset, 0);
							offset++;
						}
					}
					if (ggeps > 0)
					{
						// The GGEP block is preceded by a separator only when legacy data was
						// already written.
						if (offset > 0)
						{
							offset += WriteSeparator(bo, offset, location);
						}

						offset += ExtensionGGEP.WriteMany(bo.buffer, offset, extensions, ggeps);
					}
					// The size is the number of bytes written; the buffer itself may be larger.
					bo.size = offset;
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e);
					if (capacity < 16384)
					{
						// offset keeps the progress reached before the throw, so the growth is
						// max(2*offset, capacity): 64 failing at offset 40 grows to 64+80 = 144.
						// The check comes before growing, so one attempt may exceed 16384 before
						// the method gives up with an empty buffer.
						capacity += Math.Max(offset*2, capacity);
						continue;
					}
					return Stuff.Ks.bufferOffsetEmpty;
				}
				return bo;
			}
		}

		/// <summary>
		/// Parses until raw is used up or a parser fails; whatever was parsed before a failure is
		/// still returned.
		/// </summary>
		public static ICollection LoadMany(BufferOffset raw, string location)
		{

			ArrayList list = null;

			while (raw.size > 0)
			{
				// Taste decides whether the next bytes start a GGEP block; otherwise a single
				// legacy extension is read.
				if (ExtensionGGEP.Taste(raw))
				{
					if (null == list)
					{
						list = new ArrayList();
					}
					if(!ExtensionGGEP.LoadMany(raw, list))
					{
						break;
					}
				}
				else
				{
					IExtension e = ExtensionLegacy.Load(raw, location);

					if (null == e)
					{
						break;
					}

					// The legacy loader does not consume input, so raw is moved past the extension
					// by its TotalLength.
					raw.Advance(e.TotalLength);
					if (null == list)
					{
						list = new ArrayList();
					}
					list.Add(e);
				}

				/* Advance past '28' trick stuff */
				if (raw.size > 0)
				{
					// Skips one zero byte or 0x1C byte, matching the Query terminator and the
					// separator that WriteMany writes.
					byte b0 = raw.GetByte(0);
					if (0== b0 || Vs.GEMFieldDelim == b0)
					{
						raw.Advance(1);
					}
				}
			}
			if (null != list)
			{
				return list;
			}
			return Stuff.Ks.listEmpty;
		}

		/// <summary>
		/// A null decoder falls back to ASCII.
		/// </summary>
		public string DataAsString(System.Text.Decoder d)
		{
			if (null == d)
			{
				d = System.Text.Encoding.ASCII.GetDecoder();
			}
			BufferOffset bo = DataAsByte();
			return Raw.Buf2String(bo.buffer, bo.offset, bo.size, d);
		}

		public string DataAsHuman()
		{
			string str;
			// Parsed data that can render itself is preferred; otherwise the raw bytes are shown
			// as text when DataIsText holds, or through Buf2ASCIIString when it does not.
			if (null != ED && ED is IDataAsHuman)
			{
				str = ((IDataAsHuman)ED).DataAsHuman();
			}
			else
			{
				str = DataIsText ? DataAsString(null) : Raw.Buf2ASCIIString(DataAsByte().GetBytes());
			}
			return str;
		}

		public bool DataIsText
		{
			get
			{
				// The first call scans the data once and the result is cached: any zero byte or
				// byte above 0x7F makes it non-text, and empty data counts as text.
				if (Ternary.Probably == DataIsText_p)
				{
					Ternary is_t = Ternary.True;
					BufferOffset bo = DataAsByte();
					for (int i=0; i < bo.size; i++)
					{
						byte b = bo.GetByte(i);
						if (0x00 == b || 0x7F < b)
						{
							is_t = Ternary.False;
							break;
						}
					}
					DataIsText_p = is_t;
				}
				if (Ternary.True != DataIsText_p)
				{
					return false;
				}
				return true;
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<Extension");
			sb.AppendFormat(" ID=\"{0}\"", ID);
			BufferOffset bo = Header();
			sb.AppendFormat(" Header=\"{0}\"", Raw.Buf2ASCIIString(bo.buffer, bo.offset, bo.size, false, false));
			sb.Append(">\n");
			sb.Append(Format.Indent(Format.InsertLineBreaks(DataAsHuman(), 60)));
			sb.Append("\n</Extension>");
			return sb.ToString();
		}

		/**
		 * Constructor.
		 * Only for deriving classes.
		 */
		protected ExtensionBase() {}

		/// <summary>
		/// Registers a factory per known ID; the two MetaSearch IDs are registered with a null
		/// procedure.
		/// </summary>
		static ExtensionBase()
		{
			emap = new ExtensionMap();
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Limewire.MetaSearch, null));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Limewire.MetaSearchResult, null));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Limewire.BrowseHost, 
				new ExtensionDataBase.CreateProc(ExtensionDataBrowseHost.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Limewire.Guess, 
				new ExtensionDataBase.CreateProc(ExtensionDataGuess.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Limewire.Mcast, 
				new ExtensionDataBase.CreateProc(ExtensionDataMcast.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Limewire.UP, 
				new ExtensionDataBase.CreateProc(ExtensionDataUP.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Morpheus.Metadata, 
				new ExtensionDataBase.CreateProc(ExtensionDataMorpheusMetadata.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Bitzi.URN, 
				new ExtensionDataBase.CreateProc(ExtensionDataURN.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Gnotella.Bitrate, 
				new ExtensionDataBase.CreateProc(ExtensionDataBitrate.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.QueryStuff, 
				new ExtensionDataBase.CreateProc(ExtensionDataQueryStuff.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.XmlQuery, 
				new ExtensionDataBase.CreateProc(ExtensionDataXmlQuery.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.MetaRequest, 
				new ExtensionDataBase.CreateProc(ExtensionDataMetaRequest.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.MetaResponse, 
				new ExtensionDataBase.CreateProc(ExtensionDataMetaResponse.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.AltQueryHitRequest, 
				new ExtensionDataBase.CreateProc(AltQueryHitRequest.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.AltQueryHitResponse, 
				new ExtensionDataBase.CreateProc(AltQueryHitResponse.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Swapper.VC, 
				new ExtensionDataBase.CreateProc(ExtensionDataVC.Create)));
			emap.Add(new ExtensionMap.Item(ExtensionID.Vs.Internal.XmlMetaData, 
				new ExtensionDataBase.CreateProc(ExtensionDataXmlMetaData.Create)));
		}

		/// <summary>
		/// This flag lets a null result from emap.Create be cached too, so creation runs at most
		/// once per instance.
		/// </summary>
		private bool ED_pCreated = false;
		private IExtensionData ED_p = null;
		public virtual IExtensionData ED
		{
			get
			{
				if (!ED_pCreated)
				{
					ED_p = emap.Create(ID, DataAsByte());
					ED_pCreated = true;
				}
				return ED_p;
			}
		}
	}
}
