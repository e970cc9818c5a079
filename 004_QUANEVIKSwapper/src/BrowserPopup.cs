using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.Swapper
{
	public class BrowserPopup : System.Windows.Forms.Form
	{
		/// <summary>
		/// Or HTML body.
		/// </summary>
		public string HTML;

		private HTMLViewer htmlViewer;

		/// <summary>
		/// The popup is owned by f, so it stays above f and closes with it. The method returns
		/// right after Show, without waiting.
		/// </summary>
		public static System.Windows.Forms.Form Create(Form f, string title, string HTMLBody)
		{
			Form nf = new BrowserPopup(f.Icon, title, HTMLBody);
			nf.ShowInTaskbar = false;
			f.AddOwnedForm(nf);
			nf.Show();
			return nf;
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		string LastFileName = null;
		bool loaded = false;

		public BrowserPopup(System.Drawing.Icon icon, string title, string HTMLBody)
		{
			//
			// Required for Windows Form Designer support
			//
			
			try
			{
				// A failure here is logged and construction goes on, so title, icon and HTML are
				// still set.
				InitializeComponent();
			}
			catch(Exception e)
			{
				JBT.DebugMessages.WriteException(e);
			}

			this.Text = title;

			if(icon != null)
				this.Icon = icon;

			this.HTML = HTMLBody;
		}

		/// <summary>
		/// Deletes the file whose name ShowHTML last returned, so a popup holds at most one such
		/// file at a time.
		/// </summary>
		void Clean()
		{
			if(LastFileName != null)
			{
				System.IO.File.Delete(LastFileName);
				LastFileName = null;
			}
		}

		/// <summary>
		/// Set the HTML body of the browser.
		/// </summary>
		public void SetHTMLBody(string HTML)
		{	Clean();
			LastFileName = htmlViewer.ShowHTML(HTML);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.htmlViewer = new HTMLViewer();
			this.SuspendLayout();
			// 
			// htmlViewer
			// 
			this.htmlViewer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.htmlViewer.Name = "htmlViewer";
			this.htmlViewer.Size = new System.Drawing.Size(575, 423);
			this.htmlViewer.TabIndex = 0;
			// 
			// BrowserPopup
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(575, 423);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                 this.htmlViewer});
			this.Name = "BrowserPopup";
			this.Text = "BrowserPopup";
			this.Load += new System.EventHandler(this.BrowserPopup_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void BrowserPopup_Load(object sender, EventArgs e)
		{
			// The loaded flag makes the constructor's HTML display only once. Later content goes
			// through SetHTMLBody.
			if(!loaded)
			{
				SetHTMLBody(HTML);
				loaded = true;
			}
		}
	}
}
