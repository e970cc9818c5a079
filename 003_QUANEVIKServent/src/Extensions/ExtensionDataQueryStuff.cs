using System.Text.RegularExpressions;
using System.Collections;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	///<summary>An extension based query to locate certain resources.<summary>
	/// <remarks>Not required by specification.</remarks>
	public class ExtensionDataQueryStuff : ExtensionDataSelfParse, FileSystem.IItemFilter
	{
		/// <summary>ID associated with this ExtensionData sub-type</summary>
		public override ExtensionID ID_get() { return ExtensionID.Vs.Swapper.QueryStuff; }

		/// <summary>The min desired file size.</summary>
		public long Min = 0;

		/// <summary>The max desired file size.</summary>
		public long Max = long.MaxValue;

		/// <summary>
		/// The pipe separate expressions that should be used for parsing mime types.
		/// Empty means no restriction... (default)
		/// </summary>
		public string MimeExpressions = "";

		/// <summary>true = tried to assign</summary>
		private bool bMime_p = false;

		/// <summary>Cached lazy evaluation.</summary>
		private Regex rMime_p = null;

		/// <summary>Self explanatory.</summary>
		public ExtensionDataQueryStuff() {}

		/// <summary>Parses the raw data.</summary>
		public void Parse(BufferOffset bo)
		{
			// The whole payload is read as one CSV record of the form min,max,mime; anything else
			// leaves the defaults in place.
			string s = Raw.Buf2String(bo.buffer, bo.offset, bo.size);
			IList lines = CSV.ParseText(s);
			// More than one line, or a count other than three values, is ignored silently, so a
			// malformed filter matches everything.
			if (lines.Count == 1)
			{
				IList values = (IList)lines[0];
				if (values.Count == 3)
				{
					// An empty min field parses to the fallback 0, which Persist writes back as an
					// empty field.
					Min = Stuff.ParseInt64((string)values[0], 0);
					// The fallback here is long.MaxValue, so an empty max field places no upper
					// limit on sizes.
					Max = Stuff.ParseInt64((string)values[1], long.MaxValue);
					MimeExpressions = (string)values[2];
				}
			}
		}

		/// <summary>Write to DB, writer, etc...</summary>
		public override string Persist()
		{
			string s = "";
			if (Min > 0)
				s += Min.ToString();
			s += ",";
			// A max of long.MaxValue is written as an empty field, which Parse turns
			// back into long.MaxValue.
			if (Max < long.MaxValue)
				s += Max.ToString();
			s += ",";
			if (MimeExpressions != null && MimeExpressions.Length > 0)
				s += MimeExpressions;
			return s;
		}

		/// <summary>Create the instance.</ssummary>
		public static IExtensionData Create(BufferOffset bo)
		{ ExtensionDataQueryStuff eds = new ExtensionDataQueryStuff(); eds.Parse(bo); return eds; }

		/// <summary>Use mime expression to determine regex object to use for matching mime type.
		/// It would be more efficient to combine expressions to reduce recursion and number of calls
		/// but this is fast...</summary>
		private Regex rMime
		{
			get
			{
				if (!bMime_p)
				{
					// The regex is built once, on first use; changing MimeExpressions after a
					// Match call has no effect on later matches.
					rMime_p = Stuff.RegexCommon.MimeExpression2Regex(MimeExpressions);
					// The flag is kept separately because a null regex is a valid cached result
					// meaning no mime restriction.
					bMime_p = true;
				}
				return rMime_p;
			}
		}

		#region ================================= Interface IItemFilter =============================

		public bool Match(FileSystem.IItem i)
		{
			// Both size bounds are inclusive; a null regex lets every content type through.
			return i.Length >= Min && i.Length <= Max && (rMime == null || rMime.IsMatch(i.ContentType));
		}

		#endregion
	}
}
