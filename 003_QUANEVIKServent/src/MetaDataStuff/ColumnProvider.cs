/*
 * Reads file metadata through shell column-handler COM objects and turns it into XML fragments and
 * XSD schemas grouped by header namespace. The per-thread singleton's constructor loads every
 * CLSID registered under Folder\shellex\ColumnHandlers, adds any fake providers, calls Initialize
 * on each, and enumerates their columns into FieldInfos. Extract then runs GetValues, which asks
 * each column's provider for the file's value and applies the registered translators. Values2Xml
 * emits one element per namespace. The static constructor fills the lookup tables used by these
 * steps. Fake providers must be added before a thread first calls Extractor(), because the
 * constructor reads FakeProviders only once.
 */
namespace QUANEVIK.Servent.MetaDataStuff
{
	using Microsoft.Win32;
	using QUANEVIK.ZALDETOR;
	using static QUANEVIK.ZALDETOR.Stats;
	using QUANEVIK.Servent.TransferStuff;
	using System;
	using System.Collections;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Xml;
	using System.Xml.Schema;
	using System.Web;

	public class ColumnProvider : IExtractor
	{
		public string Name { get { return "IColumnProvider"; } }
		/// <summary>
		/// Shared by all threads, not ThreadStatic, so it holds the transfer of whichever Extract
		/// call ran last.
		/// </summary>
		internal static QUANEVIK.Servent.TransferStuff.Transfer tCurrent = null;
		public System.Collections.ICollection Extract(QUANEVIK.Servent.TransferStuff.Transfer t,string Filename)
		{
			// Stored before GetValues so code that runs during extraction can reach the current
			// transfer.
			tCurrent = t;
			Hashtable htMetaData = GetValues(Filename);
			return Values2Xml(htMetaData);
		}
		// Implements Singleton Pattern.
		[ThreadStatic]
			private static ColumnProvider Extractor_p = null;
		/// <summary>
		/// Extractor_p is ThreadStatic, so each thread lazily builds its own instance. The first
		/// call on a thread therefore pays for loading and initializing every COM provider.
		/// </summary>
		public static ColumnProvider Extractor()
		{
			if(Extractor_p==null)
			{
				Extractor_p = new ColumnProvider();
			}
			return Extractor_p;
		}
		/// <summary>
		/// Rebuilt from FieldInfos on every read; nothing is cached.
		/// </summary>
		public QUANEVIK.Servent.MetaDataStuff.SchemaInfo[] Schemas { get{ return (SchemaInfo[]) Values2Xsd().ToArray(typeof(SchemaInfo));} }
		/// <summary>
		/// Key format shared by the translation table and the translators, e.g. fmtid
		/// 64440490-4C8B-11D1-8B70-080036B11A03 with "Bit Rate" gives
		/// "64440490-4c8b-11d1-8b70-080036b11a03:Bit Rate", since Guid formats in lowercase.
		/// </summary>
		protected static string CreateFieldId(Guid fmtid,string Title) { return string.Format("{0}:{1}",fmtid,Title); }
		// https://msdn.microsoft.com/en-us/library/windows/desktop/cc144098.aspx
		// Example: HKEY_CLASSES_ROOT\Folder\shellex\ColumnHandlers {<Guid>}
		public static ICollection GetRegisteredProviders()
		{
			RegistryKey reg = Registry.ClassesRoot.OpenSubKey(@"Folder\shellex\ColumnHandlers");
			// With no ColumnHandlers key, Stuff.Ks.alEmpty is returned instead of a new list.
			if(reg == null) return Stuff.Ks.alEmpty;
			ArrayList al = new ArrayList();
			try 
			{ 
				foreach(string Name in reg.GetSubKeyNames()) 
				{
					try
					{
						// Subkey names that do not parse as a GUID throw here and are skipped
						// silently.
						Guid g = new Guid(Name);
						al.Add(g);
					}
					catch(Exception)
					{
					}
				}
			} 
			catch(Exception e) 
			{ 
				// If enumerating the subkeys fails, the GUIDs gathered so far are still returned.
				DebugMessages.WriteException(e); 
			}
			reg.Close();
			return al;
		}
		/// <summary>
		/// Sequential with Pack=1 so the struct is passed by ref to the native handler as a GUID
		/// followed by a 32-bit property id.
		/// </summary>
		[StructLayout(
			 LayoutKind.Sequential,
			 Pack=1)]
		public struct SHCOLUMNID
		{
			public Guid fmtid;
			public UInt32 pid;
			public override string ToString()
			{
				// An fmtid missing from htFmtidHI falls back to HeaderInfo.Unknown, whose null
				// fields format as empty attributes.
				HeaderInfo hi = (HeaderInfo) Stuff.HashTableFind(htFmtidHI,fmtid,HeaderInfo.Unknown);
				StringBuilder sb = new StringBuilder();
				sb.Append("<SHCOLUMNID ");
				sb.AppendFormat("fmtid=\"{0}\" ",fmtid);
				sb.AppendFormat("pid=\"{0}\" ",pid);
				sb.AppendFormat("friendlyname=\"{0}\" ",hi.FriendlyName);
				sb.AppendFormat("Namespace=\"{0}\" ",hi.Namespace);
				sb.Append(">");

				return sb.ToString();
			}
		}

