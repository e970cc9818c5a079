/*
 * Shows the pending downloads of a transfer list as rows in a Windows Forms tab page, and lets the
 * user start, open, retry or abort them. Init stores the transfer list that SetText2 and
 * PopulateAProc walk, so it must run before either of them. Init also hooks the download-completed
 * event, which leads to sound, flash and dialog notices and a refresh. PopulateAProc creates or
 * updates one row per Pending transfer not marked aborted, stamps each row with the current tick
 * count, and lets the container drop rows not stamped in that pass. The DownloadHit overloads add
 * hits to the shared servent transfer list, save each new transfer and call WatermarkTickle.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Windows.Forms;

using QUANEVIK.Servent;
using static QUANEVIK.Servent.Connection;
using QUANEVIK.Servent.TransferStuff;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;
using static QUANEVIK.ZALDETOR.Comparers;

namespace QUANEVIK.Swapper
{
	#region Downloads TabPage Class

	/// <summary>
	/// this is a downloads nuetral class.  It should be useful in a generic scenario for any p2p that uses the QUANEVIK.Servent.dll
	/// </summary>
	/// 
	public class DownloadsTabPage : TabPageListingWithInfo
	{
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Static flags shared by every instance; DownloadFinished reads them to decide whether to
		/// beep and whether to flash the window.
		/// </summary>
		public class Vs
		{
			public static bool BeepOnDownloadComplete = true;
			public static bool FlashOnDownloadComplete = true;
		}

		/// <summary>
		/// Row for one Transfer, held as the row's UserData; SetFieldsVariable caches counts and a
		/// fraction that GetField then hands to the columns.
		/// </summary>
		private class DownloadItem : DetailedViewItem
		{
			private DownloadsTabPage		dtp;
			private double					pct;
			private int ucposs;
			private int hitsgood;
			private int hitsactive;
			private int hitsactivewithdata;

			///////////////////////////////////////////////////////////////////
			#region Accessers

			public Transfer t
			{
				get
				{
					// Casts the UserData that the constructor passed to the base class.
					return ((Transfer)UserData);
				}
			}
			#endregion

			public DownloadItem(ListViewContainer lvc, object[] dr, Transfer t, DownloadsTabPage dtp) 
				: base(lvc, dr, null, t)
			{
				this.dtp = dtp;
				// The row icon is chosen from the transfer's content type.
				ImageIndex = GUIStuff.GetMimeIndex(t.ContentType);
			}

			public void SetFieldsVariable()
			{
				// The counters are reset on every call so they reflect only the current hit state;
				// any exception while walking the hits is swallowed and leaves whatever partial
				// counts were reached.
				ucposs = hitsgood = hitsactive = hitsactivewithdata = 0;
				try
				{
					foreach(Hit hct in t.HitList)
					{
						if (Hit.State.Valid == hct.state)
						{
							hitsgood++;

							// Only the first active span of each valid hit is looked at, because
							// of the break. Example: spans [inactive, active with 0 bytes, active
							// with 500 bytes] add 1 to hitsgood and 1 to hitsactive but 0 to
							// hitsactivewithdata.
							foreach(Span ct in hct.SpanList)
							{
								if (ct.Active)
								{
									hitsactive++;

									if (ct.bytesProcessed > 0)
									{
										hitsactivewithdata++;
									}
									break;
								}
							}
						}
					}
				}
				catch (Exception){}

				#region Recalc pct
				long z = t.BytesDownloaded;
				// Fraction of bytes received, e.g. 250 of 1000 gives 0.25; a Length of 0 yields
				// NaN or Infinity from double division instead of an exception.
				pct = (double)z / (double)t.Length;
				#endregion Recalc pct

				// Pushes the freshly computed fields into the row.
				SetRow(dtp.ListingItems);
			}
			
			/// <summary>
			/// Maps a column name to its value; any name not listed returns null.
			/// </summary>
			public override object GetField(string FieldName)
			{
				switch (FieldName)
				{
					case "Name":
						return t.FileNameLocal;

					case "Size":
						return t.Length;

					case "Downloaded":
						return t.BytesDownloaded;

					case "Progress Bar":
						return new QUANEVIK.ZALDETOR.Comparers.ProgressBar(pct);

					case "Progress":
						// Text is the percentage with at most one decimal and the sort key is pct
						// times 1000, truncated: 0.2537 shows "25.4%" with key 253.
						return new NamedNum(string.Format("{0:0.#%}", pct), (long)(pct * 1000));

					case "Active":
						return hitsactivewithdata;

					case "Connecting":
						return hitsactive;

					case "Known":
						return hitsgood;

					case "UCPoss":
						return ucposs;

					case "RHits":
						return t.ResearchHits;

					case "RLast":
						if (t.ResearchTimes.Count > 0)
						{
							// The front entry of ResearchTimes is read as an int tick count and
							// converted to a DateTime for display.
							int tc = (int) t.ResearchTimes.Peek();
							return Stuff.TickCount2DateTime(tc);
						}
						return null;
				}

				return null;
			}		
			
		}


		private QUANEVIK.Servent.TransferStuff.TransferList							transfers;

		/// <summary>
		/// Starts at -1 so that the first SetText2 call always sets the label's visibility,
		/// whichever count it finds.
		/// </summary>
		int SetText2LastCnt = -1;		
		/// <summary>
		/// Keys are hash codes of transfers the user aborted. DeleteDesired adds them and nothing
		/// here removes them; SetText2 and PopulateAProc skip matching transfers even while they
		/// are still Pending.
		/// </summary>
		protected readonly Hashtable			htAbortedTransferHashCodes = new Hashtable();

		///////////////////////////////////////////////////////////////////
		#region Constructor

		public DownloadsTabPage()
			: base()
		{
			InitializeComponent();

			// Puts a menu on the empty-list label so a URL can be downloaded when no rows exist.
			labelNoListing.ContextMenu = new ContextMenu();
			labelNoListing.ContextMenu.MenuItems.Add(new System.Windows.Forms.MenuItem("Download URL...", new EventHandler(this.SelectUrlToDownload)));
			labelNoListing.Text = "There are no downloads in progress.  " +
				"\r\nTo intiate a new download, " +
				"\r\nselect a file from the search page and press the Download button.";
			InitListing("Downloads.xml", "Name ASC");

			this.listView.SmallImageList = QUANEVIK.ZALDETOR.Forms.GUIStuff.MimeImageListSmall;
			this.listView.LargeImageList = QUANEVIK.ZALDETOR.Forms.GUIStuff.MimeImageListLarge;
		}

		#endregion

		/// <summary>
		/// Zeroes the retry and connect timestamps on every hit of each selected download, then
		/// calls WatermarkTickle on the servent downloads, as DownloadHit does after adding
		/// transfers.
		/// </summary>
		protected void ClearTimeouts(object sender, System.EventArgs e)
		{
			foreach(DownloadItem z in listView.SelectedItems)
			{
				foreach(Hit h in z.t.HitList)
				{
					h.tcEarliestPossibleRetryAttempt = 0;
					h.tcLastConnectAttempt = 0;
				}
			}

			App.Instance().serventDownloads.WatermarkTickle();
		}


		protected override ContextMenu CreateContextMenu()
		{
			// Abort, Open and Retry are enabled only when at least one row is selected.
			int itemSelectedCount = guicontainer.SelectedItemsCount;

			ContextMenu cm = new ContextMenu();

			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Abort", new System.EventHandler(this.buttonDelete_Click), Images.Delete, itemSelectedCount > 0));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Open", new System.EventHandler(this.buttonOpen_Click), Images.Open, itemSelectedCount > 0));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Retry", new System.EventHandler(this.ClearTimeouts), Images.Redo, itemSelectedCount > 0));
			cm.MenuItems.Add(new JBT.Forms.MenuItem2("-"));
			cm.MenuItems.Add(new JBT.Forms.MenuItem2("Download URL...", new System.EventHandler(this.SelectUrlToDownload)));
			cm.MenuItems.Add(new JBT.Forms.MenuItem2("-"));
			cm.MenuItems.Add(CreateContextChooseDetails());
			cm.MenuItems.Add(CreateContextViewMenu());

			return cm;
		}

		protected void SelectUrlToDownload(object sender, System.EventArgs args)
		{
			SimpleTextboxDialog dialog = new SimpleTextboxDialog();
			dialog.Init("Download URL...", "Enter a URL to download", "http://");
			dialog.ShowDialog(App.Instance());

			// Continues only when the dialog closed with True; text that Uri cannot parse shows a
			// warning and nothing is started.
			if (dialog.CloseState == Ternary.True)
			{
				Uri uri;
				try
				{
					uri = new Uri(dialog.textBox.Text);
				}
				catch (UriFormatException)
				{
					MessageBox.Show(App.Instance(), "The text entered is not a valid URL.", "Download URL...", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				DownloadItemOld(uri, null);
			}
		}

		///////////////////////////////////////////////////////////////////
		#region Initialize

		public void Init(QUANEVIK.Servent.TransferStuff.TransferList transfers)
		{
			this.transfers = transfers;

			transfers.DownloadCompletedEvent.OnSimpleEventHandler += new QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventHandler(DownloadFinished);

			SetText();
		}

		private void DownloadFinished(object sender, QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventArgs e)
		{	
			Transfer t = (Transfer) e.state;
			// Completions of transfers whose purpose is not Download are ignored.
			if (t.purpose != Transfer.Purpose.Download)
				return;

			string dstFileName = t.localFileID.FullName;

			DebugMessages.WriteLine(String.Format("Download completed {0}", dstFileName));
			SetText();

			Populate();

			if (DownloadsTabPage.Vs.BeepOnDownloadComplete)
			{
				// Plays this fixed wave file if it exists, otherwise the system default beep.
				string notifyPath = @"c:\windows\media\notify.wav";
				if (File.Exists(notifyPath))
				{
					Feedback.PlaySound(notifyPath, JBT.Feedback.PlaySoundOptions.SND_FILENAME | JBT.Feedback.PlaySoundOptions.SND_ASYNC);
				}
				else
				{
					Feedback.MessageBeep(JBT.Feedback.MessageBeepType.SystemDefault);
				}
			}

			if (DownloadsTabPage.Vs.FlashOnDownloadComplete)
			{
				Feedback.FlashWindow(App.Instance(), false);
			}

			if (DownloadComplete.ShowDialogOnDownloadComplete)
			{
                DownloadComplete.Create(dstFileName);
			}
		}
	
		#endregion

		protected override void SetText2()
		{
			// The loop stops at the first match, so the count is only ever 0 or 1 and acts as a
			// flag.
			int connectionsupcnt = 0;
			foreach(Transfer t in transfers.Transfers)
			{
				if (
					Transfer.State.Pending == t.state
					&&
					!htAbortedTransferHashCodes.Contains(t.GetHashCode())
					)
				{
					connectionsupcnt++;
					break;
				}
			}

			// The label changes only on a transition: it is shown when the count falls to 0 from 1
			// or the initial -1, and hidden when it rises from 0 or -1. Example: -1 then 1 hides
			// it; 1 then 1 leaves it alone.
			if (connectionsupcnt == 0 && this.SetText2LastCnt != 0)
				LabelNoListingShown = true;
			else if (connectionsupcnt > 0 && this.SetText2LastCnt < 1)
				LabelNoListingShown = false;

			SetText2LastCnt = connectionsupcnt;
		}

		protected override void PopulateAProc(GUIContainer gc, object UserData)
		{
			base.PopulateAProc(gc, UserData);
			SetText();

			// Text is updated even when the page is inactive, but rows are rebuilt only while it
			// is active.
			if (false == IsActive)
				return;

			ArrayList arrayAdd = null, arrayKeep = null;
			int tickCountNow;

			tickCountNow = Environment.TickCount;
			foreach(Transfer t in transfers.Transfers)
			{
				if (
					Transfer.State.Pending == t.state
					&& !htAbortedTransferHashCodes.Contains(t.GetHashCode())
					)	
				{

					// Looks up the row already built for this transfer, if any.
					DownloadItem dl = (DownloadItem)Stuff.HashTableFind(this.ItemUserDataMap, t, null);
					if (dl == null)
					{
						dl = new DownloadItem(lvc, lvc.NewRow(), t, this);
						Stuff.ArrayListAdd(ref arrayAdd, dl);
						dl.SetFieldsVariable();
					}

					// Each row kept in this pass gets the same tick stamp, so
					// FindUntouchedItems(tickCountNow) returns rows whose transfers are no longer
					// Pending or were aborted.
					dl.tcTouch = tickCountNow;
					dl.SetFieldsVariable();

					// Rows already shown in the list view go to the keep list; new rows go only to
					// the add list.
					if (dl.ListView != null)
					{
						Stuff.ArrayListAdd(ref arrayKeep, dl);
					}
				}
			}

			if (lvc.AddRemove(arrayAdd, lvc.FindUntouchedItems(tickCountNow), arrayKeep))
				ItemUserDataMap = null;
		}


		#region Windows Forms / Dispose

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// listView
			// 
			this.listView.Size = new System.Drawing.Size(688, 496);
			this.listView.Click += new System.EventHandler(this.listView_Clicked);
			// 
			// DownloadsTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.listView});
			this.Name = "DownloadsTabPage";
			this.Size = new System.Drawing.Size(688, 496);

			this.ResumeLayout(false);
		}
		#endregion

		#endregion

		public Transfer DownloadItemOld(Uri uri, string name)
		{
			// Wraps the URL in a single hit and downloads it with the web server's extension
			// appended.
			Hit hit = new Hit(uri, name, -1);
			Transfer ret = DownloadHit(hit, true, false);
			return ret;
		}

		public Transfer DownloadHit(Hit hit, bool AppendWebserverSuppliedExtension, bool OnlyAddIfInProgress)
		{
			ICollection ic = DownloadHit(new Hit[] {hit}, AppendWebserverSuppliedExtension, OnlyAddIfInProgress);
			// Returns null unless exactly one transfer came back, for example when Add returned
			// null for the hit.
			if (1 != ic.Count)
				return null;

			return ((Transfer) Stuff.GetAnyItem(ic));
		}

		public ICollection DownloadHit(ICollection hits, bool AppendWebserverSuppliedExtension, bool OnlyAddIfInProgress)
		{
			ServentDownloads serventDownloads = App.Instance().serventDownloads;

			// Keyed by transfer, so the returned Keys collection holds each distinct transfer that
			// Add produced.
			Hashtable htAllNewTransfers = new Hashtable();
			foreach(Hit hit in hits)
			{
				Transfer t = serventDownloads.transfers.Add(hit, OnlyAddIfInProgress);
				if (t != null)
				{
					Stuff.HashTableAdd(htAllNewTransfers, t, true);
					t.AppendWebserverSuppliedExtension = AppendWebserverSuppliedExtension;
				}
			}

			// Saving and WatermarkTickle happen only when something was added; SetText and
			// Populate run in every case.
			if (htAllNewTransfers.Count > 0)
			{
				foreach(Transfer t in htAllNewTransfers.Keys)
				{
					serventDownloads.transfers.Save(t);
				}

				serventDownloads.WatermarkTickle();
			}

			SetText();

			Populate();
			return htAllNewTransfers.Keys;
		}

		protected string InfoString()
		{
			// Must run on the UI thread, since it reads the list view's selection.
			DebugMessages.Assert(!InvokeRequired);

			HtmlInfopane htmlInfopane = new HtmlInfopane();
			htmlInfopane.WriteStart();

			ArrayList arraySelected = new ArrayList(listView.SelectedItems);
			int c = arraySelected.Count;

			// Writes file, server and log tables for each selected download, with a section break
			// between downloads but none after the last.
			for(int ctr = 0; ctr < c; ctr++)
			{
				DownloadItem dl = (DownloadItem) arraySelected[ctr];
				Transfer t = dl.t;

				#region File

				htmlInfopane.WriteTableStart("FileInfo:");				
				htmlInfopane.WriteTableRowNameValue("Filename", dl.t.FileNameLocal);
				htmlInfopane.WriteTableRowNameValue("Content-Type", dl.t.ContentType);
				htmlInfopane.WriteTableRowNameValue("BytesDownloaded", t.BytesDownloaded);
				htmlInfopane.WriteTableRowNameValue("Size", t.Length);
				htmlInfopane.WriteTableStop();
				htmlInfopane.WriteNewline();

				#endregion

				#region Servers

				htmlInfopane.WriteTableStart("Servers:");
				htmlInfopane.WriteTableColumnHeadings("Server", "Vendor", "Attempts", "Push", "Active");
				foreach(Hit h in t.HitList)
				{
					htmlInfopane.WriteTableRow(
						h.RemoteMachineServiceIDReadable, 
						ServentBase.vendors.UserAgentFromVendorCode(h.VendorCode),
						h.Attempts,
						h.Push,
						h.ActiveSpans
						);
				}

				htmlInfopane.WriteTableStop();
				htmlInfopane.WriteNewline();
				
				#endregion

				#region Log

				htmlInfopane.WriteTableStart("Connection Log:");
				htmlInfopane.WriteTableColumnHeadings("Time", "Server", "Message");
				IList slogs = dl.t.SLogs.List();
				foreach(CLog l in slogs)
				{
					// Each log entry is cast to ServentBase.LogMessage to read its time and
					// message.
					htmlInfopane.WriteTableRow( ((ServentBase.LogMessage) l).dt, l.cRemoteMachineServiceIDReadable, ((ServentBase.LogMessage) l).Message);
				}
				htmlInfopane.WriteTableStop();

				#endregion

				if (ctr < c - 1)
				{
					htmlInfopane.WriteSectionBreak();
				}
			}

			htmlInfopane.WriteStop();
			return htmlInfopane.ToString();
		}

		protected void listView_Clicked(object sender, System.EventArgs e)
		{
			InfoSetHtml(InfoString());
		}

		protected void buttonMoreSources_Click(object sender, System.EventArgs e)
		{
			foreach(DownloadItem dl in listView.SelectedItems)
			{
				dl.t.ResearchNow(App.Instance().serventManager);
			}
		}

		#region Open

		/// <summary>
		/// This method attempts to open the first segment file of each selected download
		/// </summary>
		/// <param name="colSelected"></param>
		protected override void OpenDesired(ICollection colSelected)
		{
			// colSelected is only checked for null or empty; the loop itself walks
			// listView.SelectedItems.
			if (null == colSelected || 0 == colSelected.Count)
				return;

			DebugMessages.Assert(!InvokeRequired);

			// Any exception ends the loop silently, so later selections are not opened.
			try
			{
				foreach(DownloadItem dl in listView.SelectedItems)
				{
					string shortPath = null;
					foreach(Span span in dl.t.SpansSorted)
					{
						#region First .001 segment
						
						// The span starting at remote offset 0 holds the file's first segment; its
						// local name is joined to the partials folder and opened through the
						// shell. A download with no such span opens nothing.
						if (0 == span.offsetRemoteStart)
						{
							shortPath = span.FileNameLocal;
							break;
						}

						#endregion
					}

					if (null != shortPath)
					{
						string path = Stuff.ConcatPaths(transfers.fs.PathPartials, shortPath);
						Shell.Execute(path);
					}
				}
			}
			catch (Exception)
			{}
		}

		protected void buttonOpen_Click(object sender, System.EventArgs e)
		{
			this.OpenDesired(listView.SelectedItems);
		}

		#endregion

		#region Delete/Abort

		protected override void DeleteDesired(ICollection colSelected)
		{
			if (null == colSelected || 0 == colSelected.Count)
				return;

			DebugMessages.Assert(!InvokeRequired);

			DialogResult result = MessageBox.Show(
				App.Instance(),
				String.Format("Are you sure you want to abort downloading {0} items?", colSelected.Count), 
				"Download abort confirmation", 
				MessageBoxButtons.YesNo, 
				MessageBoxIcon.Question
				);
			// Only an explicit No cancels; the message shows the selection count.
			if (DialogResult.No == result)
				return;

			foreach(DownloadItem dl in colSelected)
			{
				// The hash code is recorded before Abort, so the row is hidden even if Abort
				// throws; that exception is only logged.
				Stuff.HashTableAdd(htAbortedTransferHashCodes, dl.t.GetHashCode(), true);
				try
				{
					dl.t.Abort();
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}

			// Refreshes the label and rows so aborted downloads leave the listing.
			SetText();
			Populate();
		}

		protected void buttonDelete_Click(object sender, System.EventArgs e)
		{
			this.DeleteDesired(listView.SelectedItems);
		}

		#endregion
	}

	#endregion
}
