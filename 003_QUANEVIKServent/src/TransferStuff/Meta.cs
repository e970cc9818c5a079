/*
 * Name-and-value pair serialized with Name as an XML attribute and Data as element text.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace QUANEVIK.Servent.TransferStuff
{
	[System.Serializable]
	public class Meta
	{
		[XmlAttribute]
		public string Name;
		[XmlText]
		public string Data;

		public Meta()
		{
		}
		public Meta(string Name, string Data)
		{
			this.Name=Name;
			this.Data=Data;
		}
	}
}