		[StructLayout(
			 LayoutKind.Sequential,
			 CharSet=CharSet.Unicode,
			 Pack=1)]
			public struct SHCOLUMNINFO {
				public SHCOLUMNID scid;

				/// <summary>
				/// Kept as a 16-bit field so the marshaled layout matches the native VARTYPE;
				/// vtOrig exposes it as VarEnum.
				/// </summary>
				private ushort vt_p;
				public VarEnum vtOrig { get { return (VarEnum) vt_p; } set { vt_p = (ushort) Convert.ChangeType(value,typeof(System.UInt16)); } }
				public uint fmt;
				public uint cChars;
				public uint csFlags;
				/// <summary>
				/// With CharSet.Unicode, ByValTStr reserves 80 UTF-16 chars inline, matching
				/// MAX_COLUMN_NAME_LEN, and one of them goes to the terminator.
				/// </summary>
				[MarshalAs(UnmanagedType.ByValTStr,SizeConst=80)]
					public string Title;
				[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]
					public string Description;
				/// <summary>
				/// Returns the type the provider reported unless fmtid:Title has an entry in
				/// htFmtidTypeTranslation. For example, the "Duration" column of the fmtid named
				/// Audio is treated as VT_I8, and Values2Xsd then emits "long".
				/// </summary>
				public VarEnum vt { get {
						string Id = CreateFieldId(scid.fmtid,this.Title); 
						VarEnum translatedType = 
							(VarEnum) Stuff.HashTableFind(htFmtidTypeTranslation,Id,vtOrig);
						return translatedType;
				} }
				public override string ToString()
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("<SHCOLUMNINFO ");
					sb.AppendFormat("Title=\"{0}\" ",Title);
					sb.AppendFormat("Description=\"{0}\" ",Description);
					sb.AppendFormat("vt=\"{0}\" ",vt);
					sb.Append(">\n");
					sb.Append(Format.Indent(scid));
					sb.Append("\n");
					sb.Append("</SHCOLUMNINFO>");
					return sb.ToString();
				}
			};
		/// <summary>
		/// GetTypeFromCLSID is called with throwOnError true, so an unregistered CLSID throws. An
		/// object that does not implement IColumnProvider fails the cast. Either way the GUID is
		/// logged and skipped, so the result can be shorter than the input.
		/// </summary>
		protected ICollection LoadProviders(ICollection guids)
		{
			ArrayList al = new ArrayList();
			foreach(Guid g in guids)
			{
				try
				{
					// Get System.Type from Guid.
					System.Type t = System.Type.GetTypeFromCLSID(g, true);
					// Create Instance from System.Type
					object o = System.Activator.CreateInstance(t);
					IColumnProvider icp = (IColumnProvider) o;
					al.Add(icp);
				}
				catch(Exception e)
				{
					DebugMessages.WriteException(e,string.Format("Problem loading IColumnProvider={0}",g));
				}
			}
			return al;
		}
		[StructLayout(
			 LayoutKind.Sequential,
			 CharSet=CharSet.Unicode,
			 Pack=1)]
			public struct SHCOLUMNINIT {
				/// <summary>
				/// InitProviders passes this struct zeroed, so Flags is 0 and Folder is empty.
				/// </summary>
				public uint Flags;
				public uint Reserved;
				[MarshalAs(UnmanagedType.ByValTStr,SizeConst=MAX_PATH)]
					public string Folder;
			};
		public const int MAX_COLUMN_NAME_LEN = 80;
		public const int MAX_COLUMN_DESC_LEN = 128;

