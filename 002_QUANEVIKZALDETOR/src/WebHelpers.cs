/*
 * Builds and parses HTTP header values for Gnutella-style transfers: request lines, authentication
 * headers, byte ranges, alternate locations, dates, servent IDs and query strings. Most parsers
 * pass a compiled Regex to Stuff.RegexMatches and check the length of the returned group array to
 * decide whether the pattern fit. Most parsers report failure by returning null, false or an empty
 * array instead of throwing. RequestInfo, ParseDate and ParseYYYYMMDDHHMMSS do throw.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace QUANEVIK.ZALDETOR
{
	public class WebHelpers
	{
		public WebHelpers()
		{
		}

		public class VerbStrings
		{
			public const string   Get = "GET";
			public const string  Head = "HEAD";
			public const string  Post = "POST";
			public const string   Put = "PUT";

			/// <summary>
			/// The comparison is ordinal and case-sensitive, so "get" is not treated as a standard
			/// verb.
			/// </summary>
			public static bool IsStandardVerb(string s)
			{
				return s==Get || s==Head || s==Post || s==Put;
			}
		}

		#region HEADERS

		public class HeaderStrings
		{
			public const string AcceptTypes         = "Accept";
			public const string AcceptEncoding      = "Accept-Encoding";
			public const string AcceptRanges        = "Accept-Ranges";
			public const string AltLocation         = "X-Gnutella-Alternate-Location";
			public const string Authorization       = "Authorization";
			public const string AvailableRanges     = "X-Available-Ranges";
			public const string ContentDisposition  = "Content-Disposition";
			public const string ContentEncoding     = "Content-Encoding";
			public const string ContentType         = "Content-Type";
			public const string ContentLength       = "Content-Length";
			public const string ContentRange        = "Content-Range";
			public const string Connection          = "Connection";
			public const string Date                = "Date";
			public const string ETag                = "ETag";
			public const string IfRange             = "If-Range";
			public const string IfUnmodifiedSince   = "If-Unmodified-Since";
			public const string KeepAlive           = "Keep-Alive";
			public const string Range               = "Range";
			public const string ContentURN          = "X-Gnutella-Content-URN";
			public const string ServentID           = "X-Gnutella-Servent-ID";
			public const string UserAgent           = "User-Agent";
			public const string Location            = "Location";
			public const string LastModified        = "Last-Modified";
			public const string MaxSlots            = "X-Gnutella-maxSlots";
			public const string MaxSlotsPerHost     = "X-Gnutella-maxSlotsPerHost";
			public const string Server              = "Server";
			public const string SetCookie           = "Set-Cookie";
			public const string UnlessModifiedSince = "Unless-Modified-Since";
			public const string WWWAuthenticate     = "WWW-Authenticate";
		}

		public class HeaderValues
		{
			public class Connection
			{
				public static string Closed = "close";
				public static string KeepAlive = "Keep-Alive";
			}
		}
		#endregion

		/// <summary>
		/// Collects every value of each named header, in the order the names are given, into one
		/// array. al is passed by ref so the helper can create it; if al is still null afterwards,
		/// no values were found and the shared empty array is returned.
		/// </summary>
		public static string [] HeaderGetValues(NameValueCollection nvc, params string [] HeaderNames)
		{
			ArrayList al = null;
			string [] vals;
			foreach (string h in HeaderNames)
			{
				vals = nvc.GetValues(h);
				Stuff.ArrayListAddRange(ref al, vals);
			}
			if (al != null)
				return (string [])al.ToArray(typeof(string));
			return Stuff.Ks.stringArrayEmpty;
		}

		/// <summary>
		/// Only WWW-Authenticate is read. The single parsed result is wrapped in a one-element
		/// array, and the shared empty array is returned when the header is missing or cannot be
		/// parsed.
		/// </summary>
		public static NameValueCollection [] ParseAuthentication(NameValueCollection nvc)
		{
			NameValueCollection nvcAuth = ParseAuthentication(nvc.Get( HeaderStrings.WWWAuthenticate ));
			if (nvcAuth != null)
			{
				NameValueCollection[] retVal = {nvcAuth};
				return retVal;
			}
			return Stuff.Ks.nvcArrayEmpty;
		}

		/// <summary>
		/// rAuthType splits the line into the scheme token and the rest. The rest is split on
		/// commas, and each piece is parsed first as a quoted name="value" and then as an unquoted
		/// name=value. Any piece that fits neither throws, so the result is either complete or
		/// null.
		/// </summary>
		public static NameValueCollection ParseAuthentication(string line)
		{	// null return indicates no authentication
			NameValueCollection retVal = null;
			if (line == null || line.Length == 0)
				return retVal;

			try
			{
				string [] vals = Stuff.RegexMatches(line, rAuthType, false);
				if (vals.Length == 2)
				{   // DIGEST REALM="WallyWorld", ABC=123
					retVal = new NameValueCollection();
					retVal.Add(AuthorizationTypeKeyName, vals [0]);
					line = vals [1];
					foreach (string pair in line.Split(','))
					{
						vals = Stuff.RegexMatches(pair, Stuff.RegexCommon.AEqQB, false);
						if (2 != vals.Length)
							vals = Stuff.RegexMatches(pair, Stuff.RegexCommon.AEqB, false);
						if (2 == vals.Length)
						{
							retVal.Add(vals [0], vals [1]);
						}
						else
							throw new Exception(string.Format("Could not parse part {0}", pair));
					}
				} 
				// Don't just clear as if exception here is occurrs we don't want to return a partial, it MUST fully parse
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
				retVal = null;
			}
			return retVal;
		}

		public const string AuthorizationTypeKeyName = "AuthType";
		public const string AuthorizationBasicUserPassTokenKeyName = "BasicToken";

		/// <summary>
		/// Group 1 is the first non-blank token (the scheme), group 2 is everything after the
		/// following whitespace.
		/// </summary>
		private static readonly Regex rAuthType        = new Regex(@"\s*(\S+)\s+(.*)",         RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex rAuthBasic       = new Regex(@"\s*BASIC\s+(\S+)",        RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// The first digest field: scheme, name, then a value that is either an unquoted run or a
		/// whole quoted string, quotes included in the group.
		/// </summary>
		private static readonly Regex rAuthDigestA     = new Regex(@"\s*(\S+)\s+(\S+)\s*=\s*([^""\s]+|""[^""]*"")\s*",                 RegexOptions.Compiled);
		private static readonly Regex rAuthDigestB     = new Regex(@"\s*(\S+)\s*=\s*([^""\s]+|""[^""]*"")\s*",                          RegexOptions.Compiled);

		/// <summary>
		/// A Basic line yields AuthType "BASIC" plus the token under BasicToken. Otherwise the line
		/// is treated as Digest: the first comma piece must fit rAuthDigestA, which creates the
		/// collection, and its name and value sit at groups 1 and 2. Later pieces use rAuthDigestB
		/// at groups 0 and 1. A piece that fits neither pattern makes the indexing, or nvc.Add on a
		/// still-null collection, throw, and the catch turns that into a null result.
		/// </summary>
		public static NameValueCollection ParseAuthorization(string line)
		{   // null indicates can't even be parsed... especially digest
			NameValueCollection nvc = null;
			if (line == null || line.Length == 0)
				return nvc;

			try
			{
				string [] vals = Stuff.RegexMatches( line, rAuthBasic, false);
				if (vals.Length == 1)
				{   // BASIC dXNlcm5hbWU6c2VjcmV0 
					nvc = new NameValueCollection();
					nvc.Add(AuthorizationTypeKeyName, "BASIC");
					nvc.Add(AuthorizationBasicUserPassTokenKeyName, vals [0]);
				}
				else
				{   // DIGEST username="Mufasa", realm="testrealm@host.com", ...

					int fieldIndex;
					string field;
					string [] subfields = null;
					vals = line.Split(',');
					for (int i=0; i<vals.Length; ++i)
					{
						fieldIndex = 0;
						field = vals [i]; // for readability
						subfields = null;

						if (i == 0)
						{
							subfields = Stuff.RegexMatches(field, rAuthDigestA, false);
							if (subfields.Length == 3)
							{   // Digest username="Mufasa", ...
								nvc = new NameValueCollection();
								nvc.Add(AuthorizationTypeKeyName, vals [0]);
								fieldIndex = 1;
							}
						}
						else
						{
							subfields = Stuff.RegexMatches(field, rAuthDigestB, false);
						}

						nvc.Add(subfields[fieldIndex], subfields[fieldIndex+1]);
					}
				}
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
				nvc = null;
			}
			return nvc;
		}

		/// <summary>
		/// Pattern A needs a unit prefix before start-stop; pattern B is a bare start-stop used for
		/// the later comma pieces.
		/// </summary>
		private static System.Text.RegularExpressions.Regex rAvailRangesA     = new System.Text.RegularExpressions.Regex(@"\s*([^\d\s]+)\s*(\d+)\s*-\s*(\d+)\s*",             System.Text.RegularExpressions.RegexOptions.Compiled);
		private static System.Text.RegularExpressions.Regex rAvailRangesB     = new System.Text.RegularExpressions.Regex(@"\s*(\d+)\s*-\s*(\d+)\s*",                     System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// Writes each region with an inclusive end and skips zero-length regions. Example: start 0
		/// len 100 and start 200 len 100 give "bytes 0-99, 200-299".
		/// </summary>
		public static string AvailableRanges(System.Collections.ICollection ranges)
		{
			ArrayList sa = new ArrayList();
			foreach(Region1D r in ranges)
			{
				if (r.len > 0)
				sa.Add(string.Format("{0}-{1}", r.start, r.start + r.len - 1));
			}
			string s = @"bytes " + Format.List(sa, ", ");
			return s;
		}
       
		/// <summary>
		/// All or nothing: any bad piece clears the list, so callers get an empty array rather than
		/// a partial one. The first piece must carry the unit "bytes", compared case-insensitively;
		/// later pieces may have it or not. Example: "bytes 0-99, 200-299" gives Region(0,100) and
		/// Region(200,100). A piece that fits neither pattern, or has stop &lt; start, leaves or
		/// fails the check below and throws.
		/// </summary>
		public static Region1D [] AvailableRanges(string val)
		{
			ArrayList al = new ArrayList();
			try
			{
				string [] ranges = val.Split(',');
				for (int i=0; i<ranges.Length; ++i)
				{
					string [] vals = Stuff.RegexMatches(ranges[i], rAvailRangesA, false);
					long start = -1;
					long stop = -1;
					if	(vals == null || vals.Length != 3)
					{	// The first one has a prefix of bytes, typically.
						if (i==0)
							throw new Exception("parse error.  'bytes' or other unit was expected");

						vals = Stuff.RegexMatches(ranges[i], rAvailRangesB, false);
						if (2 == vals.Length)
						{
							start = Convert.ToInt64(vals [0]);
							stop = Convert.ToInt64(vals [1]);
						}
					}
					else if (vals[0].ToLower() == "bytes")
					{
						start = Convert.ToInt64(vals [1]);
						stop = Convert.ToInt64(vals [2]);
					}
					else
						throw new Exception("parse error, unknown unit");

					if (start > -1 && stop >= start)
					{
						Region1D r = new Region1D(start, stop-start+1);
						al.Add(r);
					}
					else
						throw new Exception("Available-Range parse error");
				}
			}
			catch (Exception)
			{
				al.Clear();
			}
			return (Region1D [])al.ToArray(typeof(Region1D));
		}

		/// <summary>
		/// Groups are start, stop and total of a "start-stop/total" content range.
		/// </summary>
		public static readonly System.Text.RegularExpressions.Regex rContentRange = new System.Text.RegularExpressions.Regex( @"([0-9]+)-([0-9]+)/([0-9]+)",                           System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// The URI is normalised through Uri.AbsoluteUri, which throws on an invalid URI, and is
		/// followed by a space and the 14-digit timestamp.
		/// </summary>
		public static string AlternateLocation(string uri, DateTime dt)
		{   // Build alternate location value
			Uri u = new Uri(uri);
			string date = Format.YYYYMMDDHHMMSS(dt);
			return string.Format("{0} {1}", u.AbsoluteUri, date);
		}

		/// <summary>
		/// Group 1 is the first token containing a colon (the URL); group 2 is the optional
		/// remainder, read as a date.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex rAlternateLocation         = new System.Text.RegularExpressions.Regex(@"^\s*(\S+:\S+)\s*(\S*.*\S*)\s*$",                     System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// Both outputs are reset first, so a failed match leaves uri null and dt MinValue. A bad
		/// date returns false after uri has already been assigned.
		/// </summary>
		public static bool AlternateLocation(string val, out string uri, out DateTime dt)
		{   // Parse alternate location value: the URL, then an optional date
			uri = null;
			dt = DateTime.MinValue;
			System.Text.RegularExpressions.Match m = rAlternateLocation.Match(val);
			if (!m.Success)
				return false;
			try
			{
				uri = new Uri(m.Groups[1].Value).AbsoluteUri;
				if (m.Groups[2].Length > 0)
					dt = ParseDate(m.Groups[2].Value);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// DateTime.Parse is tried first, then the exact 14-digit Gnutella form. Example:
		/// "20040122081604" gives 2004-01-22 08:16:04. If both fail, FormatException is thrown.
		/// </summary>
		protected static DateTime ParseDate(string date)
		{   // first try .NET date parsing which parses this: Thu, 22 Jan 2004 08:16:04 GMT,
			// and a lot of other criteria
			DateTime retVal;			
			try
			{
				retVal = DateTime.Parse(date);
				return retVal;
			}
			catch (Exception)
			{
			}

			// Gnutella Standard YYYYMMDDhhmmss
			try
			{
				if (14 != date.Length)
					throw new FormatException("YYYYMMDDHHMMSS string must be exactly 14 digits");

				retVal = new DateTime(
					int.Parse(date.Substring(0, 4)),
					int.Parse(date.Substring(4, 2)),
					int.Parse(date.Substring(6, 2)),
					int.Parse(date.Substring(8, 2)),
					int.Parse(date.Substring(10, 2)),
					int.Parse(date.Substring(12, 2)),
					0);
				return retVal;
			}
			catch (Exception)
			{
			}
			throw new FormatException("Unrecognized date format.");
		}

		/// <summary>
		/// The same fixed-width parse as the fallback in ParseDate, but nothing is caught here. A
		/// wrong length or non-digits throw FormatException, and an out-of-range field such as
		/// month 13 throws from the DateTime constructor.
		/// </summary>
		protected static DateTime ParseYYYYMMDDHHMMSS(string YYYYMMDDHHMMSS)
		{
			string date = YYYYMMDDHHMMSS;

			if (14 != date.Length)
				throw new FormatException("YYYYMMDDHHMMSS string must be exactly 14 digits");

			DateTime retVal = new DateTime(
				int.Parse(date.Substring(0, 4)),
				int.Parse(date.Substring(4, 2)),
				int.Parse(date.Substring(6, 2)),
				int.Parse(date.Substring(8, 2)),
				int.Parse(date.Substring(10, 2)),
				int.Parse(date.Substring(12, 2)),
				0);
			return retVal;
		}

		public static string ServentID(byte[] buf)
		{
			return Raw.Buf2HexString(buf, false, false);
		}

		/// <summary>
		/// A null header value gives a null buffer instead of calling the hex decoder.
		/// </summary>
		public static void ServentID(string val, out byte[] buf)
		{
			buf = val == null ? null : Raw.HexString2Buf(val);
		}

		/// <summary>
		/// Stop is inclusive: (0, 99, 1000) gives "bytes 0-99/1000".
		/// </summary>
		public static string ContentRange(long Start, long Stop, long Total)
		{
			return string.Format("bytes {0}-{1}/{2}",
				Start, Stop, Total);
		}

		public static string LastModified(DateTime d)
		{
			// The "R" pattern writes RFC 1123 with a GMT suffix but does not convert, so d must
			// already be in UTC.
			return string.Format("{0:R}", d);
		}

		public static System.Text.RegularExpressions.Regex rRange      = new System.Text.RegularExpressions.Regex(@"bytes=([0-9]+)-([0-9]*)",                                      System.Text.RegularExpressions.RegexOptions.Compiled);
		/// <summary>
		/// The second number is optional. For "bytes=100-" Length is left as the caller passed it,
		/// because ref parameters are only written when a value is present. When nothing matches,
		/// false is returned and neither is touched.
		/// </summary>
		public static bool Range(string val, ref long Start, ref long Length)
		{
			string [] vals = Stuff.RegexMatches(val, rRange, false);
			if (1 == vals.Length)
			{
				Start = long.Parse(vals[0]);
				return true;
			}
			else if (2 == vals.Length)
			{
				Start = long.Parse(vals[0]);
				if (vals[1].Length > 0)
					Length = long.Parse(vals[1]);				
				return true;
			}
			return false;
		}

		public static string Range(long Start, long Length)
		{   // Let it truncate
			// The end is inclusive, Start + Length - 1: Start 100, Length 50 gives
			// "bytes=100-149". Length 0 or less leaves the end empty, giving an open-ended
			// "bytes=100-".
			return string.Format("bytes={0}-{1}", Start, Length > 0 ? (Start + Length - 1).ToString() : "");
		}

		public static bool ContentLength(string val, out long Len)
		{   // Description Length of body
			// -1 is the fallback given to the parser, so any -1 result is reported as failure.
			Len = Stuff.ParseInt64(val, -1);
			return (Len != -1);
		}

		/// <summary>
		/// Multiline lets $ match at a line end, so only the first line's "HTTP/x" is read; "GET /a
		/// HTTP/1.1" gives "1.1".
		/// </summary>
		static System.Text.RegularExpressions.Regex rHTTPVersion      = new System.Text.RegularExpressions.Regex(@".+\sHTTP/(.+)$",                                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);
		public static void HTTPVersion(string Cmd, out string Version)
		{
			Version = "1.0";  // Auto return a version, I guess
			string [] vals = Stuff.RegexMatches(Cmd, rHTTPVersion, false);
			if (1 == vals.Length)
				Version = vals [0];
		}
		
		/// <summary>
		/// The greedy middle group lets the data contain spaces: "GET /a b HTTP/1.1" gives GET, "/a
		/// b", "1.1".
		/// </summary>
		static System.Text.RegularExpressions.Regex rVerbDataVersion      = new System.Text.RegularExpressions.Regex(@"(\S+) (.+) HTTP/(.+)$",                        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);
		public static bool VerbDataVersion(string Cmd, out string Verb, out string Data, out string Version)
		{   
			string [] vals = Stuff.RegexMatches(Cmd, rVerbDataVersion, false);
			Verb = null;
			Data = null;
			Version = null;
			if (3 == vals.Length)
			{
				Verb = vals [0];
				Data = vals [1];
				Version = vals [2];
				return true;
			}
			return false;
		}

		public static Hashtable ParseGetParams(string extra)
		{
			return ParseGetParams(extra, false);
		}

		/// <summary>
		/// A leading "?" is dropped, then pairs are split on '&amp;' and '=' and URL-decoded. A key
		/// with no '=' or with more than one '=' gets a null value: "?a=1&amp;b&amp;c=x=y" gives
		/// a="1", b=null, c=null. An empty string yields one entry with key "".
		/// </summary>
		public static Hashtable ParseGetParams(string extra, bool MakeNamesLowercase)
		{
			Hashtable ht = new Hashtable();
			if (extra.StartsWith("?"))
				extra = extra.Substring(1);

			foreach (string subq in extra.Split('&'))
			{
				string [] kv = subq.Split('=');
				string k = HttpUtility.UrlDecode(kv[0]);
				object v = kv.Length == 2 ? HttpUtility.UrlDecode(kv[1]) : null;
				if (MakeNamesLowercase)
					k = k.ToLower();
				Stuff.HashTableAdd(ht, k, v);
			}

			return ht;
		}

		public class RequestInfo
		{
			public readonly NameValueCollection Headers;
			public readonly string Cmd;
			public readonly string Verb;
			public readonly string Obj;
			public readonly string Args;
			public readonly string Version;
			public readonly Hashtable htParams;
			public readonly bool IsHead;

			/// <summary>
			/// rCmdA matches lines with a query string and has four groups: verb, path, query,
			/// version. rCmdB has three groups: verb, object, version.
			/// </summary>
			static Regex rCmdA = new Regex(@"(\S+)\s+([^\s\?]+)\?(\S*)\s+(.+)",                      RegexOptions.IgnoreCase | RegexOptions.Compiled);
			static Regex rCmdB = new Regex(@"(\S+)\s+(\S.*)\s+(\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

			/// <summary>
			/// Example: "GET /f.mp3?x=1 HTTP/1.1" gives Verb "GET", Obj "/f.mp3", Args "x=1" and
			/// Version "HTTP/1.1", the whole last token. When there is no query, htParams is the
			/// shared empty table, so it must not be modified.
			/// </summary>
			public RequestInfo(string Cmd, NameValueCollection Headers)
			{
				this.Headers = Headers;
				this.Cmd = Cmd;
				string [] subs = Stuff.RegexMatches(Cmd, rCmdA, false);
				if (subs.Length == 0)
					subs = Stuff.RegexMatches(Cmd, rCmdB, false);
				if (subs.Length < 3 || subs.Length > 4)
					throw new Exception("Invalid RequestInfo Cmd String");

				Verb = subs[0];
				IsHead = Verb=="HEAD";
				Obj = subs[1];
				Args = subs.Length == 4 ? subs[2] : "";
				Version = subs[subs.Length-1];

				if (Args.Length > 0)
					htParams = ParseGetParams(Args);
				else
					htParams = Stuff.Ks.htEmpty;
			}
		}

		/// <summary>
		/// Inserts "&lt;br&gt;" into long runs of characters with no spaces. blankb marks the last
		/// space or break point, and a run is cut once it is more than 12 characters past that
		/// mark. Example: "abcdefghijklmnopq" is cut at position 13, giving
		/// "abcdefghijklmn&lt;br&gt;opq". An empty string returns "".
		/// </summary>
		public static string HtmlBreakText(string s)
		{
			string retVal = "";
			int blanka = 0, blankb = 0, pos, start;
			for (pos=start=blanka,start=blankb; pos<s.Length; ++pos)
			{
				if (s[pos]==' ')
				{
					blankb = pos;
				}
				else if (pos - blankb > 12)
				{
					retVal += s.Substring(start,pos-start+1) + "<br>";
					start = blankb = pos+1;
				}
			}
			retVal += s.Substring(start);
			return retVal;
		}
	}
}
