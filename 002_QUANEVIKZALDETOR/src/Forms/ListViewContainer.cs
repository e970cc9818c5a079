/*
 * Shows rows of object arrays in a Windows Forms ListView. Each row is an Item whose array is
 * rendered into its text and subitems, and the ID column's value becomes the item's own text.
 * SetColumns builds the headers and must run before NewRow. AddRemove2 renders dirty Items before
 * inserting them and wraps large changes in BeginUpdate/EndUpdate. Column clicks go to a
 * ListViewItemSorter, which orders rows by the clicked column first and then by a parsed sort
 * string. Ctrl-A selects every row and Ctrl-C copies the selection as CSV of the visible columns.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class ListViewContainer : GUIContainer
	{
		public ListView lv;
		/// <summary>
		/// Index into each row array of the value shown as the item's own Text. SetText skips it
		/// when filling subitems, and SetColumns sets it.
		/// </summary>
		internal int IDColumn;

		public ListViewContainer(ListView lv) : this(lv,null)
		{
		}

		public ListViewContainer(ListView lv, PopulateAProc pap) : this(lv, pap, true)
		{
		}

		/// <summary>
		/// HookEvents false leaves column clicks and Ctrl-A/Ctrl-C of the list view to the caller.
		/// </summary>
		public ListViewContainer(ListView lv, PopulateAProc pap, bool HookEvents) : base(lv, pap)
		{
			this.lv = lv;
			if (HookEvents)
			{
				// The handlers are attached to this control only. Callers that pass HookEvents
				// false can still hook the static KeyPress themselves.
				lv.ColumnClick += new ColumnClickEventHandler(ColumnClick);
				lv.KeyPress += new KeyPressEventHandler(KeyPressHandler);
			}
		}

		public string RowsToCSV(ICollection rows, bool AllCols)
		{
			return RowsToCSV(lv, rows, AllCols);
		}

		/// <summary>
		/// Writes a header line of column captions, then one line per row with the same columns. A
		/// null rows means every item. Columns of width 0 count as hidden and are left out unless
		/// AllCols is set; for example, widths 80,0,60 give columns 0 and 2.
		/// </summary>
		public static string RowsToCSV(ListView lv, ICollection rows, bool AllCols)
		{
			if (null == rows)
				rows = lv.Items;

			StringBuilder sb = new StringBuilder();
			ArrayList ar = new ArrayList();
			ArrayList ColNums = new ArrayList();
			for (int i = 0, n = lv.Columns.Count; i < n; i++)
				if (AllCols || lv.Columns[i].Width > 0)
				{
					ColNums.Add(i);
					ar.Add(lv.Columns[i].Text);
				}
			sb.Append(CSV.FormatLine(ar));
			int j, m;
			foreach (ListViewItem lvi in rows)
			{
				ar.Clear();
				for (j = 0, m = ColNums.Count; j < m; j++)
					ar.Add(lvi.SubItems[(int)ColNums[j]].Text);
				sb.Append(CSV.FormatLine(ar));
			}
			return sb.ToString();
		}

		protected virtual void KeyPressHandler(object sender, KeyPressEventArgs e)
		{
			KeyPress(sender, e);
		}

		public static void KeyPress(object sender, KeyPressEventArgs e)
		{
			ListView lv = (ListView)sender;

			if (1 == e.KeyChar)
			{ // ctrl-A
				// A failure while selecting or copying is swallowed and leaves Handled false.
				try
				{
					foreach (ListViewItem lvi in lv.Items)
						lvi.Selected = true;
					e.Handled = true;
				}
				catch (Exception)
				{
				}
			}
			else if (3 == e.KeyChar && lv.SelectedItems.Count > 0)
			{ // ctrl-c
				try
				{
					string s = RowsToCSV(lv, lv.SelectedItems, false);
					Clipboard.SetDataObject(s);
					e.Handled = true;
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// lv.Clear removes both columns and items, so the items are saved first. Afterwards they
		/// are marked Dirty so SetText rebuilds them against the new columns when they are handed
		/// to AddRemove.
		/// </summary>
		public override void SetColumns(TableColumn[] Cols, int IDColumn)
		{
			this.IDColumn = IDColumn;
			ArrayList ar = new ArrayList(lv.Items);
			lv.Clear();
			for (int i = 0; i < Cols.Length; i++)
			{
				TableColumn t = Cols[i];
				ColumnHeader ch = new ColumnHeader();
				ch.Text = t.FriendlyName;
				ch.Width = t.Width;
				ch.TextAlign = t.Align;
				lv.Columns.Add(ch);
			}
			this.Cols = Cols;
			// If we previously had rows then we need to freshen their rendering due to possible change in cols
			if (ar.Count > 0)
			{
				foreach (Item lvi in ar)
					lvi.Dirty = true;
				AddRemove(ar, null, null);
			}
		}

		/// <summary>
		/// Returns an empty row sized to the column count, ready to fill and wrap in an Item.
		/// Throws if SetColumns has not run.
		/// </summary>
		public object[] NewRow()
		{
			if (null == Cols)
				throw new Exception("SetColumns must be called prior to calling NewRow");
			object[] dr = new object[Cols.Length];
			return dr;
		}

		public override int SelectedItemsCount
		{
			get
			{
				return lv.SelectedItems.Count;
			}
		}

		protected virtual void ColumnClick(object sender, ColumnClickEventArgs e)
		{
			ListView lv = (ListView)sender;
			// Clicks act only when the control's sorter is a ListViewItemSorter; with any other
			// sorter, or none, the click is ignored.
			object o = lv.ListViewItemSorter;
			if (null == o)
				return;
			if (!(o is ListViewItemSorter))
				return;
			ListViewItemSorter lvis = (ListViewItemSorter)o;

			lvis.ColumnClick(e.Column);
			// The sorter's column and direction have already changed at this point. If the
			// non-blocking wait fails, the new order takes effect at the next Sort.
			if (m.WaitOne(0,false))
			{
				try
				{
					lv.Sort();
				}
				catch (Exception x)
				{
					DebugMessages.WriteException(x);
				}
				finally
				{
					m.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// With no populate callback, the container only re-sorts its current items inside an
		/// update block; otherwise the callback fills it.
		/// </summary>
		protected override void PopulateA(bool Force, object UserData)
		{
			if (null == pap)
			{
				lv.BeginUpdate();
				lv.Sort();
				lv.EndUpdate();
			}
			else
				pap(this, UserData);
		}

		protected override void AddRemove2(ArrayList arInsert, ArrayList arRemove, object UserData)
		{
			bool Batch = false;
			// Repainting is suspended when removals plus insertions exceed 4, for example 3
			// removed and 2 inserted. EndUpdate runs after the catch, so drawing resumes even
			// after a failure.
			if (arRemove.Count + arInsert.Count > 4)
			{
				lv.BeginUpdate();
				Batch = true;
			}
			try
			{
				if (arRemove.Count > 0)
					Stuff.RemoveItems(lv.Items, arRemove);
				// UserData, when given, is treated as a collection of Items already in the list.
				// ChangeFields re-renders only those marked Dirty.
				if (null != UserData)
				{
					ICollection ic = (ICollection)UserData;
					foreach (Item lvi in ic)
						lvi.ChangeFields();
				}
				if (arInsert.Count > 0)
				{
					// New Items are rendered before AddRange so they show up with their text and
					// subitems already filled.
					foreach (Item lvi in arInsert)
						lvi.ChangeFields();
					lv.Items.AddRange((ListViewItem[])arInsert.ToArray(typeof(ListViewItem)));
				}
			}
			catch (Exception x)
			{
				DebugMessages.WriteException(x);
			}
			if (Batch)
				lv.EndUpdate();
		}

		public Hashtable ItemTextMap()
		{
			/*
			* You can use this map to speed up item lookup and/or lookup
			* for the purpose of modification.
			*/
			Hashtable h = new Hashtable();
			try
			{
				foreach (ListViewItem lvi in lv.Items)
				{
					Stuff.HashTableAdd(h, lvi.Text, lvi);
				}
			}
			catch (Exception x)
			{
				DebugMessages.WriteException(x);
			}
			return h;
		}

		public override ICollection Items
		{
			get
			{
				return lv.Items;
			}
		}

		public ListViewItem FindByText(string text)
		{
			try
			{
				// A linear scan that returns the first item whose Text matches exactly, or null
				// when none matches or the scan throws.
				foreach (ListViewItem lvi in lv.Items)
					if (lvi.Text == text)
						return lvi;
			}
			catch (Exception x)
			{
				DebugMessages.WriteException(x);
			}
			return null;
		}

		/*
		 * Supplementary Sorters
		 * */
		public class ListViewItemSorter : IComparer
		{
			/// <summary>
			/// Comma-separated fields, each a column name optionally followed by ASC or DESC; empty
			/// fields are skipped.
			/// </summary>
			public readonly string SortString;
			public readonly ListViewContainer lvc;
			public readonly MultiFieldSorter.SubSort[] SubSorts;
			public readonly int SubSortsLength;
			/// <summary>
			/// Splits a field into its first token and the rest after the whitespace.
			/// </summary>
			public static Regex rFieldOrder = new Regex(@"(\S+)\s+(\S.*)", RegexOptions.Compiled);
			/// <summary>
			/// Sort step for the last clicked column; it stays null until the first click.
			/// </summary>
			public MultiFieldSorter.SubSort ssMain = null;
			public int SelectedColumn = -1;

			public void ColumnClick(int colnum)
			{
				if (colnum >= lvc.Cols.Length || colnum < 0)
					return; // out of range
				if (SelectedColumn == colnum)
				{
					ssMain.soFactor *= -1;
					return; // user's click on currently selected column -- flip the order
				}
				// A newly chosen column always starts ascending.
				SelectedColumn = colnum; // user's click on different column
				ssMain = new MultiFieldSorter.SubSort(SelectedColumn, SortOrder.Ascending);
				return;
			}

			//How to compare two table items for the List View
			public virtual int Compare(object o1, object o2)
			{
				Item r1 = (Item)o1;
				Item r2 = (Item)o2;

				// Starting at -1 makes ssMain the first key; later keys come from the parsed
				// SubSorts. For example, after a click on column 2 with sort string "Score DESC",
				// rows compare by column 2, and equal values then by Score descending. If every
				// key ties, the result is 0.
				int i = SelectedColumn < 0 ? 0 : -1; // If we're sorting by column then start with that column regardless of whether that column appears in the sort string
				int iRes = 0;
				while (i < SubSortsLength && iRes == 0)
				{
					MultiFieldSorter.SubSort ss = -1 == i ? ssMain : SubSorts[i];
					i++;
					object oo1 = r1.GetField(ss.ColumnNumber);
					object oo2 = r2.GetField(ss.ColumnNumber);
					// A soFactor of -1 reverses the comparison for descending keys.
					iRes = ss.soFactor * Stuff.Compare(oo1, oo2);
				}
				return iRes;
			}

			public ListViewItemSorter(ListViewContainer lvc, string SortString)
			{
				this.lvc = lvc;
				this.SortString = SortString;
				string[] strFields = SortString.Split(',');
				ArrayList l = new ArrayList();
				for (int i = 0; i < strFields.Length; i++)
				{
					string strField = strFields[i];
					if (0 == strField.Length)
						continue;
					SortOrder o = SortOrder.Ascending; // default sort is Ascending
					string[] strOrder = Stuff.RegexMatches(strField, rFieldOrder, false);
					// When the match does not give exactly two parts, the whole field stays as the
					// column name and the order stays ascending.
					string strColumn = strField;
					if (2 == strOrder.Length)
					{ // both a column name & sort order are specified (e.g., "Score DESC")
						strColumn = strOrder[0];
						if ("DESC" == strOrder[1])
							o = SortOrder.Descending;
						else if ("ASC" != strOrder[1])
							throw new Exception(String.Format("Invalid Sort Order = [{0}]", strOrder[1]));
					}
					else
						if (strOrder.Length > 2)
					{ // should never happen!
						throw new Exception("Invalid sort string");
					}
					MultiFieldSorter.SubSort ss = null;
					try
					{
						// A column name that cannot be resolved leaves ss null. That field is
						// logged and dropped rather than failing the whole sorter.
						int colnum = lvc.ColNameToIndex(strColumn);
						ss = new MultiFieldSorter.SubSort(colnum, o);
						l.Add(ss);
					}
					catch (Exception)
					{
					}
					if (null == ss)
						DebugMessages.WriteLine(String.Format("ListViewItemSorter could not use field {0}.  It will be ignored.", strColumn));
				}
				SubSorts = (MultiFieldSorter.SubSort[])l.ToArray(typeof(MultiFieldSorter.SubSort));
				SubSortsLength = SubSorts.Length;
			}
		}

		/*
		 * Supplementary Items
		 * */
		public class Item : ListViewItem, IItem
		{
			private object UserData_p;
			public int tcTouch
			{
				get
				{
					return tcTouch_p;
				}
				set
				{
					tcTouch_p = value;
				}
			}

			public object UserData
			{
				get
				{
					return UserData_p;
				}
				set
				{
					UserData_p=value;
				}
			}

			/// <summary>
			/// Grows the row array to at least Cols entries and keeps the existing values. It never
			/// shrinks the array, and a null array is created at that size.
			/// </summary>
			public void ReallocRow(int Cols)
			{
				if (null == dr)
				{
					dr = new object[Cols];
				}
				if (dr.Length < Cols)
				{
					object[] t = new object[Cols];
					Array.Copy(dr, 0, t, 0, dr.Length);
					dr = t;
				}
			}

			/// <summary>
			/// Set when a cell changes and cleared by SetText. It starts true so a new Item is
			/// rendered on its first ChangeFields.
			/// </summary>
			public bool Dirty = true;
			protected readonly ListViewContainer lvc;
			protected object[] dr;
			/// <summary>
			/// When true, bool and ProgressBar values are drawn as Webdings glyphs instead of
			/// ToString text.
			/// </summary>
			protected bool ApplySpecialAffects = true;
			private int tcTouch_p = 0;

			public Item(ListViewContainer lvc, object[] dr, object UserData)
			{
				this.lvc = lvc;
				this.dr = dr;
				this.UserData = UserData;
			}

			/// <summary>
			/// Marks the row Dirty only when the value really differs, comparing with Equals and
			/// treating null as a distinct value, so repeating the same value triggers no
			/// re-render.
			/// </summary>
			protected void ChangeCell(int cell, object val)
			{
				object cur = dr[cell];
				if
					(
					 (null == val && null != cur)
					 ||
					 (null != val && !val.Equals(cur))
					)
				{
					dr[cell] = val;
					Dirty = true;
				}
			}

			internal object GetField(int FieldNum)
			{
				return dr[FieldNum];
			}

			public virtual void ChangeFields()
			{
				if (Dirty)
					SetText();
			}

			public virtual object[] GetSubItemsObjects()
			{
				if (null != dr)
					return dr;
				return Stuff.Ks.stringArrayEmpty;
			}

			/// <summary>
			/// Rebuilds the subitems when their count differs from the row length. Index 0 is the
			/// item itself, so RowData.Length - 1 further subitems are added. Each non-ID value
			/// then fills the next subitem in turn, and the ID column's value becomes the item's
			/// Text.
			/// </summary>
			public virtual void SetText()
			{
				object[] RowData = GetSubItemsObjects();
				if (SubItems.Count != RowData.Length)
				{
					ListViewItem.ListViewSubItem[] s = new ListViewItem.ListViewSubItem[RowData.Length - 1];
					for (int i = s.Length - 1; i >= 0; i--)
						s[i] = new ListViewSubItem();
					SubItems.Clear();
					SubItems.AddRange(s);
				}
				int spos = 0;
				for (int i = 0, n = RowData.Length; i < n; i++)
				{
					object val = RowData[i];
					if (i == lvc.IDColumn)
						continue;
					ListViewItem.ListViewSubItem lvsi = SubItems[++spos];
					if (ApplySpecialAffects && null != val && val is bool)
					{  // convert bool to Webdings "check" or "X"
						UseItemStyleForSubItems = false;
						lvsi.Font = GUIStuff.CreateFont("Webdings", lvsi.Font.Size);
						lvsi.Text = (bool)val ? "a" : "r";
						lvsi.ForeColor = (bool)val ? Color.Green : Color.Red;
					}
					else
						if (ApplySpecialAffects && null != val && val is Comparers.ProgressBar)
					{  // draw a progress bar
						Comparers.ProgressBar pb = (Comparers.ProgressBar)val;
						// A percentage of zero or less leaves the subitem text as it was.
						if (pb.pct > 0)
						{
							int cw = lvc.lv.Columns[i].Width;
							UseItemStyleForSubItems = false;
							lvsi.Font = GUIStuff.CreateFont("Webdings", lvsi.Font.Size);
							// cw is the width of column i, and measuring "gg" makes 2*cw/width the
							// count of glyphs that fit. For example, cw 100 with "gg" 20 wide
							// gives 10; pct 0.5 gives 5, and the loop appends 4 glyphs because it
							// decrements before testing against .5.
							SizeF sz = GUIStuff.g.MeasureString("gg", lvsi.Font);
							double cbox = 2 * cw / sz.Width;
							cbox *= pb.pct;
							string s = "";
							while (--cbox > .5)
								s += "g";
							lvsi.Text = s;
							lvsi.ForeColor = Color.Green;
						}
					}
					else
					{
						lvsi.Text = (null == val ? "" : val.ToString());
					}
				}
				// Clearing Dirty means ChangeFields skips this item until a ChangeCell alters a
				// value or Dirty is set again.
				Text = RowData[lvc.IDColumn].ToString();
				Dirty = false;
			}
		}
	}
}
