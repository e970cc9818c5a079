/*
 * Lists the hosts returned by serventManager.GetDiscoveredHosts, one row per Pong. The list is
 * rebuilt only on activation and on Refresh, because PeriodicUpdate is empty. The context menu
 * enables Browse only if some selected host shares files, and Connect only if anything is
 * selected. Browse queues a directory-listing download from each sharing host and then saves the
 * download list once. Connect passes every selected host to the first ServentGnutella found among
 * the servents.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using QUANEVIK.Servent;
using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Swapper
{
	public class DiscoveredHostsTabPage : TabPageListing
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DiscoveredHostsTabPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The host column is typed as a HostStruct so sorting works on that type rather than
			// on plain text. The other columns are numbers or text.
			JBT.Forms.GUIContainer.TableColumn[] aCols = new JBT.Forms.GUIContainer.TableColumn[]
				{
					new JBT.Forms.GUIContainer.TableColumn("Host", typeof(QUANEVIK.ZALDETOR.Comparers.HostStruct), 200),
					new JBT.Forms.GUIContainer.TableColumn("Shared Files", typeof(int), 100),
					new JBT.Forms.GUIContainer.TableColumn("Shared KBytes", typeof(int), 100),
					new JBT.Forms.GUIContainer.TableColumn("Extensions", typeof(string), 300)
				};
			SetColumns(aCols, 0);

			SetDefaultSort("Host ASC");
		}

		protected override void Activate2()
		{
			base.Activate2();
			Populate();
		}

		public override void PeriodicUpdate()
		{
		}

		/// <summary>
		/// Fills one row in column order and keeps its Pong as UserData, where the menu handlers
		/// read it back through p.
		/// </summary>
		private class HostItem : JBT.Forms.ListViewContainer.Item
		{
			public Pong p
			{
				get{ return (Pong)UserData; }
			}

			public HostItem(JBT.Forms.ListViewContainer lvc, object[] dr, Pong p) 
				: base(lvc, dr, p)
			{
				dr[0] = new JBT.Comparers.HostStruct(
					JBT.Stuff.StringLeft(p.HostName, ":6346", false));
				dr[1] = p.NumSharedFiles;
				dr[2] = p.NumSharedKBytes;
				dr[3] = QUANEVIK.Servent.Extensions.ExtensionBase.PrintSummary(p.Extensions);
			}
		}

		protected override System.Windows.Forms.ContextMenu CreateContextMenu()
		{
			ICollection selectedItems = listView.SelectedItems;
			bool isSharing = false;
			// The loop stops at the first selected host with shared files. With an empty
			// selection, Browse and Connect are both disabled and only Refresh remains enabled.
			foreach(HostItem item in selectedItems)
			{
				if(item.p.NumSharedFiles > 0)
				{
					isSharing = true;
					break;
				}
			}
			
			ContextMenu cm = new ContextMenu();
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Browse",
				new EventHandler(buttonBrowse_Click), Images.Browse, 
				isSharing));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Connect",
				new EventHandler(buttonConnect_Click), null, 
				(selectedItems.Count > 0)));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Refresh",
				new EventHandler(buttonRefresh_Click), Images.Refresh, 
				true));

			return cm;
		}
			
		protected void buttonRefresh_Click(object sender, EventArgs e)
		{
			JBT.DebugMessages.Assert(!InvokeRequired);
			Populate();
		}

		protected void buttonBrowse_Click(object sender, EventArgs e)
		{
			JBT.DebugMessages.Assert(!InvokeRequired);
				
			m.WaitOne();
			try
			{
				foreach(HostItem item in lvc.lv.SelectedItems)
				{
					// Browse is enabled when any selected host shares files, so hosts without
					// files are skipped here. If A shares 0 files and B shares 12, only B is
					// browsed.
					if(item.p.NumSharedFiles <= 0)
						continue;

					Uri uri = new UriBuilder("http",
						item.p.Addr.ToString(), 
						item.p.Port).Uri;

					string strName = String.Format("DirectoryListing({0}).html", 
						Transfer.Uri2Name(uri));

					// The directory listing is fetched as an ordinary download over HTTP to the
					// host's address and port; the hit is held back until the transfer is marked
					// as a browse.
					Hit hit = new Hit(uri, strName, -1);
					hit.tcEarliestPossibleRetryAttempt = int.MaxValue;
					Transfer transfer = App.Instance().PageDownloads.DownloadHit(hit, false, false);
					transfer.purpose = Transfer.Purpose.BrowseHost;
					hit.tcEarliestPossibleRetryAttempt = 0;
					App.Instance().serventDownloads.WatermarkTickle();
				}
				// Saving happens once after all transfers are queued. If an earlier step throws,
				// the save is skipped.
				App.Instance().serventDownloads.Save(true);
			}
			catch(Exception ex)
			{
				JBT.DebugMessages.WriteException(ex);
			}
			// Placed after the catch so it runs whether or not the loop throws, matching the
			// WaitOne above.
			m.ReleaseMutex();
		}

		protected override void PopulateAProc(JBT.Forms.GUIContainer gc, object UserData) 
		{
			IList hosts = App.Instance().serventManager.GetDiscoveredHosts();

			ArrayList keyList = new ArrayList(hosts.Count);
			// Existing items are cleared, and all new rows are built first, then handed over in
			// one AddRemove call.
			listView.Items.Clear();
			foreach(Pong p in hosts)
			{
				object[] values = lvc.NewRow();
				HostItem item = new HostItem(lvc, values, p);
				keyList.Add(item);
			}

			lvc.AddRemove(keyList, null);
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
			this.listView.Size = new System.Drawing.Size(528, 516);
			// 
			// DiscoveredHostsTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.listView});
			this.Name = "DiscoveredHostsTabPage";
			this.Size = new System.Drawing.Size(782, 546);
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonConnect_Click(object sender, EventArgs e)
		{
			JBT.DebugMessages.Assert(!InvokeRequired);
			try
			{
				ServentGnutella servGnut = null;
				// Only the first ServentGnutella found is used. If there is none, Connect does
				// nothing and logs nothing.
				foreach(IServent serv in App.Instance().serventManager.servents)
				{
					if(serv is ServentGnutella)
					{
						servGnut = (ServentGnutella)serv;
						break;
					}
				}
				
				if(servGnut != null)
				{
					foreach(HostItem item in lvc.lv.SelectedItems)
					{
						string hostname = item.p.Addr.ToString();
						ushort port = item.p.Port;
						JBT.DebugMessages.WriteLine(String.Format("Connect to {0}:{1}", hostname, port));
						// Each connection attempt is logged first, and any exception from the loop
						// is written to the debug log rather than shown to the user.
						servGnut.CreateAndAppendPong(hostname, port, true);
					}
				}
			}
			catch(Exception ex)
			{
				JBT.DebugMessages.WriteException(ex);
			}
		}
	}
}
