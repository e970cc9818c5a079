using System;
using System.Drawing;
using System.Text;
using System.Web;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// Primative infopane builder.
	/// </summary>
	public class HtmlInfopane
	{
		public HtmlInfopane()
		{
		}

		/// <summary>
		/// Accumulates all HTML that has been written so far.
		/// </summary>
		public readonly StringBuilder html = new StringBuilder();

		/// <summary>
		/// Add start.
		/// </summary>
		public void WriteStart()
		{
			// The template goes through string.Format, so literal CSS braces must stay doubled;
			// placeholders 0 to 5 follow the six color arguments in order.
			html.AppendFormat(@"<html>
<head>
</head>
<body scroll=""NO"">
<STYLE>
<!--
BODY
{{
	background-color:{4};
	color:{1};
	margin:0 0 0 0;
	padding: .33cm;
}}
table
{{
	width: 100%;
}}
th,td,body
{{
	FONT-SIZE: 10pt; 
	FONT-FAMILY: 'Microsoft Sans Serif';
}}
.ct
{{
	border:1 thin {0};
	background: {0};
}}
.ctb
{{
	background: {5};
}}
.f
{{
	background: blue;
}}
.h
{{
	background: {3};
	altbackground: #a9bc24;
	color: {2};
	font-weight: bold;
	cursor: hand;
}}
.n
{{
	text-align: left;
}}
.ch
{{
	background: {4};
	color: {5};
	font-weight: bold;
}}
.v
{{
	align: left;
}}
-->
</STYLE>
"
				, "#" + Format.Color2Hex(SystemColors.Window)
				, "#" + Format.Color2Hex(SystemColors.WindowText)
				, "#" + Format.Color2Hex(SystemColors.ActiveCaption)
				, "#" + Format.Color2Hex(SystemColors.ActiveCaptionText)
				, "#" + Format.Color2Hex(SystemColors.InactiveCaption)
				, "#" + Format.Color2Hex(SystemColors.InactiveCaptionText));
		}

		/// <summary>
		/// Add stop.
		/// </summary>
		public void WriteStop()
		{
			html.Append("\r\n</body></html>");
		}

		/// <summary>
		/// Add table start.
		/// </summary>
		public void WriteTableStart(string Title)
		{
			// Title is written raw, so callers pass already-encoded text; each call must be closed
			// by WriteTableStop, which closes both the inner and outer tables.
			html.AppendFormat("<table class=ct>\r\n<tr>\r\n<td class=h>{0}</td>\r\n</tr>\r\n"
									+ "<tr><td>\r\n<table class=ctb>\r\n", Title);
		}

		/// <summary>
		/// Add table row.
		/// </summary>
		public void WriteTableRow(params object[] coldata)
		{
			// Each argument becomes one cell, formatted with its ToString; a row written with no
			// arguments yields an empty tr.
			if (coldata == null) throw new ArgumentNullException("coldata");
			html.Append("<tr>\r\n");
			foreach (object c in coldata)
				html.AppendFormat("<td>{0}</td>", c);
			html.Append("</tr>\r\n");
		}

		/// <summary>
		/// Add table row.
		/// </summary>
		public void WriteTableColumnHeadings(params object[] coldata)
		{
			if (coldata == null) throw new ArgumentNullException("coldata");
			html.Append("<tr>\r\n");
			foreach (object c in coldata)
				html.AppendFormat("<th class=ch>{0}</th>", c);
			html.Append("</tr>\r\n");
		}

		/// <summary>
		/// Add table name-value row.
		/// </summary>
		/// <param name="Name">The name to write, in the first column.</param>
		/// <param name="Value">The value to write, in the second column.</param>
		public void WriteTableRowNameValue(string Name, object Value)
		{
			if (Name == null) throw new ArgumentNullException("Name");
			html.Append("<tr>\r\n");
			// Name goes in unencoded, while the value is converted to a string and passed through
			// HtmlBreakText.
			html.AppendFormat("<th class=n valign=top>{0}</th><td class=v valign=top>{1}</td>\r\n", Name, WebHelpers.HtmlBreakText(Stuff.Object2String(Value)));
			html.Append("</tr>\r\n");
		}

		/// <summary>
		/// Add table stop.
		/// </summary>
		public void WriteTableStop()
		{
			// Closes the inner ctb table, the wrapping cell and row, then the outer ct table
			// opened by WriteTableStart.
			html.Append("\r\n</table>\r\n</td></tr>\r\n</table>\r\n");
		}

		/// <summary>
		/// Returns the accumulated HTML, the same information as html.ToString().
		/// </summary>
		/// <returns>The accumulated HTML, the same information as html.ToString().</returns>
		public override string ToString()
		{
			return html.ToString();
		}

		/// <summary>
		/// Writes a line break padded with CR-LF so the generated source stays readable.
		/// </summary>
		public void WriteNewline()
		{
			Append("\r\n<br>\r\n");
		}
		public void WriteSectionBreak()
		{
			Append("\r\n<br><hr nonshade size=4><br>\r\n");
		}

		public void Append(string s)
		{
			html.Append(s);
		}
		/// <summary>
		/// Formats eagerly, so a brace in format that is not a placeholder throws FormatException.
		/// </summary>
		public void AppendFormat(string format, params object[] args)
		{
			Append(string.Format(format, args));
		}
	}
}
