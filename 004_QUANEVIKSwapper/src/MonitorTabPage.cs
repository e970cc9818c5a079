/*
 * Shows a live log of descriptors raised by the servent manager's NewDescriptor event, filtered by
 * direction and type through a checked list. The event handler may run on any thread, so it only
 * enqueues matching events into a synchronized queue. PeriodicUpdate later drains that queue,
 * builds one MonitorItem row per event, and trims the oldest rows to keep the count near the Lines
 * setting. Selecting rows writes a detailed text dump into the MoreInfo pane. RegisterMyself keeps
 * the event subscription in step with the Paused flag and the checked boxes.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Collections;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;
using static QUANEVIK.ZALDETOR.Forms.GUIContainer;
using QUANEVIK.Servent;
using QUANEVIK.Servent.Extensions;

namespace QUANEVIK.Swapper
{
	public class MonitorTabPage : TabPageListing
	{
		private System.Windows.Forms.Splitter splitter;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonClear;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonAll;
		private System.Windows.Forms.CheckedListBox checkedListBoxMonitor;
		public System.Windows.Forms.NumericUpDown numericUpDownLines;
		private System.Windows.Forms.Label label1;
		private QUANEVIK.ZALDETOR.Forms.ControlBar controlBar1;
		
		public bool Paused
		{
			get
			{
				return Paused_p;
			}
			set
			{
				Paused_p = value;
				// Re-evaluating the subscription here means that pausing detaches the handler and
				// unpausing can reattach it.
				RegisterMyself();
			}
		}

		/// <summary>
		/// Storage for property Paused (see above).
		/// </summary>
		private bool Paused_p = false;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Is a NewDescriptor handler registered currently?
		/// </summary>
		protected readonly Servent.ServentManager.NewDescriptorEventHandler ndeh;
		/// <summary>
		/// The single ndeh delegate instance is used for both += and -=, so removal matches the
		/// delegate that was added; this flag stops a second += from subscribing twice.
		/// </summary>
		protected bool ndehRegistered = false;

		/// <summary>
		/// Queue of hits that come in on some random thread.  RunHits pops each
		/// hit from the queue and processes it before dropping it into the GUI Container.
		/// </summary>
		private System.Collections.Queue qHits = Queue.Synchronized(new Queue());
		/// <summary>
		/// Pane that receives InfoString's text for the current selection; null restores its
		/// default text.
		/// </summary>
		private MoreInfo moreInfo;

		class MonitorItem : QUANEVIK.ZALDETOR.Forms.ListViewContainer.Item
		{
			public Servent.ServentManager.NewDescriptorEventArgs e
			{
				get
				{
					return (Servent.ServentManager.NewDescriptorEventArgs)UserData;
				}
				set
				{
					UserData = value;
				}
			}
			/// <summary>
			/// Fills the eight cells of dr in the same order as the columns set in the constructor.
			/// Any exception while summarising is swallowed, which leaves the summary null and
			/// shows "[!ERROR!]" in the Data column.
			/// </summary>
			public MonitorItem(ListViewContainer lvc, object [] dr, Servent.ServentManager.NewDescriptorEventArgs e) : base(lvc, dr, e)
			{
				String summaryOfContent = null;
				try
				{
					switch (e.dh.Type)
					{
						case DescriptorHeader.PayloadDescriptor.Ping:
							{
								summaryOfContent = e.p.ToString();
								break;
							}
						case DescriptorHeader.PayloadDescriptor.Pong:
							{
								Pong p = (Pong)e.p;
								summaryOfContent = String.Format("{0} - {1}/{2}", p.HostName, p.NumSharedFiles, p.NumSharedKBytes);
								break;
							}
						case DescriptorHeader.PayloadDescriptor.Bye:
							{
								Bye b = (Bye)e.p;
								summaryOfContent = String.Format("{0}:{1}", b.Code, b.Message);
								break;
							}
						case DescriptorHeader.PayloadDescriptor.Route:
							{
								summaryOfContent = e.p.ToString();
								break;
							}
						case DescriptorHeader.PayloadDescriptor.Push:
							{
								summaryOfContent = e.p.ToString();
								break;
							}
						case DescriptorHeader.PayloadDescriptor.Query:
							{
								// The summary is the criteria, then "; " and the readable form of
								// each extension, then the minimum speed only when it is nonzero.
								Query q = (Query)e.p;
								summaryOfContent = q.Criteria;
								foreach (IExtension ex in q.Extensions)
								{
									summaryOfContent += "; " + ex.DataAsHuman();
								}
								if (q.MinSpeed != 0)
								{
									summaryOfContent += "; " + q.MinSpeed;
								}
								break;
							}
						case DescriptorHeader.PayloadDescriptor.QueryHit:
							{
								QueryHit qh = (QueryHit)e.p;
								summaryOfContent = String.Format("{0} Hits from {1}", qh.NumberOfHits, Format.Host(qh.Addr.Address, qh.Port));
								break;
							}
						case DescriptorHeader.PayloadDescriptor.VendorMessage:
							{
								summaryOfContent = e.p.ToString();
								break;
							}
						default:
							{
								summaryOfContent = String.Format("Unknown Content.  Length = {0}", e.p.Length);
								break;
							}
					}
				}
					// Yes, this is the Monitor, but I don't want it exploding if this
					// bugs.  But it didn't used to be here, so yes, we want it.
				catch(Exception ex)
				{
				}
				dr[0] = DateTime.Now;
				// With one connection this shows its ID; with several it shows the count, for
				// example three connections give "x3".
				dr[1] = (e.cs.Count==1)?((Connection)Stuff.GetAnyItem(e.cs)).ID.ToString():String.Format("x{0}", e.cs.Count);
				dr[2] = (e.Incoming)?"In":"Out";
				dr[3] = String.Format("{0}", e.dh.Type);
				dr[4] = e.dh.TTL;
				dr[5] = e.dh.Hops;
				dr[6] = e.p.GetRawData().Length;
				if (summaryOfContent != null)
				{
					// Long text is cut to 128 characters and then "..." is appended, giving 131
					// characters at most.
					if (summaryOfContent.Length > 128)
					{
						summaryOfContent = summaryOfContent.Substring(0, 128);
						summaryOfContent += "...";
					}
					// Newlines and tabs become spaces so each summary stays on one row.
					summaryOfContent = summaryOfContent.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
				}
				dr[7] = (summaryOfContent==null)?"[!ERROR!]":summaryOfContent;
			}
		}

		public MonitorTabPage()
		{
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();
			this.buttonClear.Image = Images.Clear;
			// One delegate is built once and kept, so RegisterMyself can both add and remove the
			// same instance.
			ndeh = new Servent.ServentManager.NewDescriptorEventHandler(NewDescriptor);

			// MonitorItem writes dr[0] to dr[7] in this column order, so the two must change
			// together.
			SetColumns( new TableColumn [] {
				new TableColumn("Time", typeof(DateTime), 120),
				new TableColumn("C#", typeof(String), 60),
				new TableColumn("Dir", typeof(String), 40),
				new TableColumn("Type", typeof(String), 80),
				new TableColumn("TTL", typeof(int), 40),
				new TableColumn("Hops", typeof(int), 40),
				new TableColumn("Size", typeof(int), 60),
				new TableColumn("Data", typeof(String), 400) },
				0);
			// Rows keep their arrival order; Mono's ListView sort is not stable, so an empty sort
			// string would shuffle them.
			SetDefaultSort("Time ASC");
		}

		protected override ContextMenu CreateContextMenu()
		{
			ContextMenu cm = new ContextMenu();
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Pause", this, "Paused", Images.Pause));
			return cm;
		}

		/// <summary>
		/// Sets the splitter to the sum of the visible column widths plus 2 pixels each, then
		/// clamps it to at most Width-75 and at least 25. With the default columns the sum is
		/// 840+16=856; on an 800-wide page this gives 725. Because the lower bound is applied last,
		/// a page narrower than 100 still gets 25.
		/// </summary>
		protected void ResizeSplitter()
		{
			int maxWidth = 0;
			foreach (ColumnHeader ch in listView.Columns)
			{
				if (ch.Width > 0)
				{
					maxWidth += ch.Width + 2;
				}
			}
			try
			{
				maxWidth = Math.Min(maxWidth, this.Width - 75);
				maxWidth = Math.Max(maxWidth, 25);
			}
				catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
			DebugMessages.WriteLine(String.Format("Old:{0};New={1}", splitter.SplitPosition, maxWidth));
			splitter.SplitPosition = maxWidth;
		}

		#region Overridden/Completing User Methods
		protected override void ActivateFirstTime()
		{
			base.ActivateFirstTime();
			// Run at first activation, when the columns and the page width are known.
			ResizeSplitter();
		}
		#endregion

		#region Misc User Code
		#endregion

		#region Form/Dialog Generated Code
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}
		protected void buttonClear_Click(object sender, EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);
			m.WaitOne();
			DebugMessages.WriteLine("Clearing Monitor Window vvvvvvvvvvvvvvv");
			try
			{
				listView.Items.Clear();
			}
				catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
			// Null puts MoreInfo back to its default prompt, since the rows it described are gone.
			moreInfo.Data = null;
			DebugMessages.WriteLine("Clearing Monitor Window ^^^^^^^^^^^^^^^");
			m.ReleaseMutex();
		}
		protected void buttonAll_Click(object sender, EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);
			m.WaitOne();
			for (int i = 0; i < checkedListBoxMonitor.Items.Count; i++)
			{
				checkedListBoxMonitor.SetItemChecked(i, true);
			}
			// The Paused setter already calls RegisterMyself; the later call repeats that check
			// after every box has been checked.
			Paused = false;
			m.ReleaseMutex();
			RegisterMyself();
		}
		/// <summary>
		/// For each selected row this writes the event's connections, then the dh and p values as
		/// text and as hex of their raw bytes, an ASCII dump of p, and a separator. If an exception
		/// occurs, a message is appended, so the text gathered so far is still returned.
		/// </summary>
		protected String InfoString()
		{
			m.WaitOne();
			StringBuilder sb = new StringBuilder();
			try
			{
				foreach (MonitorItem mli in listView.SelectedItems)
				{
					foreach (Servent.Connection c in mli.e.cs)
					{
						sb.AppendFormat("{0}\n", c.ToString(false));
					}
					sb.AppendFormat("{0}\n", mli.e.dh.ToString());
					sb.AppendFormat("{0}\n", Raw.Buf2HexString(mli.e.dh.GetRawData()));
					sb.AppendFormat("{0}\n", mli.e.p.ToString());
					sb.AppendFormat("{0}\n", Raw.Buf2HexString(mli.e.p.GetRawData()));
					sb.AppendFormat("{0}\n", Raw.Buf2ASCIIString(mli.e.p.GetRawData()));
					sb.Append("==========================\n\n");
				}
			}
				catch(Exception e)
			{
				DebugMessages.WriteException(e);
				sb.Append(DebugMessages.ExceptionOccurred(e, "Exception while ToString()ing packet"));
			}
			m.ReleaseMutex();
			return sb.ToString();
		}
		protected void RegisterMyself()
		{
			m.WaitOne();
			// The handler is attached only while unpaused and with at least one box checked; any
			// other state detaches it.
			if ((!Paused)&&(checkedListBoxMonitor.CheckedItems.Count > 0))             
			{
				if (!ndehRegistered)
				{
					App.Instance().serventManager.NewDescriptor += ndeh;
					ndehRegistered = true;
				}
			}
				else
			{
				App.Instance().serventManager.NewDescriptor -= ndeh;
				ndehRegistered = false;
			}
			m.ReleaseMutex();
		}
		private void dataGrid_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			QUANEVIK.ZALDETOR.DebugMessages.Assert(!this.InvokeRequired);
			if (guicontainer.SelectedItemsCount == 0)
			{
				moreInfo.Data = null;
			}
				else
			{
				moreInfo.Data = InfoString();
			}
		}		
		private void NewDescriptor(object sender, Servent.ServentManager.NewDescriptorEventArgs e)
		{
			if (Paused)
			{
				return;
			}
			// The index points into the checked list: incoming events start at 0 and outgoing ones
			// at 8, and the type adds its position in that list's order. For example, an outgoing
			// QueryHit gives 8+3=11, "Outgoing QueryHit". A type not listed keeps the base index,
			// so the Ping box controls it.
			int idx = (e.Incoming)?0:8;
			switch (e.dh.Type)
			{
				case DescriptorHeader.PayloadDescriptor.Ping:
				{
					break;
				}
				case DescriptorHeader.PayloadDescriptor.Pong:
				{
					idx += 1;
					break;
				}
				case DescriptorHeader.PayloadDescriptor.Bye:
				{
					idx += 6;
					break;
				}
				case DescriptorHeader.PayloadDescriptor.Route:
				{
					idx += 5;
					break;
				}
				case DescriptorHeader.PayloadDescriptor.Push:
				{
					idx += 4;
					break;
				}
				case DescriptorHeader.PayloadDescriptor.Query:
				{
					idx += 2;
					break;
				}
				case DescriptorHeader.PayloadDescriptor.QueryHit:
				{
					idx += 3;
					break;
				}
				case DescriptorHeader.PayloadDescriptor.VendorMessage:
				{
					idx += 7;
					break;
				}
			}
			if ((idx < 0) || (!checkedListBoxMonitor.GetItemChecked(idx)))
			{
				return;
			}
			// Only enqueuing happens here; rows are built later by RunHits on the GUI side.
			qHits.Enqueue(e);
		}

		public override void PeriodicUpdate()
		{
			base.PeriodicUpdate();
			if (qHits.Count > 0)
			{
				RunHits();
			}
		}

		/// <summary>
		/// Every queued event is turned into a row first, and then the number of old rows to drop
		/// is worked out. With x = Lines - new rows, removeCount = min(old, old - x). For example,
		/// a limit of 300 with 5 new and 298 old rows gives x=295 and removes 3, leaving 300. When
		/// old rows number fewer than x, removeCount is negative and nothing is removed. When new
		/// rows exceed the limit, all old rows go, yet every new row is still added.
		/// </summary>
		private void RunHits()
		{
			try
			{
				ArrayList toAdd = new ArrayList();
				ArrayList toRemove = new ArrayList();
				while (qHits.Count > 0)
				{
					Servent.ServentManager.NewDescriptorEventArgs ndea = (Servent.ServentManager.NewDescriptorEventArgs)qHits.Dequeue();
					MonitorItem li = new MonitorItem(lvc, (Object [])lvc.NewRow(), ndea);
					toAdd.Add(li);
				}
				// qHits may have some amount in it.  We need to adjust lvc to fit.
				int

					x = Convert.ToInt32(numericUpDownLines.Value);
				x -= toAdd.Count;
				System.Collections.IList oldItems = lvc.lv.Items;
				int removeCount = Math.Min(oldItems.Count, oldItems.Count-x);
				for (int i = 0; i < removeCount; i++)
				{
					// The first items are removed, which with the ascending Time sort are the
					// oldest.
					toRemove.Add(oldItems[i]);
				}
				guicontainer.AddRemove(toAdd, toRemove);
			}
				catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}

		/// <summary>
		/// The order of checkedListBoxMonitor's items must match the index offsets in
		/// NewDescriptor. numericUpDownLines allows 1 to 1000 lines and starts at 300.
		/// </summary>
		private void InitializeComponent()
		{
			this.splitter = new System.Windows.Forms.Splitter();
			this.buttonClear = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonAll = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.checkedListBoxMonitor = new System.Windows.Forms.CheckedListBox();
			this.numericUpDownLines = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			this.moreInfo = new QUANEVIK.Swapper.MoreInfo();
			this.controlBar1 = new QUANEVIK.ZALDETOR.Forms.ControlBar();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownLines)).BeginInit();
			this.controlBar1.SuspendLayout();
			this.SuspendLayout();
			// 
			// listView
			// 
			this.listView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.listView.Dock = System.Windows.Forms.DockStyle.Left;
			this.listView.Location = new System.Drawing.Point(0, 56);
			this.listView.Size = new System.Drawing.Size(592, 440);
			this.listView.SelectedIndexChanged += new System.EventHandler(this.dataGrid_SelectedIndexChanged);
			// 
			// splitter
			// 
			this.splitter.Location = new System.Drawing.Point(592, 56);
			this.splitter.Name = "splitter";
			this.splitter.Size = new System.Drawing.Size(4, 440);
			this.splitter.TabIndex = 1;
			this.splitter.TabStop = false;
			// 
			// buttonClear
			// 
			this.buttonClear.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonClear.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonClear.Image = null;
			this.buttonClear.ImageM = null;
			this.buttonClear.ImageP = null;
			this.buttonClear.ImagePM = null;
			this.buttonClear.Location = new System.Drawing.Point(16, 16);
			this.buttonClear.Name = "buttonClear";
			this.buttonClear.Pressed = false;
			this.buttonClear.Size = new System.Drawing.Size(40, 23);
			this.buttonClear.TabIndex = 1;
			this.buttonClear.Text = "&Clear";
			this.buttonClear.ToolTipText = null;
			this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
			// 
			// buttonAll
			// 
			this.buttonAll.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonAll.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonAll.Image = null;
			this.buttonAll.ImageM = null;
			this.buttonAll.ImageP = null;
			this.buttonAll.ImagePM = null;
			this.buttonAll.Location = new System.Drawing.Point(88, 16);
			this.buttonAll.Name = "buttonAll";
			this.buttonAll.Pressed = false;
			this.buttonAll.Size = new System.Drawing.Size(62, 23);
			this.buttonAll.TabIndex = 2;
			this.buttonAll.Text = "Watch &All";
			this.buttonAll.ToolTipText = null;
			this.buttonAll.Click += new System.EventHandler(this.buttonAll_Click);
			// 
			// checkedListBoxMonitor
			// 
			this.checkedListBoxMonitor.CheckOnClick = true;
			this.checkedListBoxMonitor.Items.AddRange(new object[] {
                                                     "Incoming Ping",
                                                     "Incoming Pong",
                                                     "Incoming Query",
                                                     "Incoming QueryHit",
                                                     "Incoming Push",
                                                     "Incoming Route",
                                                     "Incoming Bye",
                                                     "Incoming VendorMessage",
                                                     "Outgoing Ping",
                                                     "Outgoing Pong",
                                                     "Outgoing Query",
                                                     "Outgoing QueryHit",
                                                     "Outgoing Push",
                                                     "Outgoing Route",
                                                     "Outgoing Bye",
                                                     "Outgoing VendorMessage"});
			this.checkedListBoxMonitor.Location = new System.Drawing.Point(368, 8);
			this.checkedListBoxMonitor.Name = "checkedListBoxMonitor";
			this.checkedListBoxMonitor.Size = new System.Drawing.Size(168, 79);
			this.checkedListBoxMonitor.TabIndex = 4;
			this.checkedListBoxMonitor.SelectedIndexChanged += new System.EventHandler(this.checkBoxPause_Changed);
			// 
			// numericUpDownLines
			// 
			this.numericUpDownLines.Location = new System.Drawing.Point(200, 16);
			this.numericUpDownLines.Maximum = new System.Decimal(new int[] {
                                                                           1000,
                                                                           0,
                                                                           0,
                                                                           0});
			this.numericUpDownLines.Minimum = new System.Decimal(new int[] {
                                                                           1,
                                                                           0,
                                                                           0,
                                                                           0});
			this.numericUpDownLines.Name = "numericUpDownLines";
			this.numericUpDownLines.Size = new System.Drawing.Size(56, 20);
			this.numericUpDownLines.TabIndex = 3;
			this.numericUpDownLines.Value = new System.Decimal(new int[] {
                                                                        300,
                                                                        0,
                                                                        0,
                                                                        0});
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(288, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(32, 16);
			this.label1.TabIndex = 101;
			this.label1.Text = "Lines";
			// 
			// moreInfo
			// 
			this.moreInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.moreInfo.Location = new System.Drawing.Point(596, 56);
			this.moreInfo.Name = "moreInfo";
			this.moreInfo.Size = new System.Drawing.Size(204, 440);
			this.moreInfo.TabIndex = 0;
			// 
			// controlBar1
			// 
			this.controlBar1.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                                            this.buttonClear,
                                                                                                            this.buttonAll,
                                                                                                            this.numericUpDownLines,
                                                                                                            this.label1,
                                                                                                            this.checkedListBoxMonitor});
			this.controlBar1.Dock = System.Windows.Forms.DockStyle.Top;
			this.controlBar1.Name = "controlBar1";
			this.controlBar1.Size = new System.Drawing.Size(800, 56);
			this.controlBar1.TabIndex = 101;
			// 
			// MonitorTabPage
			// 
			// The base class added listView already; Mono's Add leaves a child where it is, so it
			// is taken out to dock after the control bar and before the splitter, as designed.
			this.Controls.Remove(this.listView);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                    this.moreInfo,
                                                                    this.splitter,
                                                                    this.listView,
                                                                    this.controlBar1});
			this.Name = "MonitorTabPage";
			this.Size = new System.Drawing.Size(800, 496);
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownLines)).EndInit();
			this.controlBar1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		#region Non user-code UI events

		/// <summary>
		/// With CheckOnClick, a click both selects and toggles an item, so this selection event is
		/// used to re-check the subscription.
		/// </summary>
		private void checkBoxPause_Changed(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!this.InvokeRequired);
			RegisterMyself();
		}
		#endregion
	}
}
