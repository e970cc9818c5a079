/*
 * Shows every connection held by the servent manager as a row in a list view, and lets the user
 * connect to a host, disconnect selected connections or read their details. On each populate pass,
 * PopulateAProc builds or reuses one ConnectionItem per connection, and that item's GetField
 * supplies each column's value. Rows left untouched by a pass are removed. Menu toggles reach
 * GUIPaused, GUIShowActiveOnly and GUIAutoConnect by name through ContextMenuHelpers. Reading the
 * selection for info is done under the mutex m, which the listing container shares.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;

using QUANEVIK.ZALDETOR;

using QUANEVIK.Servent;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// A tab page for Swapper ConnectionTabPage.
	/// </summary>
	public class ConnectionTabPage : TabPageListing
	{
		/// <summary>
		/// The last host string entered by the user; set to "" when connecting to it throws.
		/// </summary>
		public string	GUIHost;
		/// <summary>
		/// The Pause menu item refers to this by the string "GUIPaused", so the two must stay in
		/// step.
		/// </summary>
		public bool		GUIPaused;
		public bool		GUIShowActiveOnly;

		//property serventManager
		QUANEVIK.Servent.ServentManager serventManager
		{
			get
			{
				return App.Instance().serventManager;
			}
		}

		/// <summary>
		/// A row in the ConnectionTabPage.
		/// </summary>
		class ConnectionItem : DetailedViewItem
		{
			public QUANEVIK.Servent.Connection c
			{get{return (QUANEVIK.Servent.Connection) UserData;}}

			public ConnectionItem(JBT.Forms.ListViewContainer lvc, object [] dr, QUANEVIK.Servent.Connection c) : base(lvc, dr, null, c)
			{
			}

			public override object GetField(string FieldName)
			{
				switch (FieldName)
				{
					case "Host":
						// The cut-off string depends on origin: outgoing connections use ":" and
						// others use ":6346", the port that buttonConnect_Click also defaults to.
						string loc=((c.origin==QUANEVIK.Servent.Connection.Origin.Out)? ":" : ":6346");
						return new Comparers.HostStruct(Stuff.StringLeft(c.RemoteMachineServiceIDReadable, loc, false));
					case "C#":
						return c.ID;
					case "S#":
						return c.servent.ID;
					case "State":
						return string.Format("{0}", c.state);
					case "Type":
						return string.Format("{0}/{1}", c.type, c.origin);
					case "Time":
						TimeSpan ts=new TimeSpan(DateTime.Now.Ticks-c.dtCreated.Ticks);
						string ss=string.Format("{0}", Format.TimeSpan(ts, false, null));
						// The column shows the age but sorts by the negated connection ID, so a
						// higher ID sorts before a lower one in ascending order.
						return new Comparers.NamedNum(ss, -c.ID);
					case "Rate":
						try
						{
							QUANEVIK.Servent.Connection.TransferStats ts_1=c.GetTransferStats();
							if (ts_1!=null)
							{
								// Example: 512 KB done of 1 MB gives Percent 0.5, shown as
								// "(50%)", and a sort key of (long)(1000*0.5)=500.
								string s1=string.Format("{0}/{1} ({2:0%}) {3}", Format.FileSize(ts_1.BytesProcessed), Format.FileSize(ts_1.BytesDesired), ts_1.Percent, Format.BytesPerSecond(ts_1.Rate));
								return new Comparers.NamedNum(s1, (long) (1000*ts_1.Percent));
							}
						}
						catch (Exception) {}

						// Null stats and any exception from reading or formatting them both give
						// an empty cell that sorts as 0.
						return new Comparers.NamedNum("",0);
					case "Agent":
						string s=c.UserAgent;
						if (Stuff.StringHasNoData(s))
							s="None Given";
						return s;
					case "Message":
						return c.Message;

					default:
						// Column names not handled here give an empty cell.
						return null;
				}
			}
		}

		private System.ComponentModel.IContainer components = null;

		#region Constructor
		public ConnectionTabPage()
		{
			// Required for designer support.
			InitializeComponent();

			// With this false, Populate refreshes the list even when the page is not the active
			// one.
			VisibleToPopulate=false;

			// Column layout comes from "Connections.xml", sorted by Host ascending.
			InitListing("Connections.xml", "Host ASC");
		}
		#endregion

		/// <summary>
		/// One row per connection of every servent; rows of closed connections, or of inactive
		/// ones while GUIShowActiveOnly is set, are removed.
		/// </summary>
		protected override void PopulateAProc(JBT.Forms.GUIContainer gc, object UserData)
		{
			// The base call rebuilds ItemUserDataMap when it is null; the lookup below depends on
			// it.
			base.PopulateAProc(gc, UserData);

			// While paused the list is left as it is.
			if (GUIPaused)
				return;

			ArrayList arInsert=null, arChanges=null;
			int tcNow=Environment.TickCount;

			foreach (QUANEVIK.Servent.Connection c in serventManager.GetConnections(null))
			{
				if (GUIShowActiveOnly && !c.ActiveConnection)
					continue;

				// Existing rows are found by their connection object; missing ones are created and
				// queued for insertion.
				ConnectionItem ci=(ConnectionItem) Stuff.HashTableFind(ItemUserDataMap, c, null);
				if (ci==null)
				{
					ci=new ConnectionItem(lvc, lvc.NewRow(), c);
					Stuff.ArrayListAdd(ref arInsert, ci);
				}

				// Rows not stamped with this pass's tick are removed below.
				ci.tcTouch=tcNow;
				// SetRow stores each column's GetField value and marks the row Dirty when any
				// value changed.
				ci.SetRow(ListingItems);

				// Rows not yet in the ListView are drawn when inserted.
				if (ci.Dirty && ci.ListView!=null)
					Stuff.ArrayListAdd(ref arChanges, ci);
			}

			// Rows added or removed make the cached user-data map stale.
			if (lvc.AddRemove(arInsert, gc.FindUntouchedItems(tcNow), arChanges))
				ItemUserDataMap=null;
		}

		protected void buttonConnect_Click(object sender, EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);

			try
			{
				string st=GUIHost;

				string ip=st;
				int l=ip.IndexOf(':');
				ushort port=6346;
				if (l>=0)
				{
					port=Convert.ToUInt16(ip.Substring(l+1));
					ip=ip.Substring(0,l);
				}

				DebugMessages.WriteLine(string.Format("Connect to {0}:{1}", ip, port));

				// Input such as "vp=abc:0" stores "abc" as the view permissions instead of
				// connecting.
				if (ip.StartsWith("vp=") && port==0)
				{
					App.Instance().SettingsViewPermissions=ip.Substring(3);
				}
				else
				{
					// Only the first Gnutella servent is used; with none, nothing happens.
					foreach (IServent iss in serventManager.servents)
					{
						if (iss is ServentGnutella)
						{
							ServentGnutella sg=(ServentGnutella) iss;
							sg.CreateAndAppendPong(ip, port, true);
							break;
						}
					}
				}
			}
			catch (Exception exp)
			{
				DebugMessages.WriteException(exp);
				GUIHost="";
			}
		}

		private void ConnectToHost(object sender, EventArgs e)
		{
			SimpleTextboxDialog stbd=new SimpleTextboxDialog();

			// The dialog starts with the last host, and the host is stored and connected only when
			// the dialog closes with True.
			stbd.Init("Connect to host...", "The address of the remote host", GUIHost);
			stbd.ShowDialog(App.Instance());
			if (stbd.CloseState==Ternary.True)
			{
				GUIHost=stbd.textBox.Text;
				buttonConnect_Click(sender, e);
			}
		}

		protected override ContextMenu CreateContextMenu()
		{
			// Disconnect and Info are disabled when nothing is selected.
			int s=guicontainer.SelectedItemsCount;

			ContextMenu cm=new ContextMenu();

			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Disconnect", new EventHandler(buttonDisconnect_Click), Images.Delete, (s>0)));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Info", new EventHandler(buttonInfo_Click), Images.Info, (s>0)));
			cm.MenuItems.Add(new JBT.Forms.MenuItem2("-"));

			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Auto Connect", this, "GUIAutoConnect"));
			cm.MenuItems.Add(new JBT.Forms.MenuItem2("Connect to host...", new EventHandler(ConnectToHost)));
			cm.MenuItems.Add(new JBT.Forms.MenuItem2("-"));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Pause", this, "GUIPaused", Images.Pause));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Show Active Only", this, "GUIShowActiveOnly"));
			cm.MenuItems.Add(CreateContextChooseDetails());

			return cm;
		}

		protected void listView_Clicked(object sender, EventArgs e)
		{
			StringBuilder sb=new StringBuilder();

			// The release comes after the try, so the mutex is released even when reading a
			// connection throws.
			m.WaitOne();

			try
			{
				foreach (ConnectionItem ci in lvc.lv.SelectedItems)
				{
					sb.AppendFormat("{0}\n", ci.c.ToString(true));
					sb.Append("==========================\n\n");
				}
			}
			catch (Exception exp)
			{
				DebugMessages.WriteException(exp);
			}

			m.ReleaseMutex();

			InfoSetText(sb.ToString());
		}

		protected void buttonInfo_Click(object sender, EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);

			StringBuilder sb=new StringBuilder();

			m.WaitOne();

			try
			{
				foreach (ConnectionItem ci in lvc.lv.SelectedItems)
				{
					sb.AppendFormat("{0}\n", ci.c.ToString(true));
					sb.Append("==========================\n\n");
				}
			}
			catch (Exception exp)
			{
				DebugMessages.WriteException(exp);
			}

			m.ReleaseMutex();

			JBT.Forms.TextPopup.Create(App.Instance(), "Connection Info", sb.ToString(), true, true);
		}

		protected override void DeleteDesired(System.Collections.ICollection colSelected)
		{
			// Null or empty selections are ignored.
			if (colSelected==null || colSelected.Count==0)
				return;

			DebugMessages.Assert(!InvokeRequired);

			foreach(ConnectionItem ci in colSelected)
			{
				// Gnutella network connections are closed with a user-request Bye; others are
				// closed with a plain message.
				if (ci.c is QUANEVIK.Servent.ConnectionGnutellaGnet)
					((QUANEVIK.Servent.ConnectionGnutellaGnet) ci.c).CloseBye(new QUANEVIK.Servent.Bye(QUANEVIK.Servent.Bye.Codes.UserRequest, "EndUser Request"));
				else
					ci.c.Close("EndUser Request");
			}
		}

		protected void buttonDisconnect_Click(object sender, EventArgs e)
		{
			// Uses the same path as the Delete key in the base listing.
			DeleteDesired(lvc.lv.SelectedItems);
		}

		#region property GUIAutoConnect
		public bool GUIAutoConnect
		{
			get
			{
				return serventManager.AutoConnect;
			}
			set
			{
				// Writes to the manager only when the value actually changes.
				if (value!=GUIAutoConnect)
				{
					serventManager.AutoConnect=value;
				}
			}
		}
		#endregion

		private void checkBoxConnectionAutoConnect_CheckedChanged(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);

			GUIAutoConnect=(((CheckBox) sender).Checked);
		}

		#region Component Designer generated code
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
			this.listView.Size = new System.Drawing.Size(640, 416);
			this.listView.Click += new System.EventHandler(this.listView_Clicked);
			// 
			// ConnectionTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.listView});
			this.Name = "ConnectionTabPage";
			this.Size = new System.Drawing.Size(640, 416);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
