using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	///<summary>Used to hold and query a resource using Xml.</summary>
	public class ExtensionDataXmlQuery : ExtensionDataSelfParse
	{
		/// <summary>The searching or reply xml.</summary>
		public string xml;

		/// <summary>ID associated with this ExtensionData sub-type</summary>
		public override ExtensionID ID_get() { return ExtensionID.Vs.Swapper.XmlQuery; }

		/// <summary>Self explanatory.</summary>
		public ExtensionDataXmlQuery(){}

		/// <summary>Self explanatory.</summary>
		public ExtensionDataXmlQuery(string xml) { this.xml = Stuff.XMLKillJunk(xml); }

		/// <summary>Parses the raw data.</summary>
		public void Parse(BufferOffset bo)
		{
			// Unlike the string constructor, raw data is not passed through XMLKillJunk.
			xml = Raw.Buf2String(bo.buffer, bo.offset, bo.size);
		}

		/// <summary>Write to DB, writer, etc...</summary>
		public override string Persist(){ return xml; }

		/// <summary>Create the instance.</ssummary>
		public static IExtensionData Create(BufferOffset bo)
		{ ExtensionDataXmlQuery eds = new ExtensionDataXmlQuery(); eds.Parse(bo); return eds; }
	}
}
