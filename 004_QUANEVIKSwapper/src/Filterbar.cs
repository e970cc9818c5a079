/*
 * Builds a chain of drill-down filter panels over the items of an IFieldApplicatorListGetter.
 * Init, allowed once, creates the head Choice and appends it. Each Choice lists the fields whose
 * string values split the items. For a chosen field it lists the values with their counts among
 * items passing the filters of that Choice and its Prev chain. Choices repopulate whenever the
 * getter raises ItemsChanged. TakeOver docks the bar above another control with a splitter, and
 * SplitterRatioParentResizeRetainer keeps each Choice's field/value split proportional as its
 * panel resizes.
 */
using System;
using System.Windows.Forms;

namespace QUANEVIK.Swapper
{
	public class Filterbar : System.Windows.Forms.UserControl
	{
		private QUANEVIK.ZALDETOR.IFieldApplicatorListGetter FieldApplicatorListGetter_p;

		public const int SplitterSize = 8;

		protected class Choice
		{
			public const string FieldAll = "[All]";
			public const string FieldNoVal = "[No Value]";

			protected readonly System.Windows.Forms.ListView lvFields = new QUANEVIK.ZALDETOR.Forms.ListView2(), lvVals = new QUANEVIK.ZALDETOR.Forms.ListView2();
			protected readonly System.Windows.Forms.Control TheControl = new System.Windows.Forms.Panel();
			/// <summary>
			/// Maps each field name to every string value seen for it, duplicates included; both
			/// the unique counts and the value list are drawn from it.
			/// </summary>
			protected readonly QUANEVIK.ZALDETOR.HashtableDuplicateIndex hdi = new QUANEVIK.ZALDETOR.HashtableDuplicateIndex();
			private readonly SplitterRatioParentResizeRetainer srprr;

			protected readonly Filterbar fb;
			public Choice Next, Prev;

			public QUANEVIK.ZALDETOR.Filters.IFilter filter;

			private string SelectedField_p;

			/// <summary>
			/// Setting a field enables the value list only when the name holds data, so "[All]"
			/// enables it too.
			/// </summary>
			protected string SelectedField
			{
				get { return SelectedField_p; }
				set
				{
					SelectedField_p = value;
					lvVals.Enabled = QUANEVIK.ZALDETOR.Stuff.StringHasData(SelectedField_p);
				}
			}

			public Choice(Filterbar fb, Choice cParent)
			{
				// Both views get a Field and a # column in details view with full-row selection.
				foreach (System.Windows.Forms.ListView lv in new System.Windows.Forms.ListView[] {lvFields, lvVals})
				{
					System.Windows.Forms.ColumnHeader chField = new System.Windows.Forms.ColumnHeader(), chNum = new System.Windows.Forms.ColumnHeader();
					chField.Text = "Field";
					chNum.Text = "#";

					lv.View = View.Details;
					lv.FullRowSelect = true;
					lv.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {chField, chNum});
				}

				System.Windows.Forms.Splitter Splitter = new System.Windows.Forms.Splitter();
				Splitter.Dock = System.Windows.Forms.DockStyle.Left;
				Splitter.Width = SplitterSize;

				srprr = new SplitterRatioParentResizeRetainer(Splitter, 0.5);

				lvVals.Enabled = false;

				lvVals.Dock = System.Windows.Forms.DockStyle.Fill;
				lvFields.Dock = System.Windows.Forms.DockStyle.Left;
				lvFields.Width = 200;

				lvFields.SelectedIndexChanged += new System.EventHandler(FieldSelectionChanged);

				TheControl.Dock = DockStyle.Fill;
				// The controls are added in this order so the left-docked field list and splitter
				// take their space first and the value list fills the rest.
				TheControl.Controls.AddRange(new System.Windows.Forms.Control[] {lvVals, Splitter, lvFields});
				
				this.fb = fb;
				this.Prev = cParent;

				// Every Choice subscribes to the getter's ItemsChanged, so a changed item set
				// repopulates its field list.
				this.fb.FieldApplicatorListGetter.ItemsChanged += new EventHandler(ListChanged);
			}


			protected void ListChanged(object sender, System.EventArgs e)
			{
				Populate();
			}

			public void Append(System.Windows.Forms.ScrollableControl parent)
			{
				parent.Controls.Add(TheControl);
				parent.ScrollControlIntoView(TheControl);
				Populate();
			}

			protected void Unlink()
			{
			}


			/// <summary>
			/// Walks from this Choice back through Prev, so the array holds this Choice's filter
			/// first and then its ancestors' filters, skipping null ones.
			/// </summary>
			public QUANEVIK.ZALDETOR.Filters.IFilter[] Filters
			{
				get
				{
					System.Collections.ArrayList colFilters = new System.Collections.ArrayList();

					for (Choice fbc = this; fbc != null; fbc = fbc.Prev)
						if (fbc.filter != null)
							colFilters.Add(fbc.filter);

					return (QUANEVIK.ZALDETOR.Filters.IFilter[]) colFilters.ToArray(typeof(QUANEVIK.ZALDETOR.Filters.IFilter));
				}
			}


