/*
 * Static helpers that turn values into display text: indentation, fixed-width line wrapping, title
 * case and spacing cleanup, host and port strings, readable byte sizes and durations, joined lists
 * and dictionaries, version numbers and hex colours. The methods share no state. Most overloads
 * fill in defaults and call the most general overload of the same name, and a few use Stuff
 * helpers for regexes and string checks.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using System.Web;
using System.Drawing;
using System.Text;




namespace QUANEVIK.ZALDETOR
{
	public class Format
	{
		public static string Indent (Object msg)
		{
			return Format.Indent(msg, "\t");
		}

		public static string Indent(Object msg, string indention)
		{
			// Puts the indent string in place of each match of Stuff.RegexCommon.LineStart; a null
			// msg throws when ToString is called on it.
			string s = Stuff.RegexCommon.LineStart.Replace( msg.ToString(), indention);
			return s;
		}

		public static string InsertLineBreaks(string s)
		{
			return InsertLineBreaks(s, 64);
		}

		public static string InsertLineBreaks(string s, int linesize)
		{
			StringBuilder sb = new StringBuilder();
			// linesize must be above zero for the index to move forward. For example, 150
			// characters with linesize 64 give pieces of 64, 64 and 22 joined by "\n", with no
			// newline at the end; an empty string gives "".
			for(int i=0; i<s.Length; i+=linesize)
			{
				if(i!=0)
				{
					sb.Append("\n");
				}
				sb.Append(s.Substring(i, Math.Min(linesize, s.Length-i)));
			}
			return sb.ToString();
		}


		public static string TitleCase(string s)
		{
			StringBuilder sb = new StringBuilder();
			bool LastCharSomething = false;
			// The string is lowercased first, so only the first character of each run of letters
			// or digits is capitalised: "hello-WORLD 2go" becomes "Hello-World 2go", since the 'g'
			// follows a digit.
			s = s.ToLower();
			for(int i=0; i<s.Length; i++)
			{
				char c = s[i];
				bool CharSomething = char.IsLetterOrDigit(c);
				if(CharSomething && !LastCharSomething)
				{
					c = Char.ToUpper(c);
				}
				sb.Append(c);
				LastCharSomething = CharSomething;
			}
			return sb.ToString();
		}

		public static string KillExtraSpacing(string s)
		{
			ArrayList al = new ArrayList();
			string lc = s.ToLower();
			// Splits on single spaces only, so runs of spaces give empty parts, which the
			// StringHasData check drops; tabs are left alone, and the result is also lowercased.
			string [] parts = lc.Split(' ');
			foreach(string word in parts)
			{
				if(Stuff.StringHasData(word))
				{
					al.Add(word);
				}
			}
			return Format.List(al, " ");
		}

		public static string Ratio(Object numerator, Object denominator)
		{
			return string.Format("{0}/{1}", numerator, denominator);
		}

		// Even though you can specify the Hostname, you will not always get it, particularly
		// if you get this data from a socket.
		public static string Host(string HostName, long Addr, int Port, bool Verbose)
		{
			return Host(HostName, new System.Net.IPAddress(Addr).ToString(), Port, Verbose);
		}
		public static string Host(string HostName, int Port)
		{
			// Passes address 0, but with a non-null HostName and Verbose false the address is
			// never printed.
			return Host(HostName, 0L, Port, false);
		}
		public static string Host(string HostName, string Addr, int Port, bool Verbose)
		{
			if(HostName == null)
			{
				return string.Format("{0}:{1}", Addr, Port);
			}
			else
			{
				if(Verbose)
				{
					// In verbose mode a host name that equals its address text is printed once;
					// otherwise the output is "name(addr):port".
					if(Addr == HostName)
					{
						return string.Format("{0}:{1}", Addr, Port);
					}
					else
					{
						return string.Format("{2}({0}):{1}", Addr, Port, HostName);
					}
				}
				else
				{
					return string.Format("{0}:{1}", HostName, Port);
				}
			}
		}

		public static string Host(long Addr, int Port)
		{
			return Host(null, Addr, Port, false);
		}

		public static string Host(IPEndPoint ipep)
		{
			return Host(null, ipep.Address.ToString(), ipep.Port, false);
		}


		public static string FileSize(long Size)
		{
			// Limits are powers of 1024, and "#.#" drops a trailing zero: 1536 gives "1.5 KB",
			// 2048 gives "2 KB", and 1024 gives "1 KB"; negative sizes fall into the bytes branch.
			if(Size<1024)
				return string.Format("{0} B", Size);
			if(Size<1048576)
				return string.Format("{0:#.#} KB", Size/1024.0);
			if(Size<1073741824)
				return string.Format("{0:#.#} MB", Size/1048576.0);
			else
				return string.Format("{0:#.#} GB", Size/1073741824.0);

		}

		public static string BytesPerSecond(long bps)
		{
			// Appends "ps" to the size text, so 2048 gives "2 KBps".
			return string.Format("{0}ps", FileSize(bps));
		}

		public static string List(ICollection list)
		{
			return Format.List(list, null, "{0}");
		}

		public static string List(ICollection list, string sep)
		{
			return Format.List(list, sep, "{0}");
		}

		public static string List(ICollection list, string sep, string format)
		{
			if(list == null)
				return "";

			StringBuilder sb = new StringBuilder();
			int i=0;
			foreach(Object o in list)
			{
				// The separator goes only between items, and a null separator joins them with
				// nothing between; each item is formatted with format as {0}.
				if(i++ > 0 && sep != null) sb.Append(sep);
				sb.AppendFormat(format, o);
			}
			return sb.ToString();
		}

		public static string YYYYMMDDHHMMSS(System.DateTime dt)
		{
			// The "u" pattern writes year, month, day, hour, minute and second with separators;
			// removing every NonDigit match leaves only the digits, and no time-zone conversion is
			// done.
			string s = string.Format("{0:u}", dt);
			s = Stuff.RegexCommon.NonDigit.Replace(s, "");
			return s;
		}

		public static string Timing(int tcStart, string What)
		{
			return Format.Timing(tcStart, Environment.TickCount, What);
		}

		public static string Timing(int tcStart, int tcStop, string What)
		{
			// TickCount values are in milliseconds, so their difference becomes the TimeSpan; both
			// seconds and milliseconds units are allowed.
			return string.Format("{0} took {1} to complete", What, Format.TimeSpan(new System.TimeSpan(0, 0, 0, 0, tcStop-tcStart), null, true, true));
		}

		public static string TimeSpan(System.TimeSpan ts, bool seconds, string numformat)
		{
			return Format.TimeSpan(ts, numformat, seconds, false);
		}

		public static string TimeSpan(System.TimeSpan ts, string numformat, bool seconds, bool milliseconds)
		{
			// The milliseconds unit is only possible when seconds are allowed.
			milliseconds = milliseconds && seconds;
			if(numformat == null) numformat = "0.0";
			string fullformat = "{0:" + numformat + "} {1}";

			// Uses the largest nonzero unit and shows its Total value, so the fraction appears: 90
			// minutes gives "1.5 h". When seconds are not allowed, 30 seconds gives "0.5 m". The
			// last branch prints only the Milliseconds part, so 250 ms gives "250.0 ms".
			if(ts.Days > 0) return string.Format(fullformat, ts.TotalDays, "d");
			else if(ts.Hours > 0) return string.Format(fullformat, ts.TotalHours, "h");
			else if(ts.Minutes > 0 || !seconds) return string.Format(fullformat, ts.TotalMinutes, "m");
			else if(ts.Seconds > 0 || !milliseconds) return string.Format(fullformat, ts.TotalSeconds, "s");
			else return string.Format(fullformat, ts.Milliseconds, "ms");
		}

		public static string NameValuePair(DictionaryEntry de)
		{
			return string.Format("{0}={1}", de.Key, de.Value);
		}

		public static string NameValuePair(DictionaryEntry de, string NodeName)
		{
			return string.Format("<{0} {1}=\"{2}\"/>", NodeName, de.Key, de.Value);
		}

		public static string Dictionary(IDictionary dict)
		{
			return Dictionary(dict, "{0}:{1}");
		}

		public static string Dictionary(IDictionary dict, string format)
		{
			StringBuilder sb = new StringBuilder();
			foreach(object oKey in dict.Keys)
			{
				sb.AppendFormat(format, oKey, dict[oKey]);
			}
			return sb.ToString();
		}

		public static string DictionaryURLEncode(IDictionary dict)
		{
			StringBuilder sb = new StringBuilder();
			int count=0;
			foreach(string Key in dict.Keys)
			{
				if(count++ > 0)
				{
					sb.Append("&");
				}
				// Keys and values must be strings, or the foreach or the cast throws; both are
				// URL-encoded, and "&" goes only between pairs.
				sb.AppendFormat("{0}={1}", HttpUtility.UrlEncode(Key), HttpUtility.UrlEncode((string)dict[Key]));
			}
			return sb.ToString();
		}

		
		public static string NameValueCollection(NameValueCollection nvc)
		{
			return Format.NameValueCollection(nvc, "{0}: {1}\r\n");
		}

		public static string NameValueCollection(NameValueCollection nvc, string format)
		{
			StringBuilder sb = new StringBuilder();
			foreach(string sKey in nvc.Keys)
			{
				// NameValueCollection.Get joins several values for one key with commas.
				sb.AppendFormat(format, sKey, nvc.Get(sKey));
			}
			return sb.ToString();
		}

		public static string Version(double ProtocolVersion)
		{
			int major = (int) Math.Floor(ProtocolVersion);
			decimal fractional = ((decimal)ProtocolVersion-major)*10.0m;
			// Scales the fraction up until it is whole, so 1.25 gives "1.25" → minor 25 and
			// "1.25"; the value is taken as decimal first, so 1.1 gives minor 1.
			while(fractional != Math.Floor(fractional))
			{
				fractional *= 10.0m;
			}
			int minor = (int) fractional;
			string s = string.Format("{0}.{1}", major, minor);
			return s;
		}

		public static string Color2Hex(Color c)
		{
			// Two lowercase hex digits for each of red, green and blue, with alpha left out; pure
			// red gives "ff0000".
			return string.Format("{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B);
		}
		

	}
}
