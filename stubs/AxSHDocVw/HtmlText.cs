// Part of the plain stand-in for Internet Explorer's WebBrowser ActiveX interop (AxSHDocVw): turns the
// HTML of a page into the plain text AxWebBrowser shows.
using System;
using System.Collections;
using System.Net;
using System.Text;

namespace AxSHDocVw
{
	/// <summary>
	/// HTML to readable text: tags, comments, scripts, styles and the title go; entities are decoded;
	/// white space collapses as a browser collapses it (kept inside pre); block elements start new
	/// lines, paragraphs and headings leave a blank line, table cells are split by tabs and list items
	/// get a bullet.
	/// </summary>
	internal class HtmlText
	{
		/// <summary>
		/// Tag name to the line breaks it makes: 1 starts a new line, 2 leaves a blank line.
		/// </summary>
		private static readonly Hashtable blocks = new Hashtable();

		/// <summary>
		/// Elements whose content is not shown.
		/// </summary>
		private static readonly string[] hidden = { "script", "style", "title" };

		static HtmlText()
		{
			foreach (string s in new string[] { "address", "article", "aside", "caption", "center", "dd", "div", "dl", "dt", "fieldset", "figure", "footer", "form", "header", "hr", "li", "main", "nav", "section", "table", "tr" })
				blocks[s] = 1;
			foreach (string s in new string[] { "blockquote", "h1", "h2", "h3", "h4", "h5", "h6", "ol", "p", "pre", "ul" })
				blocks[s] = 2;
		}

		private readonly StringBuilder sb = new StringBuilder();
		private int pendingBreaks;
		private bool pendingSpace;
		private bool pendingTab;
		private int pre;

		public static string ToText(string html)
		{
			HtmlText t = new HtmlText();
			int n = html.Length;
			int i = 0;
			while (i < n)
			{
				if (html[i] == '<')
				{
					if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
					{
						int end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
						i = end < 0 ? n : end + 3;
						continue;
					}
					int j = i + 1;
					bool closing = j < n && html[j] == '/';
					if (closing)
						j++;
					if (j < n && (char.IsLetter(html[j]) || html[j] == '!' || html[j] == '?'))
					{
						int k = j;
						while (k < n && !char.IsWhiteSpace(html[k]) && html[k] != '/' && html[k] != '>')
							k++;
						string name = html.Substring(j, k - j).ToLowerInvariant();
						i = Math.Min(n, TagEnd(html, k) + 1);
						if (!closing && Array.IndexOf(hidden, name) >= 0)
						{
							int close = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
							i = close < 0 ? n : Math.Min(n, TagEnd(html, close) + 1);
							continue;
						}
						t.Tag(name, closing);
						continue;
					}
				}
				int next = html.IndexOf('<', i + 1);
				if (next < 0)
					next = n;
				t.Text(WebUtility.HtmlDecode(html.Substring(i, next - i)));
				i = next;
			}
			return t.sb.ToString();
		}

		/// <summary>
		/// The index of the '>' that ends the tag at i (or the end of the string), skipping quoted
		/// attribute values.
		/// </summary>
		private static int TagEnd(string html, int i)
		{
			char quote = '\0';
			char last = '\0';
			for (; i < html.Length; i++)
			{
				char c = html[i];
				if (quote != '\0')
				{
					if (c == quote)
						quote = '\0';
					continue;
				}
				if (c == '>')
					return i;
				if ((c == '"' || c == '\'') && last == '=')
					quote = c;
				if (!char.IsWhiteSpace(c))
					last = c;
			}
			return html.Length;
		}

		private void Tag(string name, bool closing)
		{
			if (name == "br")
			{
				pendingBreaks++;
				return;
			}
			if (name == "pre")
				pre = Math.Max(0, pre + (closing ? -1 : 1));
			if (blocks.ContainsKey(name))
				pendingBreaks = Math.Max(pendingBreaks, (int) blocks[name]);
			if (closing)
				return;
			if (name == "li")
				Emit("* ");
			else if ((name == "td" || name == "th") && pendingBreaks == 0 && sb.Length > 0 && sb[sb.Length - 1] != '\n')
				pendingTab = true;
		}

		private void Text(string s)
		{
			if (pre > 0)
			{
				s = s.Replace("\r\n", "\n");
				// A browser drops the line break that directly follows <pre>.
				if (pendingBreaks > 0 && s.StartsWith("\n"))
					s = s.Substring(1);
				Emit(s);
				return;
			}
			StringBuilder words = new StringBuilder();
			bool space = false;
			foreach (char c in s)
			{
				if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f')
				{
					space = true;
					continue;
				}
				if (space)
				{
					if (words.Length > 0)
						words.Append(' ');
					else
						pendingSpace = true;
					space = false;
				}
				words.Append(c);
			}
			if (words.Length > 0)
				Emit(words.ToString());
			if (space)
				pendingSpace = true;
		}

		/// <summary>
		/// Appends s after the line breaks, tab or space still owed.
		/// </summary>
		private void Emit(string s)
		{
			if (s.Length == 0)
				return;
			if (sb.Length > 0)
			{
				char last = sb[sb.Length - 1];
				if (pendingBreaks > 0)
					sb.Append('\n', last == '\n' ? pendingBreaks - 1 : pendingBreaks);
				else if (pendingTab)
					sb.Append('\t');
				else if (pendingSpace && last != ' ' && last != '\t' && last != '\n')
					sb.Append(' ');
			}
			pendingBreaks = 0;
			pendingTab = false;
			pendingSpace = false;
			sb.Append(s);
		}
	}
}
