/*
 * Wraps ID3 as an extractor named "ID3" that offers no schemas of its own. Extract reads the tag
 * from the file path rather than from the transfer. It returns one "ID3" entry holding the tag's
 * XML, or the shared empty list when the file has no valid tag.
 */
namespace QUANEVIK.Servent.MetaDataStuff
{
    using System.Collections;
    using System.Resources;
    using System.Xml;
    using QUANEVIK.ZALDETOR;
    using QUANEVIK.Servent;
    using QUANEVIK.Servent.TransferStuff;

	/// <summary>
	/// Summary description for ID3Provider.
	/// </summary>
	public class ID3Provider : IExtractor
	{
        static private ID3Provider Instance = new ID3Provider();
        #region IExtractor Members

        public string Name
        {
            get { return "ID3"; }
        }

        public ICollection Extract(Transfer t, string Filename)
        {
            ID3 id3 = ID3.Create(Filename);
            if (id3 == null)
                return Stuff.Ks.alEmpty;
            return new object[]{new System.Collections.DictionaryEntry("ID3", id3.Xml)};
        }

        static public ID3Provider   Extractor()
        {
            return Instance;
        }

        public SchemaInfo[] Schemas
        {
            get
            {
                return SchemaInfo.aEmpty;
            }
        }

        #endregion
    }
}
