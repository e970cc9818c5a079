/*
 * A tab page filled by an embedded web browser control that loads its URL once, the first time the
 * tab is activated while visible. The parameterless constructor uses about:blank.
 */
namespace QUANEVIK.Swapper {
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	using QUANEVIK.ZALDETOR;
	using QUANEVIK.Servent;


	using AxSHDocVw; 

	public class TabPageHtml : TabPageBase {
		public TabPageHtml() : this("about:blank") {
		}

		#region Wacky vars
		private AxSHDocVw.AxWebBrowser axWebBrowser;
		private System.ComponentModel.IContainer components = null;
		#endregion
		/// <summary>
		/// Read only when the first navigation happens, so changing it before then decides which
		/// page loads.
		/// </summary>
		public string URL = "";
		/// <summary>
		/// Set once the first navigation is issued, so ShowURL never navigates twice.
		/// </summary>
		private bool URLShown_p = false;


		public TabPageHtml(string URL) {
			this.InitializeComponent();
			this.URL = URL;
			
			this.axWebBrowser.StatusTextChange += new DWebBrowserEvents2_StatusTextChangeEventHandler(this.navigationstatus);
			this.axWebBrowser.FileDownload += new DWebBrowserEvents2_FileDownloadEventHandler(this.downloadcomplete);

		}

		private void navigationstatus(object sender,DWebBrowserEvents2_StatusTextChangeEvent e) {
		}

		private void downloadcomplete(object sender,DWebBrowserEvents2_FileDownloadEvent e) {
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
		private void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(TabPageHtml));
			this.axWebBrowser = new AxSHDocVw.AxWebBrowser();
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser)).BeginInit();
			this.SuspendLayout();
			// 
			// axWebBrowser
			// 
			this.axWebBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.axWebBrowser.Enabled = true;
			this.axWebBrowser.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWebBrowser.OcxState")));
			this.axWebBrowser.Size = new System.Drawing.Size(714, 518);
			this.axWebBrowser.TabIndex = 0;
			// 
			// TabPageHtml
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.axWebBrowser});
			this.Name = "TabPageHtml";
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void ShowURL() {
			// When not visible, this returns without setting the flag.
			if (this.URLShown_p || !this.Visible) {
				return;
			}
			this.URLShown_p = true;
			this.browser_navigate(this.URL);
		}

		/// <summary>
		/// Navigates at once, ignoring the shown flag, so it can move the browser at any time.
		/// </summary>
		public void browser_navigate(string url) {
			// One null object is passed by reference for all four optional Navigate arguments.
			object o = null;
			this.axWebBrowser.Navigate(url,ref o,ref o,ref o,ref o);
		}

		protected override void ActivateFirstTime() {
			this.ShowURL();
		}
	}
}
