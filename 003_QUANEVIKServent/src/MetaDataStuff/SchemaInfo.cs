using System;
using System.Collections;
using System.Text.RegularExpressions;
using HardCoded = QUANEVIK.Servent.MetaDataStuff.HardCoded;
using System.Xml.Schema;
using QUANEVIK.ZALDETOR;
using C1.C1Zip;
using System.IO;
using System.Windows.Forms;

namespace QUANEVIK.Servent.MetaDataStuff
{
	/// <summary>
	/// Summary description for SchemaInfo.
	/// </summary>
	public class SchemaInfo : IComparable {
		/// <summary>
		/// Schema name this entry was built from; also the key used to look up its SchemaMeta
		/// lazily.
		/// </summary>
		public readonly string Name;
		public readonly string Xsd;
		public readonly XmlSchema xs;
		public SchemaMeta sm { get {
			// Looked up on first use; an unknown name yields the shared NotPresent defaults rather
			// than null, and that default is cached too.
			if (null==sm_p) sm_p=SchemaMetaList.schemaMetaList.FindByName(Name);
			return sm_p;
		}}
		private SchemaMeta sm_p = null;
		public SchemaInfo(string Name, string Xsd) {
			this.Name=Name;
			this.Xsd=Xsd;

			DebugMessages.WriteBlock(Name, Xsd);
			// The schema is parsed from the XSD text and must compile here, so a bad schema fails
			// at construction instead of at first use.
			xs=XmlSchema.Read(Raw.Buf2Stream(Raw.String2Buf(Xsd), false), null);
			try {xs.Compile(null);}
			catch (Exception ex) {
				DebugMessages.WriteException(ex, string.Format("Problem compiling schema {0}", Name));
				// The compile failure is logged with the schema name and then rethrown, so
				// construction still fails.
				throw ex;
			}
		}
		public int CompareTo(Object o) {
			// Only another SchemaInfo can be compared; null or any other type throws rather than
			// sorting first or last.
			if (! (o is SchemaInfo) || null == o) throw new ArgumentException(string.Format("SchemaInfo::CompareTo failed.  o is type {0}", null == o ? "null" : o.GetType().ToString()));
			SchemaInfo si=(SchemaInfo)o;
			// Ordering is by Name alone, using the current culture's string comparison.
			return Name.CompareTo(si.Name);
		}
		//----------------------------
		public static readonly SchemaInfo[] aEmpty=new SchemaInfo[]{};
	
		//----------------------------
		public class SchemaMeta {
			/// <summary>
			/// Each setting starts at its NotPresent default, so a SchemaMeta built with no row
			/// acts like a schema missing from the table.
			/// </summary>
			public string Name=SchemaMeta.Vs.NotPresent.Name;
			//NOTE: naming convention Vs (values used in schema) NotPresent (it not present in SchemaMetas.xml) 

			public bool UserEditable=SchemaMeta.Vs.NotPresent.UserEditable;
			public bool Transmit=SchemaMeta.Vs.NotPresent.Transmit;
			public bool Index=SchemaMeta.Vs.NotPresent.Index;
			public string MimeExpression=SchemaMeta.Vs.NotPresent.MimeExpression;
			public string Extensions=SchemaMeta.Vs.NotPresent.Extensions;
			private string ExtensionPattern;
			public string SearchCategories=SchemaMeta.Vs.NotPresent.SearchCategories;
			public class Vs {
				public const string CategoryAll="*";
				public class NotPresent {
					public static string Name="";
					public static bool Transmit=false;
					public static bool Index=false;
					public static bool UserEditable=false;
					public static string MimeExpression="*/*";
					public static string Extensions="";
					public static string SearchCategories="";
					/// <summary>
					/// Shared fallback returned for names not in the table; its static constructor
					/// runs Init so its MIME regex is built before use.
					/// </summary>
					public static SchemaMeta sm=new SchemaMeta( );

					static NotPresent( ) {
						sm.Init( );
					}
				}
			}
			protected Regex rMime=null;
			protected Regex rExt=null;

