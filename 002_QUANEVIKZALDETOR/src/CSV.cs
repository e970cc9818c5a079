/*
 * Turns values into comma-separated lines and parses comma-separated text back into rows of string
 * fields. Format quotes a field only when it holds a comma, a quote or a line break. FormatLine
 * joins the fields with commas and ends the line with CRLF. ParseFiles appends the rows that
 * ParseText returns for each file's text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Summary description for CSV.
	/// </summary>
	public class CSV
	{
		/// <summary>
		/// Commas, double quotes and line breaks trigger quoting.
		/// </summary>
		private static Regex rEscapeChars = new Regex("[,\"\r\n]", RegexOptions.Compiled);
		
		static public string Format(string s)
		{
			// For example, a"b becomes "a""b".
			if (rEscapeChars.IsMatch(s))
			{
				return "\"" + s.Replace("\"", "\"\"") + "\"";
			}
			else
			{
				return s;
			}
		}
		
		static public string FormatLine(IList l)
		{
			StringBuilder sb = new StringBuilder();
			int i=0;
			foreach (object o in l)
			{
				if (i++ > 0) {sb.Append(",");}
				// A null item leaves an empty field but still gets its comma.
				if (o != null) {sb.Append(Format(o.ToString()));}
			}
			sb.Append("\r\n");
			return sb.ToString();
		}
		
		static public IList ParseFiles(IList filenames)
		{
			ArrayList al = new ArrayList();
			foreach (string file in filenames)
			{
				string sText = Stuff.GetFileAsText(file);
				al.AddRange(ParseText(sText));
			}
			return al;
		}
		
		static public IList ParseText(string sText)
		{
			ArrayList al = new ArrayList();
			try
			{
				int i = 0;
				// Null or empty text gives an empty list, and a trailing line break adds no extra
				// row.
				int len = (sText == null ? 0 : sText.Length);
				while (i < len)
				{
					ArrayList r = new ArrayList();
					al.Add(r);
					string s = "";
					bool Quoting = false;
					bool EndOfLine = false;
					char cLast;
					cLast = '\0';
					for (; i<sText.Length; i++)
					{
						char c = sText[i];
						switch (c)
						{
							case ',': /* next field */
								if (Quoting)
								{
									s += "" + c;
								}
								else
								{
									r.Add(s); s = "";
								}
								break;
							// For "a""b", the second quote ends quoting, the third sees cLast as a
							// quote, adds one and starts quoting again, giving a"b.
							case '"':
								if (Quoting)
								{
									Quoting = false;
								}
								else
								{
									if (cLast == c)
									{
										s += "" + c;
									}
									Quoting = true;
								}
								break;
							case '\r':
								if (Quoting)
								{
									s += "" + c;
									break;
								}
								// CRLF counts as one break, and i is left at the next line's first
								// character because the break below skips the loop's i++.
								if (i < len-1 && sText[i+1] == '\n') {i++;}
								i++;
								EndOfLine = true; /* newline */
								break;
							case '\n':
								if (Quoting)
								{
									s += "" + c;
									break;
								}
								i++;
								EndOfLine = true; /* newline */
								break;
							default:
								s += "" + c;
								break;
						}
						if (EndOfLine) {break;}
						cLast = c;
					} /* next char */
					r.Add(s); s = "";

				} /* next line */
			}
			catch (Exception ex)
			{
				// A failure is logged and the rows parsed so far are returned.
				DebugMessages.WriteException(ex);
			}
			
			return al;
		}
	}
}
