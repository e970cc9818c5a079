using System;
using System.Xml.Serialization;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// XML-serialized version record; the two version strings must parse as System.Version or the v
	/// and vForcedUpgrade getters throw.
	/// </summary>
	[ Serializable ]
	public class Versioning
	{
		/// <summary>
		/// Defaults to all zeros so a missing element compares lower than any real version.
		/// </summary>
		public string version = "0.0.0.0";
		public string versionForcedUpgrade = "0.0.0.0";
		public string Description;
		public string URLVersionHistory;
		public string URLUpgrade;

		private static XmlSerializer Serializer_p = null;
		private static XmlSerializer Serializer
		{
			get
			{
				// Thread Safety: Benign race condition allows XmlSerializer to be
				// created once.  We cannot be certain that the XmlSerializer is
				// thread safe, but per the description at
				// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/frlrfsystemxmlserializationxmlserializerclasstopic.asp
				// - "Static methods are thread safe"   Whether the serializer we have
				// constructed is going to incur a problem due to multithreading is unknown,
				// but it is very unlikely, has been coded though, and doesn't seem
				// to be an issue thus far.

				if (Serializer_p == null)
				{
					// On failure Serializer_p stays null, so construction is retried on the next
					// access and Create fails with a null reference.
					try
					{
						int tc = Environment.TickCount;
						Serializer_p = new XmlSerializer(typeof(Versioning));
						DebugMessages.WriteFormat("VERSIONING: {0}",
							Environment.TickCount - tc);
					}
					catch (System.Exception ex)
					{
						DebugMessages.WriteException(ex);
					}
				}

				return Serializer_p;
			}
		}

		[XmlIgnore]
		public Version v
		{
			// A new Version is parsed on every access; a malformed string throws here, not during
			// deserialization.
			get { return new Version(version); }
		}

		[XmlIgnore]
		public Version vForcedUpgrade
		{
			get { return new Version(versionForcedUpgrade); }
		}

		public static Versioning Create(string s)
		{
			return (Versioning)Serializer.Deserialize(Raw.Buf2Stream(Raw.String2Buf(s), false));
		}
	}
}
