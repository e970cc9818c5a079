using System;
using System.Collections.Specialized;
using System.Text;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// Prints, parses and merges the header blocks of the Gnutella 0.6 handshake, which have the
	/// shape of HTTP headers: a first line, "Name: value" lines and an empty line.
	/// </summary>
	public class HTTPHeaders
	{
		/// <summary>
		/// Headers with several values are printed once, their values joined by commas. With
		/// LineFeedsOnly, lines end with a bare LF instead of CRLF.
		/// </summary>
		public static string Print(string FirstLine, NameValueCollection headers, bool LineFeedsOnly)
		{
			string eol = LineFeedsOnly ? "\n" : "\r\n";
			StringBuilder sb = new StringBuilder();
			sb.Append(FirstLine);
			sb.Append(eol);
			if (headers != null)
				foreach (string name in headers.Keys)
					sb.AppendFormat("{0}: {1}{2}", name, headers.Get(name), eol);
			sb.Append(eol);
			return sb.ToString();
		}

		/// <summary>
		/// Reads up to the first empty line; a line without a colon is skipped.
		/// </summary>
		public static NameValueCollection Parse(string text, out string FirstLine)
		{
			NameValueCollection nvc = new NameValueCollection();
			string[] lines = text.Replace("\r", "").Split('\n');
			FirstLine = lines[0];
			for (int i = 1; i < lines.Length && lines[i].Length > 0; i++)
			{
				string line = lines[i];
				int colon = line.IndexOf(':');
				if (colon < 1)
					continue;
				nvc.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
			}
			return nvc;
		}

		public static NameValueCollection Combine(NameValueCollection a, NameValueCollection b)
		{
			if (a == null)
				return b;
			a.Add(b);
			return a;
		}
	}
}
