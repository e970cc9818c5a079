/*
 * Gathers metadata from the registered extractors and turns their XML output into typed name/value
 * pairs. Schemas merges the schemas of every extractor once, keeping the first schema for a given
 * name, then sorts them. htNameType runs XmlSchemaForm over each schema with a callback that
 * records each field ID's type instead of building controls. ExtractNameValuePairsFromXml walks an
 * XML document, names each attribute by its dotted element path, converts the value with the
 * recorded types and returns ValueInfo items. ValueInfo.Values2Xml can group these back into one
 * XML element per leading name part.
 */
namespace QUANEVIK.Servent.MetaDataStuff
{
    using System;
	using System.Collections;
	using System.Resources;
	using System.Windows.Forms;
	using System.Xml;
	using QUANEVIK.ZALDETOR;
	using QUANEVIK.ZALDETOR.Forms;
	using QUANEVIK.Servent;
	using QUANEVIK.Servent.TransferStuff;
	

	/// <summary>
	/// The file system knower of all
	/// </summary>
	public class MetaDataExtractor
	{
		/// <summary>
		/// Summary description for ValueInfo.
		/// </summary>
		public class ValueInfo
		{
            public static readonly ValueInfo[] aEmpty = new ValueInfo[0];
			public System.Type	t;
			public string		Name;
			public object		Value;
			public bool			SplitWords;
			public int 			MinSubstring;
			public bool			CaseSensitive = false;

			public ValueInfo(System.Type t, string prefix, string Name, object Value, bool SplitWords, int MinSubstring)
			{
				this.t = t;
				// A name without a dot gets the prefix, so prefix "ID3" and name "Title" give
				// "ID3.Title"; a name already holding a dot is kept as it is.
				if (Name.IndexOf(".") == -1)
					Name = prefix + "." + Name;
				this.Name = Name;
				this.Value = Value;	
				this.SplitWords = SplitWords;
				this.MinSubstring  = MinSubstring;
			}

			public override string ToString()
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				sb.Append("<ValueInfo ");
				sb.AppendFormat(" Name=\"{0}\"", Name);
				sb.AppendFormat(" Value=\"{0}\"", Value);
				sb.AppendFormat(" CaseSensitive=\"{0}\"", CaseSensitive);
				sb.AppendFormat(" SplitWords=\"{0}\"", SplitWords);
				sb.AppendFormat(" MinSubstring=\"{0}\"", MinSubstring);
				sb.Append("/>");
				return sb.ToString();
			}
            /// <summary>
            /// Writes one element named Namespace, with an attribute for each value whose name
            /// starts with Namespace plus a dot. The attribute takes the rest of the name; for
            /// example, "FileInfo.Size" under "FileInfo" becomes Size.
            /// </summary>
            static protected string Values2Xml(System.Collections.ICollection col, string Namespace)
            {
                System.Xml.XmlTextWriter    xtw = Stuff.XmlTWCreate();
                string prefix = Namespace + ".";
                xtw.WriteStartElement(Namespace);
                foreach (ValueInfo vi in col)
                    if (vi.Name.Length > 0 && vi.Name.IndexOf(prefix) == 0)
                        xtw.WriteAttributeString(vi.Name.Substring(prefix.Length), vi.Value.ToString());
                xtw.WriteEndElement();
                return Stuff.XmlTWClose(ref xtw);
            }

            static public System.Collections.ICollection Values2Xml(System.Collections.ICollection Values)
            {

                // Each value is assigned under the text before its first dot, and each key is read
                // back below as an ICollection of the values stored under it.
                HashtableDuplicateIndex htTypes = new HashtableDuplicateIndex();
                
                foreach (ValueInfo vi in Values)
                {
                    // A name with no dot gives idx -1 and Substring throws; names built by the
                    // ValueInfo constructor always contain one.
                    int idx = vi.Name.IndexOf('.');
                    string type = vi.Name.Substring(0, idx);
                    htTypes[type] = vi;
                }

                System.Collections.ArrayList alReturn = new System.Collections.ArrayList();
                foreach (string key in htTypes.Keys)
                {
                    string sXml = Values2Xml((ICollection)htTypes[key], key);
                    alReturn.Add(new System.Collections.DictionaryEntry(key, sXml));
                }
                return alReturn;
            }
		}



        #region Extractors 
        /// <summary>
        /// ThreadStatic, so each thread builds its own list on first access.
        /// </summary>
        [ThreadStatic]
        static private ArrayList Extractors_p = null;
        static public  ArrayList Extractors  { get { if (Extractors_p == null) 
                                Extractors_p = new ArrayList(new IExtractor[]{HardCoded.Extractor(), ColumnProvider.Extractor(), ID3Provider.Extractor()});
            return Extractors_p;
        } }
        #endregion

		#region htUniqueNames
		static private Hashtable htSchemas_p = null;
		static public SchemaInfo SchemaInfoFromName(string Name)
		{
            // Reading Schemas fills htSchemas_p as a side effect; an unknown name returns null.
            if (htSchemas_p == null) {SchemaInfo[] s = Schemas;}
			return (SchemaInfo)htSchemas_p[Name];
		}
		#endregion

		#region Schemas

