// This is used to make the database and datgrid controls work together
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Data;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Keeps a list of Item objects in step with the rows of a DataTable shown in a DataGrid2:
	/// AddRemove2 adds and removes rows together with their items, and SelectedItems maps the grid
	/// selection back to items through the DataRow each item wraps.
	/// </summary>
	public class DataGridContainer:GUIContainer
	{
		public DataGrid2 dg;
		public DataTable dt;
		protected readonly ArrayList Items_p = new ArrayList();
		public override ICollection Items{
			get { return Items_p; }
		}
		private readonly DataTable dtDisconnectedPlaceholder = new DataTable();
		public DataGridContainer(DataGrid2 dg, DataTable dt):this(dg, dt, null)
		{
		}
		public SimpleEvent SeItemDoubleClick = new SimpleEvent();
		public DataGridContainer(DataGrid2 dg, DataTable dt, PopulateAProc pap):this(dg, dt, pap, true)
		{
		}
		/// <summary>
		/// HookEvents false leaves double clicks and selection changes of the grid to the caller.
		/// </summary>
		public DataGridContainer(DataGrid2 dg, DataTable dt, PopulateAProc pap, bool HookEvents):base(dg, pap)
		{
			this.dg=dg;
			this.dt=dt;
			if (HookEvents)
			{
				// The grid passes a DataGrid.HitTestInfo as the event state, which
				// Cell_DoubleClick casts back.
				this.dg.SeCellDoubleClick.OnSimpleEventHandler += new SimpleEvent.SimpleEventHandler(Cell_DoubleClick);
				this.dg.SelectedIndexChanged += new EventHandler(ESelectedIndexChanged);
			}
		}
		private void Cell_DoubleClick(object sender, SimpleEvent.SimpleEventArgs args)
		{
			DataGrid.HitTestInfo hti = (DataGrid.HitTestInfo)args.state;
			// Row is -1 for hits outside any row, such as on headers, so those clicks are ignored.
			if (hti.Row > -1)
			{
				Item item = GetItemFromRowNum(hti.Row);
				SeItemDoubleClick.NotifySimpleEvent(this, item);
			}
		}
		/// <summary>
		/// Wraps one DataRow, whose identity links the item to its grid line; tcTouch and UserData
		/// are what GUIContainer's FindUntouchedItems, ItemUserDataMap and FindByUserData read.
		/// </summary>
		public class Item:IItem
		{
			internal DataRow dr_p;
			public DataRow dr{
				get { return dr_p; }
			}
			private int tcTouch_p=0;
			public int tcTouch
			{
				get {return tcTouch_p;}
				set {tcTouch_p = value;}
			}
			private object UserData_p;
			public object UserData
			{
				get {return UserData_p;}
				set {UserData_p = value;}
			}

			public Item(DataRow dr, object UserData)
			{
				this.UserData = UserData;
				this.dr_p = dr;
			}
			protected void ChangeCell(int cell, object val)
			{
				object old =  dr[cell];
				// A cell is assigned only when the value changes, compared with Equals on the new
				// value.
				if (val == null && old != null ||
					val != null && !val.Equals(old))
				{
					dr[cell] = val;
				}
			}
			public virtual void ChangeFields()
			{}
		}
		public string SelectedRowsToCSV(bool AllCols)
		{
			return RowsToCSV(SelectedItems, AllCols);
		}
		public string RowsToCSV(ICollection rows, bool AllCols)
		{
			// A null collection exports every item.
			if (rows == null) rows = Items;
			StringBuilder sb = new StringBuilder();
			ArrayList al = new ArrayList(); // Cells in column
			ArrayList colmap = new ArrayList();
			// The grid needs a table style named after dt whose column styles line up with dt's
			// columns by index; zero-width columns are left out unless AllCols is set, and colmap
			// keeps each exported column's table index so the row cells follow the header order.
			for (int i=0; i<dt.Columns.Count; i++)
			{
				DataGridColumnStyle dcs = dg.TableStyles[dt.TableName].GridColumnStyles[i];
				if (AllCols || dcs.Width>0)
				{
					colmap.Add(i);
					al.Add(dcs.HeaderText);
				}
			}
			sb.Append(CSV.FormatLine(al));
			foreach (Item item in rows)
			{
				// The same list is reused for each row after holding the header texts.
				al.Clear();
			    DataRow dr = item.dr;
			    for (int i=0; i<colmap.Count; i++)
			    	al.Add(dr[(int)colmap[i]].ToString());
				sb.Append(CSV.FormatLine(al));
			}
			return sb.ToString();
		}
		protected void ESelectedIndexChanged(object sender, EventArgs e)
		{
			SelectedItemsFlushCache();
		}

		public void SelectedItemsFlushCache()
		{
			// Both caches depend on the current selection and row order, so they are dropped
			// together.
			SelectedItems_p = null;
			htSelectedRows_p=null;
		}
		public override void SetColumns(TableColumn[] Cols, int IDColumn)
		{
			// Rebuilds the table's columns from Cols; assigning this.Cols also rebuilds the
			// name-to-index map in GUIContainer.
			dt.Columns.Clear();
			for (int i=0; i<Cols.Length; i++)
			{
				TableColumn Col = Cols[i];
				DataColumn dc;
				dc = new DataColumn(Col.Name, Col.DataType);
				dt.Columns.Add(dc);
			}
			this.Cols = Cols;
		}
		public override int SelectedItemsCount
		{
			get {
				return SelectedItems.Count;
			}
		}

		private ICollection SelectedItems_p = null;
		private int SelectedItems_Hits = 0;
		private int SelectedItems_Misses = 0;
		public ICollection SelectedItems
		{
			// Computed on the first read after a flush and then cached. Selected grid positions
			// are turned into DataRows through the currency manager's view, then Items is scanned
			// in its own order, so the result follows insertion order rather than on-screen order.
			get {
						ICollection ic = SelectedItems_p;
						if (ic == null)
						{
							SelectedItems_Misses++;
							ICollection ici = dg.SelectedIndices;
							if (ici.Count == 0)
								return Stuff.Ks.listEmpty;
							ArrayList alSelectedRows=new ArrayList(ici.Count);

							#region ELEGANT METHOD
							Hashtable htSelectedRows=new Hashtable(ici.Count);
							CurrencyManager cm = dg.GetListManager();
							IList DataTableList=cm.List;
							foreach (int i in ici)
							{
								object o = DataTableList[i];
								DataRowView drv = (DataRowView)o;
								Stuff.HashTableAdd(htSelectedRows, drv.Row, true);
							}
							foreach (Item item in Items)
							{
								if (htSelectedRows.Contains(item.dr)) alSelectedRows.Add(item);
							}
							#endregion

							 ic = SelectedItems_p = alSelectedRows;
						}
						else SelectedItems_Hits++;
						return ic;
			}
			// Builds, once per cache flush, a map from each DataRow to its position in the grid's
			// current view, then selects the position of each given item; items whose rows are not
			// in the view are skipped, and exceptions are caught and ignored.
			set {
				try{
					CurrencyManager cm = dg.GetListManager();
					IList DataTableList=cm.List;
					Hashtable ht = htSelectedRows_p;
					if (ht == null)
					{
						ht = new Hashtable(DataTableList.Count);
						for (int i=DataTableList.Count-1; i>=0; i--)
						{
							object o = DataTableList[i];
							DataRowView drv = (DataRowView)o;
							Stuff.HashTableAdd(ht, drv.Row, i);
						}
						htSelectedRows_p = ht;
					}
					ICollection ic = value == null ? new object[0] : value;
					foreach (Item item in ic)
					{
						int row = (int)Stuff.HashTableFind(ht, item.dr, -1);
						if (row > -1)
						{
							dg.Select(row);
						}
					}
					// The collection is cached exactly as passed in.
					SelectedItems_p = ic;
					dg.FireSelectedIndexChanged(null);
				}
				catch (System.Exception)
				{
				}
			}
		}
		private Hashtable htSelectedRows_p=null;
		protected Item GetItemFromDataRow(DataRow dr)
		{
			foreach (Item item in Items)
			{
				if (item.dr==dr)
					return item;
			}
			return null;
		}
		public Item GetItemFromRowNum(int RowNum)
		{
			CurrencyManager cm = dg.GetListManager();
			// RowNum is a position in the grid's view, which may be sorted differently from Items,
			// hence the lookup through the DataRow.
			DataRowView drv = (DataRowView)cm.List[RowNum];
			return  GetItemFromDataRow(drv.Row);
		}
		public void Clear()
		{
			// An empty container returns early; otherwise the clear runs on the grid's UI thread.
			if (Items.Count == 0)
				return;
			if (dg.InvokeRequired)
				dg.Invoke(new Stuff.DelegateParams0(Clear2));
			else Clear2();
		}
		private void Clear2()
		{
			Items_p.Clear();
			dt.Clear();
			// AcceptChanges after Clear resets the table's change tracking to the empty state.
			dt.AcceptChanges();
		}
		protected override void PopulateA(bool Force, object UserData)
		{
			if (pap == null)
				return;
			pap(this, UserData);
		}
		protected override void AddRemove2(ArrayList arInsert, ArrayList arRemove, object UserData)
		{
			// The selection is read before the data source is swapped, so it can be reapplied by
			// item afterwards.
			ICollection Selected = SelectedItems;
			dg.FireSelectedIndexChangedDelay = true;

			object old = dg.DataSource;
			// While rows change, the grid shows an empty table, and the original source is
			// restored afterwards.
			dg.DataSource = new DataTable();
			if (UserData != null)
			{
				// UserData, when given, must be a collection of Items, whose ChangeFields runs
				// before any removals or inserts.
				ICollection Updates = (ICollection)UserData;
				foreach (Item item in Updates)
					item.ChangeFields();
			}
			if (arRemove.Count > 0)
			{
				foreach (Item item in arRemove)
				{
					// Each removed item must still own its row in dt, or Rows.Remove throws.
					dt.Rows.Remove(item.dr);
					Items_p.Remove(item);
				}
			}
			if (arInsert.Count > 0)
			{
				dt.BeginLoadData();
				try {
					foreach (Item item in arInsert)
					{
						// Items are added as their own DataRow objects, so each row must belong to
						// dt and not already be in its Rows; an exception is logged and stops the
						// rest of the inserts.
						dt.Rows.Add(item.dr);
						Items_p.Add(item);
					}
				} catch (Exception e)
				{
					DebugMessages.WriteException(e);
				}
				dt.EndLoadData();
			}
			dg.DataSource = old;
			if (Selected.Count > 0)
			{
				// Flushing first makes the setter rebuild its row-position map for the changed
				// table.
				SelectedItemsFlushCache();
				SelectedItems = Selected;
			}
			dg.FireSelectedIndexChangedDelay = false;
		}
	}
}
