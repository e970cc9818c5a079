/*
 * Collects named counters from many statistics sources into one list, with one row per (stat name,
 * source) pair. On each refresh PopulateAProc builds a "Generic" set of memory, mutex and
 * send-buffer figures. It then passes that set and every other source to PopulateB, which finds or
 * creates the row for each stat, writes its value and stamps it with this pass's tick count. New
 * and changed rows go to the list in one AddRemove call, along with rows that were not stamped
 * this pass. Every ten minutes the whole table is written to the debug log as CSV.
 */
namespace QUANEVIK.Swapper {
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Windows.Forms;

	using QUANEVIK.ZALDETOR;
	using QUANEVIK.ZALDETOR.Forms;

	using QUANEVIK.Servent;

	public class StatsTabPage : TabPageListing {
		/// <summary>
		/// 600000 ms is ten minutes between CSV dumps.
		/// </summary>
		const int LogInterval = 600000;

		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Both flags are toggled by name from the context menu. When ServentBreakdown is true,
		/// each servent's own stats are added under the servent's name.
		/// </summary>
		public bool ServentBreakdown = false;
		public bool Paused = false;

		/// <summary>
		/// Largest GC total seen across refresh passes of this page.
		/// </summary>
		long TotalMemoryMax = 0;

		/// <summary>
		/// Tick count of the last CSV dump. It starts at 0, so the first dump happens once the tick
		/// count exceeds the interval.
		/// </summary>
		int tcLastLog = 0;

		/// <summary>
		/// Row key. Equality compares both fields, but the hash uses only Name, so the same stat
		/// from two sources shares a hash yet stays separate through Equals.
		/// </summary>
		private struct StatTuple {
			public string Name;
			public string Source;


			public StatTuple(string Name,string Source) {
				this.Name = Name;
				this.Source = Source;
			}

			public static bool operator == (StatTuple a,StatTuple b) {
				return a.Name == b.Name && a.Source == b.Source;
			}

			public static bool operator != (StatTuple a,StatTuple b) {
				return !(a == b);
			}

			public override int GetHashCode() {
				return this.Name.GetHashCode();
			}

			public override bool Equals(object o) {
				if (!(o is StatTuple)) {return false;}
				return this == (StatTuple)o;
			}
		}


		/// <summary>
		/// A list row whose UserData holds its StatTuple. The Source and Name cells are fixed when
		/// the row is made; only cell 0, the value, changes later.
		/// </summary>
		private class StatsItem : ListViewContainer.Item {
			public StatTuple stat {
				get {return (StatTuple)this.UserData;}
				set {this.UserData = value;}
			}

			public StatsItem(ListViewContainer lvc,object[] dr,StatTuple st)
				: base(lvc,dr,st) {

				dr[1] = this.stat.Source;
				dr[2] = this.stat.Name;
			}

			public void SetFieldsVariable(Stats.Stat stat) {
				this.ChangeCell(0,stat.Val);
			}
		}

		public StatsTabPage() {
			this.InitializeComponent();

			this.SetColumns(new GUIContainer.TableColumn[] {
				new GUIContainer.TableColumn("Value",typeof(long),80),
				new GUIContainer.TableColumn("Source",typeof(string),120),
				new GUIContainer.TableColumn("Name",typeof(string),500)
			},0);

			this.SetDefaultSort("Source ASC, Name ASC");
		}

		protected override void ActivateFirstTime() {
			base.ActivateFirstTime ();
			this.VisibleToPopulate = !ServentBase.Vs.LogManyStats;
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
			this.listView.Size = new System.Drawing.Size(672, 448);
			// 
			// ThisControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.listView});
			this.Name = "StatsTabPage";
			this.Size = new System.Drawing.Size(672, 448);
			this.ResumeLayout(false);

		}
		#endregion

		protected override ContextMenu CreateContextMenu() {
			ContextMenu menu = new ContextMenu();
			// Menu items bound to the Paused and ServentBreakdown fields.
			menu.MenuItems.Add(ContextMenuHelpers.CreateItem("Pause",this,"Paused",Images.Pause));
			menu.MenuItems.Add(ContextMenuHelpers.CreateItem("Servent ServentBreakdown",this,"ServentBreakdown"));
			return menu;
		}