		static private SchemaInfo[] Schemas_p = null;
		static public SchemaInfo[] Schemas
		{
			get 
			{
				if (Schemas_p == null)
				{
					// Created before the merge loop, so SchemaInfoFromName looks names up in the
					// same table the merge fills.
					htSchemas_p = new Hashtable();

					ArrayList alSchemas = new ArrayList();
					foreach (IExtractor e in Extractors)
						foreach (SchemaInfo si in e.Schemas)
							if (!htSchemas_p.Contains(si.Name))
							{
								htSchemas_p[si.Name] = si;
								alSchemas.Add(si);
							}

					// Ordering comes from SchemaInfo's own comparison.
					alSchemas.Sort();
					Schemas_p = (SchemaInfo[])alSchemas.ToArray(typeof(SchemaInfo));
				}

				return Schemas_p; 
			}
		}
		#endregion

		#region htNameType
        static private Hashtable htNameType_p = null;
		static public Hashtable htNameType
		{
            get 
            { 
                // Filled as a side effect of CreateForm calling CreateWhatever for each field; the
                // forms themselves are discarded.
                if (htNameType_p == null) 
                {
                    htNameType_p = new Hashtable();
		            foreach (SchemaInfo si in Schemas) // grabbing htNameType
                    {
                        XmlSchemaForm x = new XmlSchemaForm(si.xs);
                        x.dCreateWhatever = new FormStuff.DCreateWhatever(CreateWhatever);
                        x.CreateForm();
                    }
                }

                return htNameType_p;
            }
		}

        /// <summary>
        /// One placeholder returned for every field, since only the type bookkeeping matters.
        /// </summary>
        static Control cJunk = new Label();
        static private Control CreateWhatever(Control cParent, string ID, string name, Type t, object options, object val, bool Enabled, int x, ref int y)
        {
            // Maps the field ID to its type; HashTableAdd decides what a repeated ID does.
            Stuff.HashTableAdd(htNameType_p, ID, t);
            return cJunk;
        }


        static public ValueInfo[] ExtractNameValuePairsFromXml(string Key, string Xml)
        {
            ArrayList valueInfos = null;

            // LoadXml throws on malformed text, and nothing here catches that. If no attribute is
            // found, valueInfos stays null and the shared empty array is returned.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Xml);
            Grab(doc.DocumentElement, "", ref valueInfos);
            if (valueInfos != null)
            {
                return (ValueInfo[])valueInfos.ToArray(typeof(ValueInfo));
            }
            return ValueInfo.aEmpty;
        }

        static protected void Grab(XmlNode n, string prefix, ref ArrayList a)
        {
            Hashtable ht = htNameType;
            // Builds the dotted path: root FileInfo with attribute Size gives n1 =
            // "FileInfo.Size", which is looked up in htNameType.
            prefix = (prefix.Length > 0 ? prefix + "." + n.Name : n.Name);

            foreach (XmlAttribute xa in n.Attributes)
                {
                string n1 = string.Format("{0}.{1}", prefix, xa.Name);
                Type t = (Type)Stuff.HashTableFind(ht, n1, null);
                object val = xa.Value;
                // Strings and unknown names keep the raw text, and other recorded types go through
                // Convert.ChangeType. A value that fails conversion is logged and skipped by the
                // continue, so it never reaches the list.
                if (t != null && typeof(string) != t) 
                    try {
                        val = Convert.ChangeType(xa.Value, t);
                    } 
                    catch (Exception ex) 
                    {
                        DebugMessages.WriteException(ex);
                        continue;
                    }
                // Prefix and bare attribute name are passed separately, and the ValueInfo
                // constructor joins them into the same dotted name.
                Stuff.ArrayListAdd(ref a, new MetaDataExtractor.ValueInfo(t, prefix, xa.Name, val, false, 0));
            }

            // Recurses only into element children, so text and comment nodes are ignored.
            foreach (XmlNode x in n.ChildNodes)
                if (x.NodeType == XmlNodeType.Element)
                    Grab(x, prefix, ref a);
        }


        #endregion

        /// <summary>
        /// Compiled calls exist only when DEBUG is defined. A null transfer is passed, so an
        /// extractor that dereferences it throws, and the catch ends the whole run.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static public void Test(string Filename)
        {
            try
            {
                DebugMessages.WriteLine(string.Format("Extracting Info for {0}", Filename));
                foreach (IExtractor e in Extractors)
                {
                    DebugMessages.WriteLine("Running Extractor " + e.Name);
                    foreach (System.Collections.DictionaryEntry de in e.Extract(null, Filename))
                        DebugMessages.WriteLine(de.Key.ToString() + "\n" + de.Value.ToString());
                }
            } 
            catch (Exception ex)
            {
                DebugMessages.WriteException(ex);
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        static public void Test()
        {
            string[] filenames = new string[]{
                @"c:\documents and settings\someuser\local settings\application data\swapper\shared\wolfgang amadeus mozart - solitudes - classical relaxation - meditation - vol. 10 - concerto for flute and harp (andantino).mp3",
                @"c:\documents and settings\someuser\local settings\application data\swapper\shared\wolfgang amadeus mozart - solitudes - classical relaxation - meditation - vol. 10 - concerto for flute and harp (andantino).mp3",
                @"C:\Documents and Settings\someuser\My Documents\My Pictures\Washington Models\IM006097.JPG",
                @"C:\Documents and Settings\someuser\My Documents\My Pictures\005_2A.JPG",
                @"C:\Documents and Settings\someuser\My Documents\My Music\Armand van Helden vs Stardust- the music sounds better with u don't even know me.mp3",
            };
            foreach (string filename in filenames)
            {
            }
        }
	}
}