		/// <summary>
		/// A COM interface bound by vtable slot, so the order of the three methods must stay as
		/// declared.
		/// </summary>
		[ComImport, Guid("E8025004-1C42-11d2-BE2C-00A0C9A83DA1"), 	InterfaceTypeAttribute( ComInterfaceType.InterfaceIsIUnknown )]
			public interface IColumnProvider
		{
			void Initialize( [In] ref SHCOLUMNINIT init );
			void GetColumnInfo( [In] UInt32 Index, [In, Out] ref SHCOLUMNINFO sci );
			void GetItemData(
				[In] ref SHCOLUMNID scid,
				[In] ref SHCOLUMNDATA scd,
				ref object data );
		}
		public class Fmtids
		{
			/// <summary>
			/// Same GUID the header table names Image; FieldInfo uses it to title untitled pids 3
			/// and 4.
			/// </summary>
			public static readonly Guid Image = new Guid("14b81da1-0135-4d31-96d9-6cbfc9671a99");
			public static readonly Guid FileInfo = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");
		}
		public const int MAX_PATH = 260;
		[StructLayout(
			 LayoutKind.Sequential,
			 CharSet=CharSet.Unicode,
			 Pack=1)]
			public struct SHCOLUMNDATA {
				[Flags]
				public enum FLAGS : uint
				{
					UPDATEITEM = 0x0001
				}
				public FLAGS flags;
				/// <summary>
				/// Stored as a raw uint for marshaling; the Attributes property converts to and
				/// from FileAttributes.
				/// </summary>
				private uint Attributes_p;
				public FileAttributes Attributes {
					get { return (FileAttributes) Attributes_p; }
					set { Attributes_p = (UInt32) Convert.ChangeType(value,typeof(UInt32)); }
				}
				public uint dwReserved;

				/// <summary>
				/// Ext is marshaled as a pointer to a separate wide string, while File is copied
				/// inline into a MAX_PATH buffer.
				/// </summary>
				[MarshalAs(UnmanagedType.LPWStr)]
					public string Ext;
				[MarshalAs(UnmanagedType.ByValTStr,SizeConst=MAX_PATH)]
					public string File;
				/// <summary>
				/// A struct constructor must assign every field before calling a property on this,
				/// which is why Attributes_p is zeroed before the Attributes setter runs. Ext keeps
				/// the leading dot in lowercase, e.g. "C:\a\Song.MP3" gives ".mp3", and a null
				/// filename throws at ToLower.
				/// </summary>
				public SHCOLUMNDATA(string Filename)
				{
					dwReserved = 0;
					flags = FLAGS.UPDATEITEM;
					Attributes_p = (UInt32) Convert.ChangeType(0,typeof(System.UInt32));
					Ext = System.IO.Path.GetExtension(Filename).ToLower();
					File = Filename;
					Attributes = new FileInfo(Filename).Attributes;
				}
				public override string ToString()
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("<SHCOLUMNDATA ");
					sb.AppendFormat("dwFlags=\"{0}\" ",flags);
					sb.AppendFormat("dwFileAttributes=\"{0}\" ",Attributes);
					sb.AppendFormat("Ext=\"{0}\" ",Ext);
					sb.AppendFormat("File=\"{0}\" ",File);
					sb.Append("/>\n");
					return sb.ToString();
				}
			};
		public struct HeaderInfo
		{
			/// <summary>
			/// Never assigned, so both names stay null; used as the fallback for unknown fmtids.
			/// </summary>
			public static HeaderInfo Unknown;
			public string FriendlyName;
			public string Namespace;
			public HeaderInfo(string FriendlyName,string Namespace)
			{
				this.FriendlyName = FriendlyName;
				this.Namespace = Namespace;
			}
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("<HeaderInfo ");
				sb.AppendFormat("FriendlyName=\"{0}\" ",FriendlyName);
				sb.AppendFormat("Namespace=\"{0}\" ",Namespace);
				sb.Append("/>");
				return sb.ToString();
			}
		}

		/// <summary>
		/// Replaced in the constructor by one FieldInfo per column reported by each initialized
		/// provider.
		/// </summary>
		public ICollection FieldInfos = new ArrayList();