		protected override void PopulateAProc(GUIContainer gc,object UserData) {
			int tcNow = Environment.TickCount;

			// When hidden or paused, the pass is skipped unless a dump is due. With tcLastLog at
			// 1,000,000 and tcNow at 1,300,000, the gap of 300,000 is below 600,000, so the pass
			// returns.
			if (!GUIStuff.CanBeSeen(this) || this.Paused) {
				if (tcNow - this.tcLastLog < StatsTabPage.LogInterval) {
					return;
				}
			}

			ArrayList arInsert = null;
			ArrayList arChanges = null;

			// The key-to-row map is rebuilt only when null. It is cleared below after rows are
			// added or removed.
			if (this.ItemUserDataMap == null) {
				this.ItemUserDataMap = gc.ItemUserDataMap();
			}

			ServentManager sm = App.Instance().serventManager;
			// Holds the "Generic" figures computed in this method.
			Stats stats = new Stats();


			long TotalMemory = GC.GetTotalMemory(false);
			TotalMemoryMax = System.Math.Max(TotalMemoryMax,TotalMemory);
			if (DbgMutex.Vs.DebugModeOn) {
				stats.Set("DbgMutex - Total Wait Time",DbgMutex.Vs.tcWaiting);
				stats.Set("DbgMutex - Created",(long)DbgMutex.Vs.Created);
				stats.Set("DbgMutex - SlowWarnings",(long)DbgMutex.Vs.SlowWarnings);
				stats.Set("DbgMutex - Successes",DbgMutex.Vs.Successes);
				stats.Set("DbgMutex - BusySkip",DbgMutex.Vs.BusySkip);
			}
			stats.Set("GC - Total Memory",TotalMemory);
			stats.Set("GC - Total Memory Max",TotalMemoryMax);

			stats.Set("Throughput - MultiBuf Pieces",QUANEVIK.ZALDETOR.SocketSleeve.MultiBuf.Vs.PiecesTotal);
			stats.Set("Throughput - MultiBuf Sends",QUANEVIK.ZALDETOR.SocketSleeve.MultiBuf.Vs.SendsTotal);
			// Guards against dividing by zero before any sends have happened.
			stats.Set("Throughput - MultiBuf Pieces/Send",QUANEVIK.ZALDETOR.SocketSleeve.MultiBuf.Vs.SendsTotal > 0 ? QUANEVIK.ZALDETOR.SocketSleeve.MultiBuf.Vs.PiecesTotal / QUANEVIK.ZALDETOR.SocketSleeve.MultiBuf.Vs.SendsTotal : 0);
			stats.Set("Throughput - MultiBuf Bytes/Send",QUANEVIK.ZALDETOR.SocketSleeve.MultiBuf.Vs.SendsTotal > 0 ? QUANEVIK.ZALDETOR.SocketSleeve.MultiBuf.Vs.BytesTotal / QUANEVIK.ZALDETOR.SocketSleeve.MultiBuf.Vs.SendsTotal : 0);

			// The source name becomes the Source column, so equal stat names from different
			// sources stay as separate rows.
			this.PopulateB(App.Instance().serventGnutella.pongs.stats,"PongList",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(stats,"Generic",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(GWebCache.Vs.stats,"GWebCache",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(App.Instance().stats,"App",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(sm.MBE.stats,"XmlQuery Engine",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(QUANEVIK.ZALDETOR.SocketSleeve.Vs.stats,"SocketSleeve",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(SocketServerBase.Vs.stats,"SocketServer All",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(QUANEVIK.Servent.BeginGetResponse.stats_s,"BeginGetResponse",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(QUANEVIK.Servent.TransferStuff.Transfer.stats,"Transfer",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(QUANEVIK.Servent.QueryFilterList.Vs.stats,"QueryFilterList",ref arInsert,ref arChanges,tcNow);
			this.PopulateB(sm.stats,"Totals",ref arInsert,ref arChanges,tcNow);


			// With the breakdown off, servent rows are not stamped with tcNow this pass, so
			// FindUntouchedItems(tcNow) can select them for removal.
			if (this.ServentBreakdown) {
				foreach (IServent serv in App.Instance().serventManager.servents) {
					this.PopulateB(serv.stats,serv.Name,ref arInsert,ref arChanges,tcNow);
				}
			}

			// While paused, values are still gathered for the dump, but rows are not inserted,
			// removed or changed.
			if (!this.Paused) {
				if (this.lvc.AddRemove(arInsert,gc.FindUntouchedItems(tcNow),arChanges)) {
					// The map no longer matches the list after a structural change. Dropping it
					// makes the next pass rebuild it, so rows inserted now are found rather than
					// created again.
					this.ItemUserDataMap = null;
				}
			}

			if (tcNow - this.tcLastLog > StatsTabPage.LogInterval) {
				DebugMessages.WriteBlock("STATS",this.lvc.RowsToCSV(null,true));
				this.tcLastLog = tcNow;
			}
		}

		/// <summary>
		/// Merges one source into the list. A stat with no existing row gets a new item in
		/// arInsert. An existing row that became dirty and already sits in a ListView goes to
		/// arChanges. Every item receives tcTouch so it is not treated as untouched.
		/// </summary>
		void PopulateB(JBT.Stats stats,string category,ref ArrayList arInsert,ref ArrayList arChanges,int tcTouch) {
			foreach (Stats.Stat stat in stats.Values) {
				StatTuple st = new StatTuple(stat.Name,category);
				// Returns null when the (name, source) key has no row yet.
				StatsItem item = (StatsItem)Stuff.HashTableFind(this.ItemUserDataMap,st,null);
				if (item == null) {
					item = new StatsItem(this.lvc,(object[])this.lvc.NewRow(),st);
					Stuff.ArrayListAdd(ref arInsert,item);
				}
				item.SetFieldsVariable(stat);
				item.tcTouch = tcTouch;
				if (item.Dirty && (item.ListView != null)) {
					Stuff.ArrayListAdd(ref arChanges,item);
				}
			}
		}
	}
}
