/*
 * Supplies the built-in FileInfo metadata and the schemas stored as embedded resources. Extract
 * returns a single entry keyed "FileInfo" whose value is an XML element that FileInfoXml builds
 * from the transfer's local name, length and URN. Schemas reads a comma-separated "Keys" string
 * from the resource manager and loads the XSD text named by each key. It keeps those that parse
 * and caches the result in a static array on first use. Extractor hands out one lazily created
 * instance.
 */
namespace QUANEVIK.Servent.MetaDataStuff
{
    using System;
    using System.Reflection;
    using System.Resources;
    using System.Xml;
    using QUANEVIK.ZALDETOR;
    using QUANEVIK.Servent;
    using QUANEVIK.Servent.TransferStuff;

	/// <summary>
	/// Summary description for HardCoded.
	/// </summary>
	public class HardCoded : IExtractor
	{
		/// <summary>
		/// Created on the first call to Extractor and reused after that.
		/// </summary>
		private static      HardCoded Extractor_p = null;
		public  static      HardCoded Extractor()
		{
            if (Extractor_p == null)
                Extractor_p = new HardCoded();
            return Extractor_p;
		}

		#region IExtractor Members

		public string Name	
		{
			get
			{
				return "HardCoded";
			}
		}

        /// <summary>
        /// Resource set holding the Keys list and one XSD string per key.
        /// </summary>
        static public ResourceManager r = new ResourceManager("QUANEVIK.Servent.HardCodedSchemas", 
                                                Assembly.GetExecutingAssembly());
        private static SchemaInfo[] Schemas_p = null;

		public System.Collections.ICollection Extract(Transfer t, string Filename)
		{
			// The data comes only from t, which FileInfoXml dereferences; Filename plays no part
			// here.
			object[] ret = new object[]{new System.Collections.DictionaryEntry("FileInfo", FileInfoXml(t))};
			return ret;
		}

        public SchemaInfo[]  Schemas
        {
            get 
            {
                // Built once, so a key whose XSD failed to parse stays left out for the life of
                // the cached array.
                if (Schemas_p == null)
                {
                    System.Collections.ArrayList alSchemas = new System.Collections.ArrayList();
                    string keys = r.GetString("Keys");
                    // If GetString yields null for Keys, no schemas are added and the result is an
                    // empty array.
                    if (keys != null)
                        Add(alSchemas, keys.Split(','));
                    Schemas_p = (SchemaInfo[])alSchemas.ToArray(typeof(SchemaInfo));
                }
    
                return Schemas_p; 
            }
		}

        protected void Add(System.Collections.ArrayList a, string[] keys)
        {
            foreach (string key in keys)
            {
                string sXSD = null;
                try
                {
                    sXSD = r.GetString(key);
                    // Parsed only to prove the text is valid XSD; the parsed schema is discarded
                    // and SchemaInfo keeps the raw text.
                    System.Xml.Schema.XmlSchema.Read(Stuff.String2Stream(sXSD), null);
                    SchemaInfo si = new SchemaInfo(key, sXSD);
                    a.Add(si);
                }
                catch (Exception ex)
                {
                    // A bad or missing entry is logged and skipped, so one broken key does not
                    // drop the others.
                    DebugMessages.WriteException(ex, string.Format("Problem reading XSD {0}", key));
                    if (sXSD != null)
                        DebugMessages.WriteBlock("BAD XSD", sXSD);
                }
            }
        }

		#endregion

        static public string FileInfoXml(Transfer t)
        {
            // A null URN is passed on as null, which makes the URN attribute be left out.
            return FileInfoXml(t.FileNameLocal, t.Length, (t.URN != null ? t.URN.Persist() : null));
        }
        static public string FileInfoXml(string Filename, long Size, string URN)
        {
            XmlTextWriter xtw = Stuff.XmlTWCreate();
            xtw.WriteStartDocument();
            xtw.WriteStartElement("FileInfo");
            xtw.WriteAttributeString("Name", Filename);
            xtw.WriteAttributeString("Size", Size.ToString());

            // Mime is derived from the extension: a name ending in ".mp3" passes ".mp3", and a
            // name with no extension passes an empty string.
            string sExtension = System.IO.Path.GetExtension(Filename);
            xtw.WriteAttributeString("Mime", ContentTypeStuff.ContentTypeFromExtension(sExtension));
            xtw.WriteAttributeString("Extension", sExtension);

            if (URN != null)
                xtw.WriteAttributeString("URN", URN);
            xtw.WriteEndElement();
            xtw.WriteEndDocument();
            return Stuff.XmlTWClose(ref xtw);
        }               
    }
}