			public void Populate()
			{
				System.Collections.ICollection colAll = fb.FieldApplicatorListGetter.Items;

				hdi.Clear();
				foreach (QUANEVIK.ZALDETOR.IFieldApplicator fa in colAll)
				{
					string[] s = fa.FieldNames;
					foreach (string FieldName in s)
					{
						object ooVal;
						if (fa.FieldGet(FieldName, out ooVal))
							if (ooVal is string) // Don't show non strings. Don't worry, it's all still searchable!
								hdi[FieldName] = ooVal;
					}
				}

				System.Collections.ArrayList itms = new System.Collections.ArrayList();
				// The [All] row always leads, showing the total item count.
				itms.Add(new System.Windows.Forms.ListViewItem(new string[] {FieldAll, colAll.Count.ToString()}));
				{
					System.Collections.ArrayList KeysArrayList = new System.Collections.ArrayList(hdi.Keys);
					KeysArrayList.Sort();
					foreach (string s in KeysArrayList)
					{
						int u;
						u = QUANEVIK.ZALDETOR.Stuff.Uniqueify((System.Collections.ICollection) hdi[s]).Count;
						// Example: with 10 items, a field with 3 distinct strings is listed with
						// 3. A field with 10 distinct values, or with none, is left out.
						if (u > 0 && u < colAll.Count) // We ignore non selective or nonexistent fields
							itms.Add(new System.Windows.Forms.ListViewItem(new String[] {s, u.ToString()}));
					}

					lvFields.Items.Clear();
					lvFields.Items.AddRange((System.Windows.Forms.ListViewItem[]) itms.ToArray(typeof(System.Windows.Forms.ListViewItem)));
					// A width of -1 sizes the column to its widest entry.
					lvFields.Columns[0].Width = -1;

					// Reselecting the previous field after the refill raises the selection event,
					// which rebuilds its value list.
					foreach (System.Windows.Forms.ListViewItem lvi in itms)
						if (lvi.Text == SelectedField)
						{
							lvi.Selected = true;
							break;
						}
				}
			}

			/// <summary>
			/// Items that remain after applying the filters of this Choice and every Prev.
			/// </summary>
			protected System.Collections.ICollection FilteredItems
			{
				get { return QUANEVIK.ZALDETOR.FieldApplicator.ApplyFilters(fb.FieldApplicatorListGetter.Items, Filters, true, true); }
			}

			/// <summary>
			/// Clears the value list. If a field is selected, it counts that field's values over
			/// FilteredItems, with [No Value] placed before the sorted values from hdi. A value is
			/// listed only when its count is above 0 and below the filtered total. Example: of 10
			/// filtered items, 4 "Rock" and 6 without a value show both rows, while 10 "Rock" show
			/// only [All].
			/// </summary>
			protected void FieldSelectionChanged(object sender, System.EventArgs e)
			{
				lvVals.Items.Clear();
				if (lvFields.SelectedItems.Count > 0)
				{
					SelectedField = lvFields.SelectedItems[0].Text;

					if (lvVals.Enabled) // Guards against filtering the next list and changing filter options upon the last list's choice without choosing in the last list.
					{
						System.Collections.ICollection FilteredList = FilteredItems;

						System.Collections.ArrayList itms = new System.Collections.ArrayList();
						itms.Add(new System.Windows.Forms.ListViewItem(new string[] {FieldAll, FilteredList.Count.ToString()}) );

						System.Collections.ArrayList sl = new System.Collections.ArrayList((System.Collections.ICollection) hdi[SelectedField]);
						sl.Sort();
						sl.Insert(0, FieldNoVal);

						{
							QUANEVIK.ZALDETOR.Stats FieldCounts = new QUANEVIK.ZALDETOR.Stats();
							int tc_start = System.Environment.TickCount;
							foreach (QUANEVIK.ZALDETOR.IFieldApplicator fa in FilteredList)
							{
								object ooVal;
								bool b = fa.FieldGet(SelectedField, out ooVal);
								// A listed field may still hold non-string values in some items;
								// those, like blank or whitespace values, count under FieldNoVal.
								if (b && ooVal is string && ((string) ooVal).Trim().Length > 0) // Ignore nulls in the values list
									FieldCounts.Increment(ooVal, 1, tc_start);
								else // count it as no value
									FieldCounts.Increment(FieldNoVal, 1, tc_start);
							}

							foreach (string s in sl) 
							{
								long c = FieldCounts.GetVal(s, 0);
								if (c > 0 && c < FilteredList.Count) // Show only if the number of current selections applies, and it's not all, and there are some
									itms.Add(new System.Windows.Forms.ListViewItem(new String[] {s, c.ToString()}) );
							}

							lvVals.Items.AddRange((System.Windows.Forms.ListViewItem[]) itms.ToArray(typeof(System.Windows.Forms.ListViewItem)));
							lvVals.Columns[0].Width = -1;
						}
					}
				}
			}
		}

