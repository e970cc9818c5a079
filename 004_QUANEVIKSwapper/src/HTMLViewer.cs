using System;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// A general purpose control to browse the internet for examples or tutorial type info.
	/// </summary>
	public class HTMLViewer : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label label1;
		private AxSHDocVw.AxWebBrowser browser;

		public HTMLViewer()
		{
		}

		private string urlLast;

		/// <summary>
		/// The browser is built on first use, not in the constructor, so a viewer that is never
		/// shown never creates the ActiveX control.
		/// </summary>
		private AxSHDocVw.AxWebBrowser b
		{
			get
			{
				if (browser == null)
				{
					InitializeComponent();
					// Silent keeps the browser from raising its own script-error dialogs.
					browser.Silent = true;
					ShowURL("about:blank");
				}
				return browser;
			}
		}

		/// <summary>
		/// Show a given URL in this browser control.
		/// </summary>
		/// <param name="url">Show this URL.</param>
		public void ShowURL(string url)
		{
			urlLast = url;
			ShowURL(b, url);
		}

		/// <summary>
		/// Show the given HTML.
		/// </summary>
		/// <param name="HTML">Some HTML to show.</param>
		public string ShowHTML(string HTML)
		{
			urlLast = ShowHTML(b, HTML);
			return urlLast;
		}

		protected static void ShowURL(AxSHDocVw.AxWebBrowser browser, string url)
		{
			try
			{
				object obj = null;

				// Stopping first cancels any navigation still in progress before the new one
				// starts.
				browser.Stop();
				// The optional flags, target frame, post data and headers all take null through
				// the one shared reference.
				browser.Navigate(url, ref obj, ref obj, ref obj, ref obj);
			}
			catch (Exception e)
			{
				QUANEVIK.ZALDETOR.DebugMessages.WriteException(e);
			}
		}

		protected static string ShowHTML(AxSHDocVw.AxWebBrowser browser, string HTML)
		{
			// Each call makes a new temp file and returns its path; this method never deletes it,
			// and the file must still exist when the browser loads it.
			string Temp = System.IO.Path.GetTempFileName();
			System.IO.Stream s = null;

			try
			{
				s = System.IO.File.OpenWrite(Temp);
				byte[] Buf = QUANEVIK.ZALDETOR.Raw.String2Buf(HTML);
				s.Write(Buf, 0, Buf.Length);
				s.Flush();
				s.Close();
				s = null;

				ShowURL(browser, Temp);
			}
			catch (Exception e)
			{
				QUANEVIK.ZALDETOR.DebugMessages.WriteException(e);
			}
			// Closes the stream only if the write failed before it was closed in the try.
			if (s != null) s.Close();
			return Temp;
		}



		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}

			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(HTMLViewer));
			label1 = new System.Windows.Forms.Label();
			browser = new AxSHDocVw.AxWebBrowser();
			((System.ComponentModel.ISupportInitialize)(browser)).BeginInit();
			SuspendLayout();
			label1.Location = new System.Drawing.Point(16, 40);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(120, 72);
			label1.TabIndex = 0;
			label1.Text = "htmlviewer2";
			browser.Dock = System.Windows.Forms.DockStyle.Fill;
			browser.Enabled = true;
			browser.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("browser.OcxState")));
			browser.Size = new System.Drawing.Size(400, 312);
			browser.TabIndex = 1;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																																	browser,
																																	label1});
			Name = "HTMLViewer";
			Size = new System.Drawing.Size(400, 312);
			((System.ComponentModel.ISupportInitialize)(browser)).EndInit();
			ResumeLayout(false);

		}
		#endregion
	}
}