/// <summary>
/// Maps a resource name such as "Music.Genre" to an XSD fragment that Values2Xsd splices into that
/// namespace's complex type.
/// </summary>
protected static readonly Hashtable htXsdAttributeReplacements;

		protected static readonly Hashtable htFmtidTypeTranslation;
		protected static readonly ArrayList Translators;

		/// <summary>
		/// Maps an fmtid to a display name and a namespace. The namespace becomes both the XML
		/// element name and the prefix of FieldInfo.Name. Two GUIDs here share the "Image"
		/// namespace, so their columns end up in one element.
		/// </summary>
		public static readonly Hashtable htFmtidHI;
		static ColumnProvider()
		{
			htFmtidHI = new Hashtable();
			Hashtable h = htFmtidHI;
			h[new System.Guid("D5CDD502-2E9C-101B-9397-08002B2CF9AE")] = new HeaderInfo("Document","Document");
			h[new System.Guid("64440492-4C8B-11D1-8B70-080036B11A03")] = new HeaderInfo("Media","Media");
			h[new System.Guid("D725EBB0-C9B8-11D1-89BC-0000F804B057")] = new HeaderInfo("Discardable","MS.Discardable");
			h[new System.Guid("D5CDD505-2E9C-101B-9397-08002B2CF9AE")] = new HeaderInfo("User Defined","User");
			h[new System.Guid("64440490-4C8B-11D1-8B70-080036B11A03")] = new HeaderInfo("Audio","Audio");
			h[new System.Guid("64440491-4C8B-11D1-8B70-080036B11A03")] = new HeaderInfo("Video","Video");
			h[new System.Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9")] = new HeaderInfo("Summary","Summary");
			h[new System.Guid("6444048F-4C8B-11D1-8B70-080036B11A03")] = new HeaderInfo("Image","Image");
			h[new System.Guid("B725F130-47EF-101A-A5F1-02608C9EEBAC")] = new HeaderInfo("Storage","MS.Storage");
			h[new System.Guid("28636AA6-953D-11D2-B5D6-00C04FD918D0")] = new HeaderInfo("Shell Details","MS.Shell");
			h[new System.Guid("9B174B33-40FF-11D2-A27E-00C04FC30871")] = new HeaderInfo("Displaced","MS.Displaced");
			h[new System.Guid("9B174B34-40FF-11D2-A27E-00C04FC30871")] = new HeaderInfo("Miscellaneous","MS.Miscellaneous");
			h[new System.Guid("9B174B35-40FF-11D2-A27E-00C04FC30871")] = new HeaderInfo("Volume","MS.Volume");
			h[new System.Guid("49691C90-7E17-101A-A91C-08002B2ECDA9")] = new HeaderInfo("Query","MS.Query");

			// Undocumented nice type information...
			h[new System.Guid("56a3372e-ce9c-11d2-9f0e-006097c686f6")] = new HeaderInfo("Music","Music");
			h[new System.Guid("14b81da1-0135-4d31-96d9-6cbfc9671a99")] = new HeaderInfo("Image","Image");
			h[ColumnProvider.Fmtids.FileInfo] = new HeaderInfo("FileInfo","FileInfo");

			htFmtidTypeTranslation = new Hashtable();
			h = htFmtidTypeTranslation;
			// Keys are built with CreateFieldId, so they match the ids that vt computes from fmtid
			// and Title.
			h[CreateFieldId(new System.Guid("56a3372e-ce9c-11d2-9f0e-006097c686f6"),"Year")] = VarEnum.VT_I8;
			h[CreateFieldId(new System.Guid("64440490-4C8B-11D1-8B70-080036B11A03"),"Duration")] = VarEnum.VT_I8;
			h[CreateFieldId(new System.Guid("64440490-4C8B-11D1-8B70-080036B11A03"),"Bit Rate")] = VarEnum.VT_I8;
			Translators = new ArrayList();
			// GetValues applies translators in this list order to every field whose id appears in
			// the translator's id set.
			Translators.Add(new QUANEVIK.Servent.MetaDataStuff.TranslateStringToNum(1,new string[]{
			CreateFieldId(new System.Guid("56a3372e-ce9c-11d2-9f0e-006097c686f6"),"Year"),
			CreateFieldId(new System.Guid("64440490-4C8B-11D1-8B70-080036B11A03"),"Bit Rate"),
																								  }));
			Translators.Add(new QUANEVIK.Servent.MetaDataStuff.TranslateStringToNum(.0000001,new string[]{
			CreateFieldId(new System.Guid("64440490-4C8B-11D1-8B70-080036B11A03"),"Duration"),
																								  }));
			Translators.Add(new QUANEVIK.Servent.MetaDataStuff.TranslateStringToEnum(
				HardCoded.r.GetString("Music"),"Music.Genre",new string[]{
			CreateFieldId(new System.Guid("56a3372e-ce9c-11d2-9f0e-006097c686f6"),"Genre"),
																		  }));


			// The resource "XsdAttributeReplacements" is a comma-separated list of resource names.
			// Only names whose own resource lookup returns a non-null value are kept.
			htXsdAttributeReplacements = new Hashtable();
			// this ensures that the schema "complexType" accepts the wacky <Music Music.Duration="8409991200000000" .../>
			foreach(string Name in HardCoded.r.GetString("XsdAttributeReplacements").Split(','))
			{
				string RepTypeId = HardCoded.r.GetString(Name);
				if(RepTypeId != null)
				{
					htXsdAttributeReplacements[Name] = RepTypeId ;
				}
			}
			// Runs last; static field initializers such as FakeProviders have already run, so the
			// tables and lists are ready for whatever it touches.
			QUANEVIK.Servent.MetaDataStuff.FileInfoProvider.Init();
		}
		/// <summary>
		/// Static and shared by all threads, unlike the ThreadStatic singleton.
		/// </summary>
		private static readonly ArrayList FakeProviders = new ArrayList();
		public
			static void AddFakeProvider(IColumnProvider icp,Guid g,HeaderInfo hi)
		{
			htFmtidHI[g] = hi;
			FakeProviders.Add(icp);
		}
		private ColumnProvider()
		{
			Vs.statsDebug.Increment("ColumnProviders Constructed",1);
			// Registered providers come before fake ones. The cast relies on LoadProviders
			// returning an ArrayList.
			ArrayList alIColumnProviders = new ArrayList((ArrayList) LoadProviders(GetRegisteredProviders()));
			alIColumnProviders.AddRange(FakeProviders);
			FieldInfos = GetFieldInfos(InitProviders(alIColumnProviders));
		}
		~ColumnProvider()
		{
			Vs.statsDebug.Increment("ColumnProviders Destructed",1);
		}
		protected ICollection InitProviders(ICollection providers)
		{
			ArrayList al = new ArrayList();
			// One zeroed init is reused for every provider. Providers whose Initialize throws are
			// logged and left out of the result.
			SHCOLUMNINIT init = new SHCOLUMNINIT();
			foreach(IColumnProvider icp in providers)
			{
				try
				{
					icp.Initialize(ref init);
					al.Add(icp);
				}
				catch(Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}
			return al;
		}
		public class FieldInfo
		{
			/// <summary>
			/// Public and not set by the constructor.
			/// </summary>
			public Type t;
			public readonly HeaderInfo hi;
			public readonly string Description;
			public readonly string Title;
			public readonly string Name;
			public readonly string XmlName;
			internal readonly SHCOLUMNINFO sci;
			internal readonly IColumnProvider i;
			/// <summary>
			/// If a provider returns no title, Image-fmtid pids 3 and 4 become "Width" and
			/// "Height". Example: with Audio's fmtid and title "Bit Rate", Name is "Audio.Bit Rate"
			/// and XmlName is "Bit_Rate". An unknown fmtid has a null namespace, so Name becomes
			/// ".Bit Rate".
			/// </summary>
			internal FieldInfo(IColumnProvider i,SHCOLUMNINFO sci)
			{
				this.i = i;
				hi = (HeaderInfo) Stuff.HashTableFind(ColumnProvider.htFmtidHI,sci.scid.fmtid,HeaderInfo.Unknown);
				Title = sci.Title;
				if(Title.Length == 0)
				{
					if(sci.scid.fmtid == ColumnProvider.Fmtids.Image && sci.scid.pid == 3)
					{
						Title = "Width";
					}
					if(sci.scid.fmtid == ColumnProvider.Fmtids.Image && sci.scid.pid == 4)
					{
						Title = "Height";
					}
				}
				Description = sci.Description;
				this.sci = sci;
				Name = hi.Namespace+"."+Title;
				XmlName = Title.Replace(" ","_");
			}

			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("<FieldInfo ");
				sb.AppendFormat("Name=\"{0}\" ",Name);
				sb.Append(">\n");
				sb.Append(Format.Indent(hi));
				sb.Append("\n");
				sb.Append(Format.Indent(sci));
				sb.Append("\n");
				sb.Append("</FieldInfo>");
				return sb.ToString();
			}
		}
		/// <summary>
		/// Indexes run from 0 until the provider leaves fmtid as Guid.Empty. If a provider throws
		/// mid-enumeration, the error is logged and the columns already read from it are kept. sci
		/// is reused between calls, so a field the provider does not overwrite keeps the previous
		/// column's value, but each FieldInfo stores its own copy.
		/// </summary>
		public ICollection GetFieldInfos(ICollection Providers)
		{
			ArrayList al = new ArrayList();
			foreach(IColumnProvider icp in Providers)
			{
				try
				{
					SHCOLUMNINFO sci = new SHCOLUMNINFO();
					UInt32 i = 0;
					while(true)
					{
						// Reset each pass; without it the previous column's fmtid would look like
						// a valid answer and the loop would not end.
						sci.scid.fmtid = Guid.Empty;
						icp.GetColumnInfo(i,ref sci);
						if(sci.scid.fmtid.Equals(Guid.Empty))
						{
							break;
						}
						FieldInfo fi = new FieldInfo(icp,sci);
						al.Add(fi);
						// Untitled fields are kept here but skipped by Values2Xml and Values2Xsd.
						if(fi.Title.Length==0)
						{
							DebugMessages.WriteBlock("UNTITLED FIELD INFO",fi);
						}
						i++;
					}
				}
				catch(Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}
			return al;
		}
		/// <summary>
		/// One SHCOLUMNDATA serves every field. Null values or values whose text is empty are
		/// dropped, and any exception from a provider discards only that field. Keys are FieldInfo
		/// instances, so Add never sees a duplicate.
		/// </summary>
		public Hashtable GetValues(string Filename)
		{
			Hashtable htMetaData = new Hashtable();	
			SHCOLUMNDATA scd = new SHCOLUMNDATA(Filename);
			foreach(FieldInfo fi in FieldInfos)
			{
				try
				{
					object oInfo = null;
					SHCOLUMNID scid = fi.sci.scid;
					fi.i.GetItemData(ref scid,ref scd, ref oInfo); 
					if(oInfo != null && oInfo.ToString() != "")
					{
						htMetaData.Add(fi,oInfo);
					}
				}
				catch(Exception)
				{
				}
			}

			// Iterates over a copy of the keys because Translate receives htMetaData itself.
			// Changes it makes would break enumeration of the live table.
			foreach(FieldInfo fi in new ArrayList(htMetaData.Keys))
			{
				for(int i = 0; i < Translators.Count; i++)
				{
					string Id = CreateFieldId(fi.sci.scid.fmtid,fi.Title);
					TranslateBase xlate = (TranslateBase) Translators[i];
					// More than one translator can match the same field, and they run in list
					// order.
					if(xlate.htFids.Contains(Id))
					{
						xlate.Translate(fi,htMetaData);
					}
				}
			}
			return htMetaData;
		}
		/// <summary>
		/// Calls are removed in non-DEBUG builds. It calls the private constructor directly rather
		/// than the per-thread singleton.
		/// </summary>
		[Conditional("DEBUG")]
			public static void Test(string Filename)
		{
			try
			{
				ColumnProvider me = new ColumnProvider();
				DebugMessages.WriteLine(System.String.Format("Extracting Info for {0}",Filename));
				Hashtable ht = me.GetValues(Filename);
				foreach(DictionaryEntry de in ht)
				{
					FieldInfo fi = (FieldInfo) de.Key;
					DebugMessages.WriteLine(fi.Name+"="+de.Value.ToString());
				}
				foreach(DictionaryEntry de in Values2Xml(ht))
				{
					DebugMessages.WriteLine(de.Key.ToString()+"\n"+de.Value.ToString());
				}
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}
		[Conditional("DEBUG")]
			public static void Test()
		{
			string[] arFiles = new string[]{
				@"c:\documents and settings\someuser\my documents\my music\[toni braxton] unbreak my heart - dance remix.mp3",
				@"c:\documents and settings\someuser\local settings\application data\swapper\shared\wolfgang amadeus mozart - solitudes - classical relaxation - meditation - vol. 10 - concerto for flute and harp (andantino).mp3",
				@"c:\documents and settings\someuser\local settings\application data\swapper\shared\wolfgang amadeus mozart - solitudes - classical relaxation - meditation - vol. 10 - concerto for flute and harp (andantino).mp3",
				@"C:\Documents and Settings\someuser\My Documents\My Pictures\Washington Models\IM006097.JPG",
				@"C:\Documents and Settings\someuser\My Documents\My Pictures\005_2A.JPG",
				@"C:\Documents and Settings\someuser\My Documents\My Music\Armand van Helden vs Stardust- the music sounds better with u don't even know me.mp3",
			};
			foreach(string Filename in arFiles)
			{
			}
		}

/// <summary>
/// Builds one element named after the namespace, with a complex type that has one attribute per
/// titled field, typed from vt. VARTYPEs not listed in the switch are logged and get no attribute.
/// </summary>
protected string Values2Xsd(ICollection FieldInfos,string Namespace) 
		{
			XmlSchema schema = new XmlSchema();

			{
				Hashtable hash = new Hashtable();
				XmlSchemaElement e = new XmlSchemaElement();
				e.Name = Namespace;
				schema.Items.Add(e);

				XmlSchemaComplexType ct = new XmlSchemaComplexType();
				e.SchemaType = ct;

				foreach(FieldInfo fi in FieldInfos)
				{
					if(fi.Title.Length>0)
					{
						string schemaType = null;

						switch(fi.sci.vt)
						{
							case VarEnum.VT_BSTR:
							case VarEnum.VT_LPSTR:
							case VarEnum.VT_LPWSTR:
							{
								schemaType = "string";
								break;
							}
							case VarEnum.VT_I2:
							case VarEnum.VT_I4:
							case VarEnum.VT_I1:
							case VarEnum.VT_INT:
							{
								schemaType = "integer";
								break;
							}
							case VarEnum.VT_UI1:
							case VarEnum.VT_UI2:
							case VarEnum.VT_UI4:
							case VarEnum.VT_UINT:
							{
								schemaType = "nonNegativeInteger";
								break;
							}
							case VarEnum.VT_I8:
							{
								schemaType = "long";
								break;
							}
							case VarEnum.VT_UI8:
							{
								schemaType = "unsignedLong";
								break;
							}
							case VarEnum.VT_BOOL:
							{
								schemaType = "boolean";
								break;
							}
							case VarEnum.VT_DATE:
							{
								schemaType = "dateTime";
								break;
							}
							default:
							{
								DebugMessages.WriteLine("Untranslated type="+fi.sci.vt);
								break;
							}
						}

						if(schemaType != null)
						{
							XmlSchemaAttribute attr = new XmlSchemaAttribute();
							attr.Name = fi.XmlName;
							attr.SchemaTypeName = new XmlQualifiedName(schemaType,"http://www.w3.org/2001/XMLSchema");

							// Keyed on the combined hashes of the name and the type, so a repeated
							// name/type pair, such as the same column from two providers, is added
							// once and then logged.
							if(Stuff.HashTableAdd(hash,attr.Name.GetHashCode() ^ attr.SchemaTypeName.GetHashCode(),true))
							{
								ct.Attributes.Add(attr);
							}
							else
							{
								DebugMessages.WriteLine(String.Format("ColumnProvider::Values2Xsd(,{0}) already seen {1} {2}",Namespace,attr.Name,attr.SchemaTypeName));
							}
						}
					}
				}
				string sSchema;
				{
					MemoryStream ms = new MemoryStream();
					schema.Write(ms);
					sSchema = Raw.Buf2String(ms.ToArray());
					ms.Close();
				}
				// Adding the dot makes "Music" match "Music.Genre" but not a key such as
				// "MusicX.Genre". Each match is inserted before the first "</xs:complexType>". If
				// that exact prefixed tag is absent, nothing is inserted.
				Namespace += '.';

				foreach(string Name in htXsdAttributeReplacements.Keys)
				{
					if(Name.IndexOf(Namespace)==0)
					{
						int i = sSchema.IndexOf("</xs:complexType>");
						if(i > 0)
						{
							string Rep = (string)htXsdAttributeReplacements[Name];
							sSchema = sSchema.Insert(i,Rep);
						}
					}
				}
				return sSchema;
			}
		}
		/// <summary>
		/// Assigning to the same key in HashtableDuplicateIndex collects the fields into a
		/// collection per namespace, as the cast below relies on. A namespace whose schema throws
		/// is silently left out.
		/// </summary>
		private ArrayList Values2Xsd() 
		{
			HashtableDuplicateIndex htArraySchemaInfos = new HashtableDuplicateIndex();
			foreach(ColumnProvider.FieldInfo fi in FieldInfos)
			{
				htArraySchemaInfos[fi.hi.Namespace] = fi;
			}

			ArrayList al = new ArrayList();
			foreach(string Namespace in htArraySchemaInfos.Keys)
			{
				try
				{
					string Schema = Values2Xsd((ICollection) htArraySchemaInfos[Namespace],Namespace);
					SchemaInfo si = new SchemaInfo(Namespace,Schema);
					al.Add(si);
				}
				catch(Exception)
				{
				}
			}
			return al;
		}
		/// <summary>
		/// Writes one element named after the namespace, with an attribute per titled field.
		/// DateTime values use the RFC1123 "r" pattern; all other values use ToString.
		/// </summary>
		protected static string Values2Xml(ICollection col,string Namespace) 
		{
			XmlTextWriter tw = Stuff.XmlTWCreate();
			tw.WriteStartElement(Namespace);
			{
				foreach(DictionaryEntry de in col)
				{
					object v = de.Value;
					FieldInfo fi = (FieldInfo) de.Key;
					if(fi.Title.Length > 0)
					{
						string s = v.ToString(); 
						if(v.GetType() == typeof(System.DateTime))
						{
							s = String.Format("{0:r}",v);
						}
						tw.WriteAttributeString(fi.XmlName,s);
					}
				}
			}
			tw.WriteEndElement();
			return Stuff.XmlTWClose(ref tw);
		}
		/// <summary>
		/// Groups entries by their field's namespace and returns a DictionaryEntry of (namespace,
		/// XML) for each group. Example: values for Audio "Bit Rate" and Music "Year" produce two
		/// entries, keyed "Audio" and "Music".
		/// </summary>
		public static ICollection Values2Xml(Hashtable Values) 
		{
			HashtableDuplicateIndex htArrayDictionaryEntries = new HashtableDuplicateIndex();
			foreach(DictionaryEntry de in Values)
			{
				object v = de.Value;
				FieldInfo fi = (FieldInfo) de.Key;
				htArrayDictionaryEntries[fi.hi.Namespace] = de;
			}

			ArrayList alMetaData = new ArrayList();
			foreach(string Namespace in htArrayDictionaryEntries.Keys)
			{
				string Xml = Values2Xml((ICollection) htArrayDictionaryEntries[Namespace],Namespace);
				alMetaData.Add(new DictionaryEntry(Namespace,Xml));
			}
			return alMetaData;
		}
	}
}
