/*
 * Reads an XSD schema from a string and takes the enumeration options of the schema item named by
 * ID. Translate2 then rewrites each registered field in a hashtable through those options.
 */
using System.Collections;
using System.Xml.Serialization;
using System.Xml.Schema;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.MetaDataStuff
{
	internal class TranslateStringToEnum : TranslateBase
	{
		readonly IList options;

		public TranslateStringToEnum(string Xsd, string ID, params string[] Fids )
		{
			XmlSchema schema = XmlSchema.Read(Stuff.String2Stream(Xsd),null);
			options = SchemaInfo.GetEnumerationOptions(schema,ID);
			foreach(string f in Fids)
				Stuff.HashTableAdd(htFids,f,true);
		}

		protected override void Translate2(object f, Hashtable ht)
		{
			object o = ht[f];
			string s = o.ToString();
			// The stored value is parsed against the options as text, passing true and "255". This
			// needs a non-null entry for f in ht, because ToString is called on it.
			string tvs = SchemaInfo.ParseOption(options,true,s,"255");
			ht[f] = tvs;
		}
	}
}
