/*
 * Compares rows by a chosen column and then by a list of tie-breaking columns, using one IComparer
 * per column and a direction factor of 1 or -1 per step. GetColData extracts a column's value from
 * a row: the base returns the row itself, and ListViewSorter returns a ListViewItem's text for
 * that column. ColumnClick changes the chosen column or flips its direction, and Compare applies
 * that column before the tie-breakers.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR
{
	public class MultiFieldSorter : IComparer
	{
		public class SubSort
		{
			/// <summary>
			/// 1 for ascending, -1 for descending, and 0 for any other SortOrder, which makes that
			/// step compare as equal.
			/// </summary>
			public int soFactor;
			public int ColumnNumber;

			public SubSort(int ColumnNumber, SortOrder so)
			{
				soFactor = SortFactor(so);
				this.ColumnNumber = ColumnNumber;
			}
		}

		private int SelectedColumn_p;
		public int SelectedColumn
		{
			get
			{
				return SelectedColumn_p;
			}
		}
		private int soFactor;
		private int nCols;
		private IComparer[] ics;
		private SubSort[] subsorts;

		private static int SortFactor(SortOrder so)
		{
			switch (so)
			{
				case SortOrder.Ascending:
					return 1;

				case SortOrder.Descending:
					return -1;
			}
			return 0;
		}

		public MultiFieldSorter(int SelectedColumn, SortOrder so, int nCols)
		{
			// Every comparer slot starts null, and Compare skips any column whose comparer is
			// null.
			IComparer[] ics = new IComparer[nCols];
			Construct(SelectedColumn, so, ics, null);
		}

		public MultiFieldSorter(int SelectedColumn, SortOrder so, IComparer[] ics, int[] subsorts)
		{
			SubSort[] lsubsorts = new SubSort[subsorts.Length];
			for (int i = 0; i < lsubsorts.Length; i++)
				lsubsorts[i] = new SubSort(subsorts[i], SortOrder.Ascending);
			Construct(SelectedColumn, so, ics, lsubsorts);
		}

		public MultiFieldSorter(int SelectedColumn, SortOrder so, IComparer[] ics)
		{
			Construct(SelectedColumn, so, ics, null);
		}

		public MultiFieldSorter(int SelectedColumn, SortOrder so, IComparer[] ics, SubSort[] subsorts)
		{
			Construct(SelectedColumn, so, ics, subsorts);
		}

		private void Construct(int SelectedColumn, SortOrder so, IComparer[] ics, SubSort[] subsorts)
		{
			this.soFactor = SortFactor(so);
			this.ics = ics;
			this.nCols = ics.Length;
			SelectedColumn_p = SelectedColumn;
			if (null == subsorts)
			{
				// Default tie-breakers are the selected column in the given order, then every
				// column ascending. For example, nCols 3 with column 1 descending gives 1
				// descending, then 0, 1 and 2 ascending.
				subsorts = new SubSort[nCols + 1];
				subsorts[0] = new SubSort(SelectedColumn, so);
				for (int i = 0; i < nCols; i++)
					subsorts[i + 1] = new SubSort(i, SortOrder.Ascending);
			}
			this.subsorts = subsorts;
		}

		public void ColumnClick(int column)
		{
			// The valid range is the comparer count. A new column resets to ascending, while the
			// tie-breaker list stays as it was built.
			if (column >= nCols || column < 0)
				return; // out of range
			else if (column == SelectedColumn)
			{
				soFactor *= -1;
				return; // user's click on currently selected column -- flip the order
			}
			else
			{
				this.SelectedColumn_p = column; // user's click on different column
				this.soFactor = 1;
				return;
			}
		}

		public virtual object GetColData(object o, int colnum)
		{
			return o;
		}

		public virtual int Compare(object o1, object o2)
		{
			IComparer ic;
			int res = 0;

			// always start with user's column click
			int col = SelectedColumn;
			ic = ics[col];
			object oo1 = null;
			object oo2 = null;
			try
			{
				if (null != ic)
				{
					oo1 = GetColData(o1, col);
					oo2 = GetColData(o2, col);
					res = soFactor * ic.Compare(oo1, oo2);
				}
				// Tie-breakers run in order until one gives a nonzero result. An exception is
				// logged and the result reached so far is returned.
				if (0 == res)
				{
					for (int i = 0, n = subsorts.Length; 0 == res && i < n; i++)
					{
						SubSort ss = subsorts[i];
						col = ss.ColumnNumber;
						ic = ics[col];
						if (null != ic)
						{
							oo1 = GetColData(o1, col);
							oo2 = GetColData(o2, col);
							res = ss.soFactor * ic.Compare(oo1, oo2);
						}
					}
				}
			}
			catch (Exception x)
			{
				DebugMessages.WriteException(x);
			}
			return res;
		}
	}

	public class ListViewSorter : MultiFieldSorter
	{
		public override object GetColData(object o, int colnum)
		{
			ListViewItem lvi = (ListViewItem)o;
			// Column 0 reads the item's own Text and other columns read the matching subitem;
			// these strings are what the column's IComparer receives.
			string s = (colnum == 0) ? lvi.Text : lvi.SubItems[colnum].Text;
			return s;
		}

		public ListViewSorter(int SelectedColumn, SortOrder so, int nCols) : base(SelectedColumn, so, nCols)
		{
		}


		public ListViewSorter(int SelectedColumn, SortOrder so, IComparer[] ics) : base(SelectedColumn, so, ics)
		{
		}

		public ListViewSorter(int SelectedColumn, SortOrder so, IComparer[] ics, SubSort[] subsorts) : base(SelectedColumn, so, ics, subsorts)
		{
		}

		public ListViewSorter(int SelectedColumn, SortOrder so, IComparer[] ics, int[] subsorts) : base(SelectedColumn, so, ics, subsorts)
		{
		}
	}
}
