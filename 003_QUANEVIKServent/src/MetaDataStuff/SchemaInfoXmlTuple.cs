/*
 * Pairs a SchemaInfo with an XML string; both fields are readonly and set only by the constructor.
 */
using QUANEVIK.ZALDETOR;
using System.Xml;

namespace QUANEVIK.Servent.MetaDataStuff
{
	public class SchemaInfoXmlTuple {
		public readonly SchemaInfo si;
		public readonly string Xml;
		public SchemaInfoXmlTuple(SchemaInfo si, string Xml) {
			this.si=si;
			this.Xml=Xml;
		}
	}
}