		/// <summary>
		/// Head of the Choice chain; set only by Init.
		/// </summary>
		private Choice cHead;

		private System.ComponentModel.Container components = null;

		public Filterbar()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();
		}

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

		public QUANEVIK.ZALDETOR.IFieldApplicatorListGetter FieldApplicatorListGetter
		{
			get { return FieldApplicatorListGetter_p; }
		}

		public void Init(QUANEVIK.ZALDETOR.IFieldApplicatorListGetter falg)
		{
			// A second Init throws, leaving the first getter and head Choice in place.
			if (FieldApplicatorListGetter != null) throw new Exception("Filterbar can only be Init one time");

			FieldApplicatorListGetter_p = falg;

			cHead = new Choice(this, null);
			cHead.Append(this);
		}

		/// <summary>
		/// Follows Next links from cHead to the last Choice.
		/// </summary>
		private Choice cTail
		{
			get
			{
				Choice ibfc = cHead;
				for (; ibfc.Next != null; ibfc = ibfc.Next) { }

				return ibfc;
			}
		}

		public class SplitterRatioParentResizeRetainer // Keeps the ratio of the parent's partitioned areas the same
		{
			public readonly System.Windows.Forms.Splitter s;
			protected readonly System.EventHandler ehParentResize;
			protected System.Windows.Forms.Control OldParent;
			public double Ratio;
			protected bool CaptureOn = true; // If this variable is set to false, other folks can set our Ratio upon resize events, but we won't try to set it upon behalf of the same resize event

			public SplitterRatioParentResizeRetainer(System.Windows.Forms.Splitter s, double InitialRatio)
			{
				ehParentResize = new EventHandler(ParentResize);

				s.ParentChanged += new EventHandler(ParentChanged);
				s.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(SplitterMoved);

				Ratio = InitialRatio;
				this.s = s;
			}

			/// <summary>
			/// Moves the resize handler from the old parent to the new one and applies the ratio at
			/// once, so the split is set as soon as the splitter is placed.
			/// </summary>
			protected void ParentChanged(object sender, System.EventArgs e)
			{
				if (OldParent != null)
					OldParent.Resize -= this.ehParentResize;

				OldParent = this.s.Parent;
				if (this.s.Parent != null)
				{
					this.s.Parent.Resize += this.ehParentResize;
					this.ehParentResize(this.s.Parent, System.EventArgs.Empty);
				}
			}

			/// <summary>
			/// Sets the split from the ratio. Example: a parent 408 wide with an 8-wide splitter
			/// and ratio 0.5 gives SplitPosition 200. CaptureOn is off meanwhile, so any
			/// SplitterMoved raised by this change does not recompute Ratio from the rounded
			/// position.
			/// </summary>
			protected void ParentResize(object sender, System.EventArgs e)
			{
				int SplitRange = this.s.Parent.Width - this.s.Width;
				CaptureOn = false;
				this.s.SplitPosition = (int) ((double) SplitRange * this.Ratio);
				CaptureOn = true;
			}


			/// <summary>
			/// Inverse of ParentResize: position 150 over a range of 400 gives 0.375.
			/// </summary>
			public void CaptureRatio()
			{
				Ratio = (double) this.s.SplitPosition / (double) (this.s.Parent.Width - this.s.Width);
			}

			protected void SplitterMoved(object sender, System.Windows.Forms.SplitterEventArgs e)
			{
				if (!CaptureOn) return;
				CaptureRatio();
			}
		}

		private void InitializeComponent()
		{
			// 
			// Filterbar
			// 
			this.Name = "Filterbar";
			this.Size = new System.Drawing.Size(528, 168);
		}

		/// <summary>
		/// Puts a new Panel in c's place and fills it with this bar, a top splitter and c. The bar
		/// is 150 high. Because the array is docked in reverse order, the bar sits at the top, the
		/// splitter under it and c in the rest.
		/// </summary>
		public void TakeOver(System.Windows.Forms.Control c)
		{
			System.Windows.Forms.Panel Container = new System.Windows.Forms.Panel();
			QUANEVIK.ZALDETOR.Forms.GUIStuff.TakeOverPlaceHolder(c, Container);
			c.Dock = DockStyle.Fill;

			System.Windows.Forms.Splitter Splitter = new System.Windows.Forms.Splitter();
			Splitter.Dock = DockStyle.Top;
			Splitter.Height = SplitterSize;

			this.Dock = DockStyle.Top;
			this.Height = 150;

			Container.Controls.AddRange(new System.Windows.Forms.Control[] {c, Splitter, this});
		}
	}
}
