using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;
using System.Windows.Forms;
using C1.C1Zip;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions {
	#region ExtensionDataMorpheusMetadata

	/// <summary>
	/// ExtensionDataMorpheusMetadata result class for the morpheus's SearchRequest extension from QHD
	/// This one is REALLY important as it converts this into the correct QHF output.
	/// </summary>
	public class ExtensionDataMorpheusMetadata : ExtensionDataBinary {
		/* Prefix comes from QHR
		 * 
		 * 
		 * How this extension works is that it will actually contain an XML extension that has a format 
		 * similar to the following:
			<y>		
				<k>	
					<l m="Title" n="(Title I)  electric shiver" />		
					<l m="Description" n="[VNV NATION SINGLES COLLECTION -1999]" />		
				</k>
			</y>
			<y>		
				<k>	
					<l m="Title" n="electric shiver" />		
					<l m="Artist" n="vnv nation" />		
					<l m="Album" n="forever" />		
					<l m="Release Year" n="2004" />		
					<l m="Description" n="Big House Records / Credit Card" />		
				</k>
			</y>
 
		 Essentially, with this extension all we have to do is parse the XML and create a new extension of form
		 S:XmlMetaData, which is in reality another XML-based extension, this time with the next type of 
		 XML. This is where we will parse out what the host is really telling us:

		<Audio Bit_Rate="131072" Duration="245" /> 

		<Summary Comments="[VNV NATION SINGLES COLLECTION -1999]" Title="(Title I)  electric shiver" />
		<Music Artist="vnv nation" Album_Title="forever" Year="2004" />
		*/

		// Allows people to look up our extension
		public override ExtensionID ID_get()
			{ return ExtensionID.Vs.Morpheus.Metadata; }

		/// <summary>
		/// A prefix we'll throw away
		/// </summary>
		public const string Prefix = "s:xml:";

		/// <summary>
		/// Creation routine for this extension
		/// </summary>
		/// <param name="bo">The input offset-buffer</param>
		/// <returns>The created IExtensionData, or null if it could not be parsed</returns>
		public static IExtensionData Create(BufferOffset bo) {			
			ExtensionDataMorpheusMetadata edm = null;
			try {
				// The prefix bytes are skipped by length alone, without checking that they match;
				// a buffer shorter than the prefix leads to an exception caught below.
				string Xml = Raw.Buf2String(bo.buffer, bo.offset + Prefix.Length, bo.size - Prefix.Length, null);
				edm = new ExtensionDataMorpheusMetadata(bo, Xml);
			} catch (Exception e) {
				DebugMessages.WriteException(e);
			}
			return edm;
		}

		/// <summary>
		/// Constructor and parser
		/// </summary>
		/// <param name="boRawData">The raw packet, what generated this thing</param>
		/// <param name="Xml">The XmlText that this extension is supposed to contain</param>
		public ExtensionDataMorpheusMetadata(BufferOffset boRawData, string Xml) {
			this.boRawData = boRawData;
			XmlDocument xml = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while loading.
			xml.XmlResolver = null;
			// A malformed document throws here and Create returns null.
			xml.LoadXml(Xml);
			XmlNode xn = xml.DocumentElement;
		
			XmlTextWriter twAudio = null;
			XmlTextWriter twMusic = null;
			XmlTextWriter twSummary = null;

			// Any other root name produces no output extensions, but the object is still created.
			if (xn.Name == "y") {
				XmlNode xnList = null;
				foreach(XmlNode xnChildren in xn.ChildNodes) {
					// Only the first "k" under the root is read; later "k" elements and a second
					// "y" are ignored.
					if (xnChildren.Name == "k") { 
						xnList = xnChildren;
						break;
					}
				}
				if (xnList != null)
				foreach(XmlNode xnChildren in xnList.ChildNodes) {
					if (xnChildren.Name == "l") { 
						string attr = Configuration.GetAttr(xnChildren, "m");
						string data = Configuration.GetAttr(xnChildren, "n");
						if (data != null)
							data = data.Trim();
						// Empty or whitespace values are skipped, so no group element is opened
						// for a field that has no data.
						if (Stuff.StringHasNoData(data))
							continue;
						switch (attr) {
							case "Title":
								// Each writer is opened on first use only, so repeated keys add
								// attributes to the same element; a repeated key writes the same
								// attribute name twice.
								CreateWriter(ref twSummary, "Summary");
								twSummary.WriteAttributeString("Title", data);
								break;
							case "Description":
								CreateWriter(ref twSummary, "Summary");
								twSummary.WriteAttributeString("Comments", data);
								break;
							case "Artist":
								CreateWriter(ref twMusic, "Music");
								twMusic.WriteAttributeString("Artist", data);
								break;
							case "Album":
								CreateWriter(ref twMusic, "Music");
								twMusic.WriteAttributeString("Album_Title", data);
								break;
							case "Release Year":
								CreateWriter(ref twMusic, "Music");
								twMusic.WriteAttributeString("Year", data);
								break;
							case "Length":
								string [] Matches = Stuff.RegexMatches(data, rTime, false);
								// Only a minutes:seconds pair is accepted; anything else drops the
								// length but keeps the other fields.
								if (Matches.Length != 2)
									continue;
								CreateWriter(ref twAudio, "Audio");
								// Convert to seconds.
								int time = 60 * Convert.ToInt32(Matches[0]) + Convert.ToInt32(Matches[1]);
								twAudio.WriteAttributeString("Duration", time.ToString());
								break;
							case "Bitrate":
								CreateWriter(ref twAudio, "Audio");
								// Convert to bps.
								int br = 1024 * Convert.ToInt32(data);
								twAudio.WriteAttributeString("Bit_Rate", br.ToString());
								break;
						}
					}
				}
			}

			// Build extensions to our morpheus metadata extension stuff
			CreateAndAddRealExtension(OutputExtensions, twSummary);
			CreateAndAddRealExtension(OutputExtensions, twAudio);
			CreateAndAddRealExtension(OutputExtensions, twMusic);
		}

		/// <summary>
		/// Creates the extension of type E:GGEP, embeds an Xml extension, S:XmlMetaData
		/// and adds it to the list
		/// </summary>
		/// <param name="a">The ArrayList to add the extension to</param>
		/// <param name="tw">The Xml surrogate stream to "squish" in</param>
		private void CreateAndAddRealExtension(ArrayList a, XmlTextWriter tw) {
			if (tw != null) {
				// The root element is still open from CreateWriter and must be closed before the
				// text is taken.
				tw.WriteEndElement();
				string xml = Stuff.XmlTWClose(ref tw);
				DebugMessages.WriteLine(xml);
				// Create a new XmlMetadata extension.
				IExtensionData xmd = new ExtensionDataXmlMetaData(xml);
				// Wrap it into a GGEP container.
				ExtensionGGEP ggep = (ExtensionGGEP)ExtensionGGEP.Create(xmd, "QHFile");
				// The identifier is set after creation, overriding whatever Create assigned.
				ggep.ID_p = ExtensionID.Vs.Internal.XmlMetaData;
				// Add it to the list.
				a.Add(ggep);
			}
		}

		/// <summary>
		/// Creates an XmlTextWriter for our temporary meta routines above (i.e., CreateAndAddRealExtension)
		/// </summary>
		/// <param name="tw">Data to fill in</param>
		/// <param name="Name">The root element's name</param>
		private void CreateWriter(ref XmlTextWriter tw, string Name) {
			// The ref lets the caller's variable keep the writer, so later calls reuse it instead
			// of starting a second root.
			if (tw == null) {
				tw = Stuff.XmlTWCreate();
				tw.WriteStartElement(Name);
			}
		}
	

		/// <summary>
		/// Holds the outputted extensions
		/// </summary>
		public readonly ArrayList OutputExtensions = new ArrayList();

		/// <summary>
		/// A simple time match regex, for %d:%d, which we use
		/// for parsing Morpheus's data.
		/// </summary>
		protected static readonly Regex rTime = new Regex(@"(\d+):(\d+)", RegexOptions.Compiled);
	}

	#endregion

}
