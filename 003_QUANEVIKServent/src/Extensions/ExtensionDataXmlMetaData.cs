using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	///<summary>Holds xml meta data about a resource.</summary>
	public class ExtensionDataXmlMetaData : ExtensionDataSelfParse
	{
		/// <summary>The xml string itself.</summary>
		public string xml;

		/// <summary>ID associated with this ExtensionData sub-type</summary>
		public override ExtensionID ID_get(){ return ExtensionID.Vs.Internal.XmlMetaData; }

		/// <summary>Self explanatory.</summary>
		public ExtensionDataXmlMetaData(){}

		/// <summary>Self explanatory.</summary>
		public ExtensionDataXmlMetaData(string xml) { this.xml = xml; }

		/// <summary>Parses the raw data.</summary>
		public void Parse(BufferOffset bo)
		{
			// The whole block is taken as text, with no trimming and no XML check.
			xml = Raw.Buf2String(bo.buffer, bo.offset, bo.size);
		}

		/// <summary>Write to DB, writer, etc...</summary>
		public override string Persist(){ return xml; }

		/// <summary>Create the instance.</ssummary>
		public static IExtensionData Create(BufferOffset bo)
		{ ExtensionDataXmlMetaData ed = new ExtensionDataXmlMetaData(); ed.Parse(bo); return ed; }
	}
}
