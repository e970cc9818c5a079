// Plain stand-in for Internet Explorer's WebBrowser ActiveX interop (AxSHDocVw.AxWebBrowser, made by
// aximp from shdocvw.dll; there is no IE here). It keeps the members QUANEVIK.Swapper's TabPageHtml and
// HTMLViewer use, and shows the text of the page it is navigated to in a read-only text box.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace AxSHDocVw
{
	public delegate void DWebBrowserEvents2_StatusTextChangeEventHandler(object sender, DWebBrowserEvents2_StatusTextChangeEvent e);
	public delegate void DWebBrowserEvents2_FileDownloadEventHandler(object sender, DWebBrowserEvents2_FileDownloadEvent e);

	/// <summary>
	/// The text the browser shows in its status bar.
	/// </summary>
	public class DWebBrowserEvents2_StatusTextChangeEvent
	{
		public string text;

		public DWebBrowserEvents2_StatusTextChangeEvent(string text)
		{
			this.text = text;
		}
	}

	/// <summary>
	/// IE raises FileDownload before it hands content it cannot show to a download. This stand-in shows
	/// every page as text, so it never raises it.
	/// </summary>
	public class DWebBrowserEvents2_FileDownloadEvent
	{
	}

	/// <summary>
	/// A browser that shows pages as plain text. Navigate fetches an http(s) or file URL, or a local
	/// path, on a pool thread; the page's text (HTML turned into readable text), or the error, then
	/// fills the control.
	/// </summary>
	public class AxWebBrowser : Control, ISupportInitialize
	{
		public event DWebBrowserEvents2_StatusTextChangeEventHandler StatusTextChange;
		public event DWebBrowserEvents2_FileDownloadEventHandler FileDownload;

		/// <summary>
		/// IE's switch against its own dialog boxes; this stand-in shows none.
		/// </summary>
		public bool Silent { get; set; }

		/// <summary>
		/// The saved state of the ActiveX control; the forms' resources hold none (null).
		/// </summary>
		public AxHost.State OcxState { get; set; }

		private readonly TextBox textBox;

		/// <summary>
		/// Counts Navigate and Stop calls (on the UI thread), so a page that arrives after a newer
		/// navigation or a Stop is dropped.
		/// </summary>
		private int navigation;

		/// <summary>
		/// A page that arrived before the control had a window; shown when the window is made.
		/// </summary>
		private Page pending;
		private readonly object sync = new object();

		private class Page
		{
			public readonly int navigation;
			public readonly string text;
			public readonly string status;

			public Page(int navigation, string text, string status)
			{
				this.navigation = navigation;
				this.text = text;
				this.status = status;
			}
		}

		private delegate void PageHandler(Page p);

		public AxWebBrowser()
		{
			textBox = new TextBox();
			textBox.Multiline = true;
			textBox.ReadOnly = true;
			textBox.ScrollBars = ScrollBars.Vertical;
			textBox.BackColor = SystemColors.Window;
			textBox.Dock = DockStyle.Fill;
			Controls.Add(textBox);
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		/// <summary>
		/// Shows the page at URL. The flags, target frame, post data and headers are not used (the
		/// callers pass null for each).
		/// </summary>
		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			int n = ++navigation;
			if (URL.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
			{
				Show(new Page(n, "", "Done"));
				return;
			}
			OnStatusTextChange("Opening page " + URL + "...");
			ThreadPool.QueueUserWorkItem(new WaitCallback(Fetch), new object[] { n, URL });
		}

		/// <summary>
		/// Cancels the navigation in progress; the page shown stays.
		/// </summary>
		public void Stop()
		{
			++navigation;
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			Page p;
			lock (sync)
			{
				p = pending;
				pending = null;
			}
			if (p != null)
				Show(p);
		}

		private void OnStatusTextChange(string text)
		{
			if (StatusTextChange != null)
				StatusTextChange(this, new DWebBrowserEvents2_StatusTextChangeEvent(text));
		}

		/// <summary>
		/// Runs on a pool thread: loads the page and hands it to the UI thread.
		/// </summary>
		private void Fetch(object state)
		{
			object[] args = (object[]) state;
			int n = (int) args[0];
			string url = (string) args[1];
			Page p;
			try
			{
				p = new Page(n, Load(url), "Done");
			}
			catch (Exception e)
			{
				p = new Page(n, "The page cannot be displayed.\r\n\r\n" + url + "\r\n\r\n" + e.Message, e.Message);
			}

			lock (sync)
			{
				if (!IsHandleCreated)
				{
					pending = p;
					return;
				}
			}
			try
			{
				BeginInvoke(new PageHandler(Show), new object[] { p });
			}
			catch (InvalidOperationException)
			{
				// The control was closed meanwhile.
			}
		}

		private void Show(Page p)
		{
			if (p.navigation != navigation)
				return;
			textBox.Text = p.text.Replace("\r\n", "\n").Replace("\n", "\r\n");
			OnStatusTextChange(p.status);
		}

		/// <summary>
		/// The text of the page at url: an http(s) URL is fetched, anything else is read as a file (a
		/// file URL or a path). Pages are HTML unless the server says text/plain or the file is .txt.
		/// </summary>
		private static string Load(string url)
		{
			byte[] buf;
			string contentType = null;
			Uri uri;
			if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
			{
				using (WebResponse rs = WebRequest.Create(uri).GetResponse())
				using (Stream s = rs.GetResponseStream())
				{
					contentType = rs.ContentType;
					MemoryStream ms = new MemoryStream();
					s.CopyTo(ms);
					buf = ms.ToArray();
				}
			}
			else
			{
				string path = uri != null && uri.IsFile ? uri.LocalPath : url;
				buf = File.ReadAllBytes(path);
				if (string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase))
					contentType = "text/plain";
			}

			Encoding enc = Charset(rCharset, contentType);
			if (enc == null)
				enc = Charset(rMetaCharset, Encoding.ASCII.GetString(buf, 0, Math.Min(buf.Length, 1024)));
			if (enc == null)
				enc = Encoding.Default;
			string text;
			using (StreamReader r = new StreamReader(new MemoryStream(buf), enc, true))
				text = r.ReadToEnd();

			if (contentType != null && contentType.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
				return text;
			return HtmlText.ToText(text);
		}

		private static readonly Regex rCharset = new Regex(@"charset\s*=\s*[""']?([-\w.:]+)", RegexOptions.IgnoreCase);
		private static readonly Regex rMetaCharset = new Regex(@"<meta[^>]*charset\s*=\s*[""']?([-\w.:]+)", RegexOptions.IgnoreCase);

		/// <summary>
		/// The encoding a charset names in s (a Content-Type, or a page's meta tag), or null.
		/// </summary>
		private static Encoding Charset(Regex r, string s)
		{
			if (s == null)
				return null;
			Match m = r.Match(s);
			if (!m.Success)
				return null;
			try
			{
				return Encoding.GetEncoding(m.Groups[1].Value);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
