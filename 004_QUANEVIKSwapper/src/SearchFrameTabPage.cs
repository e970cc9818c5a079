using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent;
using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Swapper
{
	public class SearchFrameTabPage : TabPageBase
	{
		private System.Windows.Forms.Label labelNoSearches;
		private System.Windows.Forms.Splitter splitter1;
		public System.Windows.Forms.Panel panelInfo;
		private Crownwood.Magic.Controls.TabControl tabControlSearches;
		public System.Windows.Forms.Panel panelMain;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;


		#region tabctlpge
		protected class TabPageForSearch :  Crownwood.Magic.Controls.TabPage
		{
			protected readonly SearchTabPage stp;

			public TabPageForSearch(SearchTabPage stp)
			{
				this.stp = stp;

				stp.TitleChanged+=new EventHandler(StpTitleChanged);
			}

			protected void StpTitleChanged(object sender,EventArgs e)
			{
				this.Title = stp.Title;
			}
		}
		#endregion

		#region Startup, shutdown, setup
		public SearchFrameTabPage()
		{
			InitializeComponent();
			App.Starter.SplashScreen.LoadMessage = "App::InitializeSearchBar";

			// The splitter leaves room for one thumbnail plus 16 pixels.
			this.splitter1.SplitPosition = Thumbnail.Vs.ThumbnailSize.Width + 16;

			this.InfoPanel = panelInfo;
			this.SetText();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion Startup, shutdown, setup

		public IList SearchTabPages { get { return new ArrayList(this.ChildPages); } }

		/// <summary>
		/// This is called from TabPageBase.SetText()
		/// </summary>
		protected override void SetText2()
		{
			// SearchTabPages copies ChildPages, so the count is a snapshot; with zero searches the
			// help label is put in front of the panel.
			int count = this.SearchTabPages.Count;
			if(0 == count)
				this.labelNoSearches.BringToFront();
			else
				this.labelNoSearches.SendToBack();
		}

		/// <summary>
		/// The searchframe page is the one with no title on its tab and is
		/// used to house the searches.  Here we catch notification of close
		/// of one of these so we can remove the search if the user wants to
		/// close</summary>
		/// <remarks>If there's only 1 search it will never be called becuase the tabs
		/// vanish when there's only one search</remarks>
		private void tabControlSearches_ClosePressed(object sender, System.EventArgs e)
		{
			Crownwood.Magic.Controls.TabPage tp = this.tabControlSearches.SelectedTab;
			// The Tag set in AddSearch holds the SearchTabPage for each tab.
			SearchTabPage stp = (SearchTabPage) tp.Tag;

			this.RemoveSearch(stp);
		}

		public void RemoveSearch(SearchTabPage stp)
		{
			// Must run on the UI thread; the mutex also guards ChildPages and the tab list against
			// other users of m.
			DebugMessages.Assert(false == InvokeRequired);
			m.WaitOne();

			try
			{
				Crownwood.Magic.Controls.TabPage tp = (Crownwood.Magic.Controls.TabPage) stp.Parent;
				// The query is cancelled before its tab is removed so no hits arrive for a page
				// that is no longer shown.
				stp.qf.Cancel();
				// Under Mono, removing the last page while it holds the focus moves the focus to the
				// tab control with its index still on that page, which then throws; so it is
				// unselected first.
				if (1 == this.tabControlSearches.TabPages.Count)
					this.tabControlSearches.SelectedIndex = -1;
				this.tabControlSearches.TabPages.Remove(tp);
				// The WinForms tab control under Mono keeps the index of a removed selected tab
				// without showing the page that now has it; selecting it again, while a tab remains,
				// shows it.
				int selected = this.tabControlSearches.SelectedIndex;
				if (this.tabControlSearches.TabPages.Count > 0)
				{
					this.tabControlSearches.SelectedIndex = -1;
					this.tabControlSearches.SelectedIndex = selected;
				}
				this.ChildPages.Remove(stp);
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
			finally
			{
				m.ReleaseMutex();
			}

			// SetText runs after the mutex is released, so the empty-page label is updated even
			// when removal throws.
			this.SetText();
		}

		public void AddSearch(QueryFilter qf)
		{
			DebugMessages.Assert(false == InvokeRequired);
			SearchTabPage s = new SearchTabPage(qf, this.InfoPanel);
			s.Dock=DockStyle.Fill;

			TabPageForSearch sfp = new TabPageForSearch(s);

			sfp.Tag = s;
			sfp.Controls.Add(s);

			// The page is added to ChildPages and the tab control before Search starts, so hits
			// and title changes find a hosted page.
			this.ChildPages.Add(s);
			this.tabControlSearches.TabPages.Add(sfp);

			s.Search();
			s.Activate();
			s.SetText();

			this.SetText();
		}
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.panelMain = new System.Windows.Forms.Panel();
            this.tabControlSearches = new Crownwood.Magic.Controls.TabControl();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.panelInfo = new System.Windows.Forms.Panel();
            this.labelNoSearches = new System.Windows.Forms.Label();
            this.panelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelMain
            // 
            this.panelMain.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelMain.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.tabControlSearches,
            this.splitter1,
            this.panelInfo});
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size(720, 520);
            this.panelMain.TabIndex = 2;
            // 
            // tabControlSearches
            // 
            this.tabControlSearches.Appearance = Crownwood.Magic.Controls.TabControl.VisualAppearance.MultiDocument;
            this.tabControlSearches.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlSearches.IDEPixelBorder = false;
            this.tabControlSearches.Name = "tabControlSearches";
            this.tabControlSearches.Size = new System.Drawing.Size(551, 516);
            this.tabControlSearches.TabIndex = 15;
            this.tabControlSearches.ClosePressed += new System.EventHandler(this.tabControlSearches_ClosePressed);
            // 
            // splitter1
            // 
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
            this.splitter1.Location = new System.Drawing.Point(551, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(5, 516);
            this.splitter1.TabIndex = 1;
            this.splitter1.TabStop = false;
            // 
            // panelInfo
            // 
            this.panelInfo.BackColor = System.Drawing.SystemColors.Window;
            this.panelInfo.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelInfo.Dock = System.Windows.Forms.DockStyle.Right;
            this.panelInfo.Location = new System.Drawing.Point(556, 0);
            this.panelInfo.Name = "panelInfo";
            this.panelInfo.Size = new System.Drawing.Size(160, 516);
            this.panelInfo.TabIndex = 2;
            // 
            // labelNoSearches
            // 
            this.labelNoSearches.BackColor = System.Drawing.SystemColors.Window;
            this.labelNoSearches.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelNoSearches.Name = "labelNoSearches";
            this.labelNoSearches.Size = new System.Drawing.Size(720, 520);
            this.labelNoSearches.TabIndex = 14;
            this.labelNoSearches.Text = "There are no searches in progress.  To intiate a new search, enter the criteria i" +
                "n the Search Bar at the top of the page then press the \'GO\' button.";
            this.labelNoSearches.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // SearchFrameTabPage
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.panelMain,
            this.labelNoSearches});
            this.Name = "SearchFrameTabPage";
            this.Size = new System.Drawing.Size(720, 520);
            this.Load += new System.EventHandler(this.SearchFrameTabPage_Load);
            this.panelMain.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		private void SearchFrameTabPage_Load(object sender, System.EventArgs e)
		{
			this.SetText();
		}

		public void Init(TransferList transfers)
		{
			transfers.DownloadCompletedEvent.OnSimpleEventHandler+=new SimpleEvent.SimpleEventHandler(DownloadFinished); // DownloadCompletedEvent
		}

		/// <summary>
		/// Called when a transfer completes.  A finished preview of query hits
		/// is handed to DownloadFinished2(object o) on the UI thread, which
		/// shows its hits in a new search.</summary>
		private void DownloadFinished(object sender, SimpleEvent.SimpleEventArgs e)
		{
			Transfer transfer = (Transfer) e.state;
			// Only transfers whose purpose is BrowseHost turn into a search; every other
			// completed download is ignored here.
			if(Transfer.Purpose.BrowseHost != transfer.purpose)
				return;

			// Transfer completion is handled off the UI thread, so the work that builds controls
			// is marshalled with BeginInvoke; the call returns without waiting.
			QUANEVIK.ZALDETOR.Stuff.DelegateParams1 d = new QUANEVIK.ZALDETOR.Stuff.DelegateParams1(DownloadFinished2);
			BeginInvoke(d,new object [] {e});
		}
		private void DownloadFinished2(object o)
		{
			QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventArgs e = (QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventArgs) o;
			Transfer transfer = (Transfer) e.state;
			// The preview file is read whole, parsed into packets and then deleted, so each
			// finished preview opens one search and leaves no file behind.
			string filename = transfer.localFileID.FullName;

			Stream s = File.OpenRead(filename);
			IList queryHitList = GnutellaPacketProcessor.Parse(s);
			s.Close();
			File.Delete(filename);

			ServentManager sm = App.Instance().serventManager;
			QueryFilter qf;

			// The query has an empty criteria string and no extensions; its hits come from the
			// preview file rather than from a network search.
			qf = new QueryFilter(sm.queryFilters, new Query(0,"",null));
			qf.amBanned = sm.amBanned;
			qf.FriendlyName = transfer.FileNameRemote;

			this.AddSearch(qf);
			App.Instance().ActivePage = App.Instance().PageSearches;

			foreach(GnutellaPacketProcessor.Packet p in queryHitList)
			{
				// Only descriptors whose type is 0x81 are treated as query hits; all other packets
				// in the preview are skipped.
				if(0x81 == (int)p.dh.Type)
				{
					QueryHit qh = (QueryHit) p.p;
					// The descriptor ID is registered with this filter before the hit is passed to
					// the shared filters, so the hit can be routed to this filter.
					qf.WatchDescriptorID(p.dh.DescriptorIDBasePtr);
					sm.queryFilters.NewQueryHit(p.dh,qh);
				}
			}

			// Once the preview hits are loaded the filter is paused, so the tab only shows the
			// hits from the file.
			qf.Pause = true;
		}

		public bool CheckConnectedness(bool ShowUI)
		{
			bool DoSearch = true;
			ServentManager sm = App.Instance().serventManager;
			ServentGnutella sg = App.Instance().serventGnutella;

			// A search is refused only when the client is both poorly connected and AutoConnect is
			// off; either condition alone still allows it.
			if(false == sg.WellConnected && false == sm.AutoConnect)
			{
				DoSearch = false;

				if(ShowUI)
				{
					if(DialogResult.OK == MessageBox.Show(App.Instance(),"Since you are not well connected to the network\r\nand Autoconnect is turned off, your search will \r\nnot yield good results.\r\n\r\nWould you like Autoconnect turned on so that \r\nyour search can be performed?","Search not initiated!",MessageBoxButtons.OKCancel,MessageBoxIcon.Question))
					{
						// Turning AutoConnect on and nudging the watermark starts connecting, and
						// the search then goes ahead without waiting for the connection.
						sm.AutoConnect = true;
						sg.WatermarkTickle();
						DoSearch = true;
					}
				}
			}

			return DoSearch;
		}


		/// <summary>This checks to see if there's enough bandwidth, adult filter, to see if a search should be done within 
		/// this application and if so does lots of stuff to do it (lots of GUI stuff).</summary>
		/// <param name="Criteria">The criteria that should be used when searching</param>
		/// <returns>true if the search was initiated</returns>
		public bool Search(string Criteria)
		{
			return Search(Criteria, 0, Int64.MaxValue, null, null);
		}

		/// <summary>This checks to see if there's enough bandwidth, adult filter, to see if a search should be done within 
		/// this application and if so does lots of stuff to do it (lots of GUI stuff).</summary>
		/// <param name="Criteria">The criteria that should be used when searching</param>
		/// <param name="Min">The minimum file size of an acceptible hit</param>
		/// <param name="Max">The maximum file size of an acceptible hit</param>
		/// <param name="MimeExpressions">A string of file extensions such as "*.jpg;*.mp3"</param>
		/// <returns>true if the search was initiated</returns>
		public bool Search(string Criteria, long Min, long Max, string MimeExpressions, string MimeExpressionsFriendlyName)
		{
			// Accepting the warning turns the adult filter off for all later searches, not just
			// this one; Cancel aborts before any connection check.
			if(SearchTabPage.Vs.UseAdultFilter && true == SearchTabPage.Vs.AdultFilter.IsMatch(Criteria))
			{
				if(DialogResult.OK == MessageBox.Show(App.Instance(),"Your search criteria contains words flagged by the adult filter.\r\nPress OK to turn off the filter, or Cancel to abort the search.","Adult filter warning",MessageBoxButtons.OKCancel,MessageBoxIcon.Question))
				{
					SearchTabPage.Vs.UseAdultFilter = false;
				}
				else 
					return false;
			}


			if(false == CheckConnectedness(true))
				return false;


			ArrayList extensions = new ArrayList();
			// A default outbound URN filter, when set, rides along as a legacy extension on every
			// criteria search.
			if(null != Query.Vs.urnFilterDefaultOut)
				extensions.Add(QUANEVIK.Servent.Extensions.ExtensionLegacy.Create(Query.Vs.urnFilterDefaultOut));


			return Search2(null,extensions,Criteria,true,Min,Max,MimeExpressions,MimeExpressionsFriendlyName);
		}
		public void SearchUrn(string urn, string displayName)
		{
			ArrayList extensions = new ArrayList();
			// A URN search sends no text criteria and skips cleaning, so it is not subject to the
			// minimum criteria length.
			extensions.Add(Servent.Extensions.ExtensionLegacy.Create((Servent.Extensions.ExtensionDataBase)Servent.Extensions.ExtensionDataURN.Create(urn)));

			Search2(displayName,extensions,null,false,0,long.MaxValue,null,null);
		}

		/// <summary>This does the actual search via a Query/QueryFilter</summary>
		/// <param name="extensions">GGEP style extensions to the search</param>
		/// <param name="Criteria">The criteria in a Query style (should already be cleaned and if not say so as CleanCriteria</param>
		/// <param name="CleanCriteria">Whether the Criteria is [not] already cleaned</param>
		/// <param name="FileSizeMin">The minumum file size to allow from search hits</param>
		/// <param name="FileSizeMax">The maximum file size to allow from search hits</param>
		/// <param name="MimeExpressions">Semicolon delimeted list of file extensions that begin with "." or else the entire search will be terminated</param>
		/// <param name="MimeExpressionsFriendlyName">Raw track title (for non-Gnutella network only!!!  A search originating from this client on the Gnutella network must have this set to null</param>
		/// <returns>true if the search was initiated</returns>
		bool Search2(string FriendlyName, ArrayList extensions, string Criteria, bool CleanCriteria, long FileSizeMin, long FileSizeMax, string MimeExpressions, string MimeExpressionsFriendlyName)
		{
			if(QUANEVIK.ZALDETOR.Stuff.StringHasNoData(MimeExpressions))
				MimeExpressions = "*/*";


			ServentManager sm = App.Instance().serventManager;

			// Create this object only if necessary
			if("*/*" != MimeExpressions || FileSizeMin > 0 || FileSizeMax < Int64.MaxValue)
			{
				QUANEVIK.Servent.Extensions.ExtensionDataQueryStuff edqs = new QUANEVIK.Servent.Extensions.ExtensionDataQueryStuff();
				edqs.MimeExpressions = MimeExpressions;
				edqs.Min = FileSizeMin;
				edqs.Max = FileSizeMax;

				extensions.Add(QUANEVIK.Servent.Extensions.ExtensionGGEP.Create(edqs,"Query"));
			}

			// Construct the query
			Query q = null;
			try
			{
				// Cleaning can throw, for example on criteria shorter than
				// MinSearchCriteriaLength; any exception here cancels the search with a message.
				if(CleanCriteria)
					Criteria = Query.Clean(Criteria,Query.Vs.MinSearchCriteriaLength);
				q = new Query(0, Criteria, extensions);
			}
			catch(Exception e)
			{
				MessageBox.Show(App.Instance(),String.Format("There was a problem with your search:\n{0}",e.Message),"Search NOT initiated!",MessageBoxButtons.OK,MessageBoxIcon.Error);
				return false;
			}


			// Create the query filter
			QueryFilter qf = new QueryFilter(sm.queryFilters,q);
			qf.amBanned = sm.amBanned;
			qf.MimeExpressions = MimeExpressions;
			qf.FilterFileSize = true;
			qf.FileSizeMin = FileSizeMin;
			qf.FileSizeMax = FileSizeMax;
			qf.MimeExpressionsFriendlyName = MimeExpressionsFriendlyName;
			if(QUANEVIK.ZALDETOR.Stuff.StringHasData(FriendlyName))
				qf.FriendlyName = FriendlyName;
			else
				qf.FriendlyName = qf.FriendlyNameGenerate();


			// Show the query in the UI.
			SearchFrameTabPage sfp = App.Instance().PageSearches;
			sfp.AddSearch(qf);
			App.Instance().ActivePage = sfp;


			return true;
		}
	}
}