			public SchemaMeta( ) {}
			/// <summary>
			/// Any null column in the row falls back to the matching NotPresent default instead of
			/// throwing.
			/// </summary>
			public SchemaMeta(SchemaMetas.SchemaMetaRow r) {
				Name=r.IsNameNull( ) ? SchemaMeta.Vs.NotPresent.Name : r.Name;
				UserEditable=r.IsUserEditableNull( ) ? SchemaMeta.Vs.NotPresent.UserEditable : r.UserEditable;
				Transmit=r.IsTransmitNull( ) ? SchemaMeta.Vs.NotPresent.Transmit : r.Transmit;
				Index=r.IsIndexNull( ) ? SchemaMeta.Vs.NotPresent.Index : r.Index;
				MimeExpression=r.IsMimeExpressionNull( ) ? SchemaMeta.Vs.NotPresent.MimeExpression : r.MimeExpression;
				this.Extensions=r.IsExtensionsNull( ) ? SchemaMeta.Vs.NotPresent.Extensions :  r.Extensions;
				SearchCategories=r.IsSearchCategoriesNull( ) ? SchemaMeta.Vs.NotPresent.SearchCategories :  r.SearchCategories;

				// Init must follow the field assignments because it builds the regexes from
				// MimeExpression and Extensions.
				Init( );
			}
			public void Init( ) {
				rMime=Stuff.RegexCommon.MimeExpression2Regex(MimeExpression);
				string[] aExtensions=Extensions.Split(';');
				// An empty Extensions string leaves rExt null, so no extension can ever match;
				// Split alone would still give one empty entry.
				if (Extensions.Length>0 && aExtensions.Length>0) {
					// Each extension is escaped so a dot matches only a literal dot. For
					// ".mp3;.ogg" the pattern becomes "(\.mp3)|(\.ogg)".
					for (int n=0; n<aExtensions.Length; n++) aExtensions[n]=Regex.Escape(aExtensions[n]);
					ExtensionPattern=Format.List(aExtensions, "|", "({0})");
					rExt=new Regex(ExtensionPattern, RegexOptions.IgnoreCase|RegexOptions.Compiled);
				}
			}
			public bool Relevant(string Filename) {
				string Extension=Path.GetExtension(Filename);
				string mime=ContentTypeStuff.ContentTypeFromExtension(Extension);
				return Relevant(Extension, mime);
			}
			public bool Relevant(string extension, string mime) {
				// A MIME match, or no MIME regex at all, is enough; the extension test is only
				// reached when the MIME type fails.
				bool zMimeOk=null==rMime || rMime.IsMatch(mime);
				if (zMimeOk) return true;
				bool zExtOk=null!=rExt && rExt.IsMatch(extension);
				return zExtOk;				
			}
		}
		//--------------------------
		public class SchemaMetaList {
			static protected SchemaMetaList schemaMetaList_p=null;
			public static SchemaMetaList schemaMetaList { get {
				// The table is loaded once; if loading throws, the error is logged, the property
				// returns null, and the next access tries again.
				if (null==schemaMetaList_p) try {
					SchemaMetaList tmp=new SchemaMetaList( );
					tmp.Load(Stuff.ResourceObjectOrFile2Filename(HardCoded.r, "SchemaMetas.xml"));
					// Assigned only after Load returns, so a half-built list is never published.
					schemaMetaList_p=tmp;}
				catch (Exception ex) {DebugMessages.WriteException(ex); }
				return schemaMetaList_p;
			}}
			public Hashtable htByName=new Hashtable();
			/// <summary>
			/// A missing name returns the NotPresent default rather than null.
			/// </summary>
			public SchemaMeta FindByName(string Name) {return (SchemaMeta)Stuff.HashTableFind(htByName, Name, SchemaMeta.Vs.NotPresent.sm); }
			public void Load(string Filename) {
				try {
					int t0=Environment.TickCount;
					SchemaMetas dbSchemaMetas=new SchemaMetas();
					dbSchemaMetas.ReadXml(Filename);
					SchemaMetas.SchemaMetaDataTable SchemaMeta=dbSchemaMetas.SchemaMeta;
					DebugMessages.WriteFormat("SCHEMAMETAS::dbload = {0}ms loaded {1} rows", Environment.TickCount-t0, SchemaMeta.Rows.Count);

					// Reloading replaces earlier entries; a later row with the same Name goes
					// through HashTableAdd.
					htByName.Clear();
					foreach (SchemaMetas.SchemaMetaRow r in SchemaMeta.Rows) {
						SchemaMeta sm=new SchemaMeta(r);
						Stuff.HashTableAdd(htByName, sm.Name, sm);
					}
				}
				catch (Exception ex) {DebugMessages.WriteException(ex);}	
			}
		}
		//-----------------------------------------------------------
		// return the options for the enumeration that was constructed by iterating over the string Name				
		public static IList GetEnumerationOptions(XmlSchema xs, string Name){
			try {
				//WARNING: depends on IDs that are member of form, or IDs created by the form will cause conflict
				GetOptions getOptions = new GetOptions(Name);
				// The form is built only for its callbacks; every control request goes to
				// GetOptions, which records the options for the matching ID.
				QUANEVIK.ZALDETOR.Forms.XmlSchemaForm f = new QUANEVIK.ZALDETOR.Forms.XmlSchemaForm(xs);
				f.dCreateWhatever = new QUANEVIK.ZALDETOR.Forms.FormStuff.DCreateWhatever(getOptions.CreateWhatever);
				int y=0;
				f.CreateForm(null /* cParent */, 0 /* x */, ref y);
				// If no control had that ID, options is still null and the cast returns null, not
				// an empty list.
				return (IList)getOptions.options;
			}
			catch (Exception ex){DebugMessages.WriteException(ex);}
			// Returned only when building the form throws.
			return Stuff.Ks.alEmpty;
		}
		/// Value might be a number and a bunch of space.
		/// Overriding List might be a collection of numbers and a text.
		/// In this case, if there is a number match, the overriding text is returned.
		/// MatchingCase flag might be case sensitive or not.
		/// If Value does not Match an option, then MissingValue is returned.
		public static string ParseOption(IList options, bool CaseInsensitive, string Value, string MissingValue) {
			try {			
				// An empty option list never matches, so MissingValue comes back at once.
				if (0==options.Count) return MissingValue;

				//Try direct match.  Must try matches before anything else, because the number may refer to the 2nd item in the list,
				//but the user might mean the string which is in the first position. 
				Regex r=new Regex("^" + Regex.Escape(Value) + "$", CaseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None);
				foreach (string option in options)
					if (r.IsMatch(option)) return option;    //exit!

				//Try number match
				string[] numbers=Stuff.RegexMatches(Value, rGetNum, false);
				// A number is treated as an index only when Value holds exactly one run of digits;
				// "2" or "no. 2" qualify, "2 or 3" does not.
				if (1==numbers.Length) {
					int i = Stuff.ParseInt32(numbers[0], 0);
					if (i>=0 && i<options.Count) {
						foreach (string option in options) {
							numbers=Stuff.RegexMatches(option, rGetNum, false);
							// If any option text contains that number itself, the number is
							// ambiguous and MissingValue is returned. The fallback i+1 keeps
							// unparsable text from matching.
							foreach (string number in numbers) if (Stuff.ParseInt32(number, i+1)==i) return MissingValue;
						}
						//if you get past those loops, there are no matches... return the answer
						return (string)options[i];  //exit!
					}
				}
			}
			catch (Exception ex) {DebugMessages.WriteException(ex);}
			return MissingValue;
		}	
		static readonly Regex rGetNum=new Regex(@"(\d+)", RegexOptions.Compiled);

		class GetOptions {
			private readonly string ID;
			public object options=null;
			public GetOptions(string ID) {this.ID=ID; }
			/// <summary>
			/// Fits the form's control-factory delegate; it only records the options passed for the
			/// wanted ID.
			/// </summary>
			public Control CreateWhatever(Control cParent, /* behavior parameters */ string ID, string name, Type t, object options, object val, bool Enabled /* determines if readonly*/, int x, ref int y) {
				if (this.ID==ID) this.options=options;
				return null;  //this is ignored!
			}
		}
	}
}
