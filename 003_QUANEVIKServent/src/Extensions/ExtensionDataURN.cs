using System;
using System.Text.RegularExpressions;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	///<summary>Urn's are used to specify resources. It is a simple way to denote
	///a resource for placing on a network and or identifying a resource.</summary>
	public class ExtensionDataURN : ExtensionDataSelfParse
	{
		/// <summary>The class of URN this one belong to.</summary>
		public string Type;

		/// <summary>Encoded in "Type" type format.</summary>
		public byte[] Data;

		/// <summary>
		/// The type and the data are each captured as word characters; the second colon is
		/// optional.
		/// </summary>
		protected static Regex rURN = new Regex("urn:(\\w*):?(\\w*)", RegexOptions.Compiled);

		/// <summary> Works on object value.</summary
		public override int GetHashCode()
		{ return (Type == null ? 0 : Type.GetHashCode()) ^ HashCodes.GetHashCode(Data); }

		/// <summary> Works on object value.</summary
		public override bool Equals(object o)
		{
			// Equality compares Type by value and Data by content, which matches GetHashCode.
			if (this == o)
				return true;
			if (o == null || (!(o is ExtensionDataURN)))
				return false;
			ExtensionDataURN urn = (ExtensionDataURN)o;
			return Type == urn.Type && Raw.ArrayCmp(Data, urn.Data);
		}

		/// <summary>ID associated with this ExtensionData sub-type</summary>
		public override ExtensionID ID_get(){ return ExtensionID.Vs.Bitzi.URN; }

		/// <summary>Create the instance.</ssummary>
		public static IExtensionData Create(string urn)
		{ return Create(new BufferOffset(Raw.String2Buf(urn))); }

		/// <summary>Create the instance.</ssummary>
		public static IExtensionData Create(BufferOffset bo)
		{
			ExtensionDataURN eu = null;
			try
			{
				string s = Raw.Buf2String(bo.buffer, bo.offset, bo.size);
				// A bare "urn:" becomes a wildcard with no type and no data.
				if (s == "urn:")
					eu = new ExtensionDataURN(null, null);
				else
				{
					// Only a match that yields exactly the two captures is accepted; anything
					// else, or a Base32 decode failure, returns null.
					string[] values = Stuff.RegexMatches(s, rURN, false);
					if (values.Length == 2)
					{
						// "urn:sha1:" yields an empty data capture, which becomes a type-only
						// filter.
						if (values[1].Length == 0)
							eu = new ExtensionDataURN(values[0], null);
						else
							eu = new ExtensionDataURN(values[0], Base32.Decode(values[1]));
					}
				}
			}
			catch(Exception e){ DebugMessages.WriteException(e); }
			return eu;
		}

		/// <summary>Determines if "urn" goes through filter="this".</summary>
		public bool IsMatch(string urn)
		{
			string s = Persist();
			// A filter that has a type matches any urn with that prefix; a full urn must match
			// exactly.
			return urn == s || ((null == Data && s.EndsWith(":")) && urn.StartsWith(s));
		}

		/// <summary>Passes most basic validation test.</summary>
		public override bool Validate()
		{
			if (Type == null)
			{
				if (Data != null)
					return false;
			}
			else if ("sha1" == Type)
			{
				// Only sha1 has its data length checked: 20 bytes. Other types accept data of any
				// length.
				if (Data != null && Data.Length != 20)
					return false;
			}
			return true;
		}

		/// <summary>Returs true if this is a filter.</summary>
		public bool IsFilter
		{
			get
			{
				// Any urn without data acts as a filter, including the bare "urn:".
				return null == Data;
			}
		}

		/// <summary>Write to DB, writer, etc...</summary>
		public override string Persist()
		{
			string s = "";
			if (Type == null)
				s = "urn:";
			else if (Data == null)
				s = string.Format("urn:{0}:", Type);
			else
				s = string.Format("urn:{0}:{1}", Type, Base32.Encode(Data));
			return s;
		}

		/// <summary>Self explanatory.</summary>
		public ExtensionDataURN(string Type, byte[] Data)
		{ this.Type = Type; this.Data = Data; }

		/// <summary>Self explanatory.</summary>
		public ExtensionDataURN() : this(null, null){}
	}
}
