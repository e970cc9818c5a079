/*
 * Shows a DataTable in a read-only grid inside the bottom pane of the two-pane tab page.
 * Population goes through a DataGridContainer that calls back into the overridable PopulateAProc,
 * and grid window messages go to the overridable DataGridWndProc. Run binds the grid to the table,
 * and activation sizes the splitter to the visible column widths. Static helpers build the
 * standard table and column styles, and ColumnVisibility hides a column by zeroing its width and
 * later restores the saved width.
 */
namespace QUANEVIK.Swapper
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Data;
	using QUANEVIK.ZALDETOR;
	using QUANEVIK.ZALDETOR.Forms;
	using System.Drawing.Design;

	public class TabPageDataGrid : TabPage2Frames
	{
		protected JBT.Forms.DataGridContainer dgc;
		protected JBT.Forms.DataGrid2 dataGrid;
		protected DataTable dataTable = new DataTable();
		protected DataView dataView
		{
			get {return dataTable.DefaultView;}
		}
        private System.ComponentModel.IContainer components = null;

		public TabPageDataGrid()
		{
			InitializeComponent();
			dataGrid.CaptionVisible = false;
			dataGrid.dOutsourcedWndProc = new QUANEVIK.ZALDETOR.Forms.DataGrid2.DOutsourcedWndProc(DataGridWndProc);
			// The container takes the grid, the table and the PopulateAProc callback, and Populate
			// later delegates to it.
			dgc = new QUANEVIK.ZALDETOR.Forms.DataGridContainer(dataGrid, dataTable, new QUANEVIK.ZALDETOR.Forms.GUIContainer.PopulateAProc(PopulateAProc), true);
			m = dgc.m;
		}


		public override void Run ()
		{
			base.Run ();
			dataGrid.DataSource = dataTable;
		}

		protected void ResizeSplitter()
		{
			System.Windows.Forms.DataGridTableStyle s = (System.Windows.Forms.DataGridTableStyle)Stuff.GetAnyItem(dataGrid.TableStyles);
			if (s != null)
			{
				int Width = 0;
				foreach (DataGridColumnStyle cs in s.GridColumnStyles)
				{
					// Zero-width columns, such as ones hidden by ColumnVisibility, add nothing,
					// and each visible column adds 2 more pixels: widths 100, 0 and 80 give 102 +
					// 82 = 184.
					if (cs.Width > 0) Width += cs.Width + 2;
				}

				try
				{
					// The width is capped at 50 pixels less than panelBase and then raised to at
					// least 25, so the floor wins on a narrow panel: 184 in a 200-wide panel
					// becomes 150, while in a 60-wide panel the cap gives 10 and the floor gives
					// 25.
					Width = Math.Min(Width, panelBase.Width - 50);
					Width = Math.Max(Width, 25);
				}
				catch(Exception ex)
				{
					DebugMessages.WriteException(ex);
				}
				DebugMessages.WriteLine(String.Format("Old:{0};New={1}", splitter.SplitPosition, Width));
				splitter.SplitPosition = Width;
			}
		}

		public override void Activate()
		{
			base.Activate ();
			// The splitter is sized only while Activate_Count is 1, so later activations leave its
			// position as it is.
			if (Activate_Count == 1) ResizeSplitter();
		}

		public virtual void Populate()
		{
			dgc.Populate();
		}
		protected virtual void PopulateAProc (QUANEVIK.ZALDETOR.Forms.GUIContainer gc, Object UserData)
		{
		}

		protected virtual void DataGridWndProc (object sender, ref System.Windows.Forms.Message m)
		{
		}

		Hashtable htColVisibility = new Hashtable();
		Hashtable htColSizes = new Hashtable();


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

		private void InitializeComponent()
		{
			this.dataGrid = new QUANEVIK.ZALDETOR.Forms.DataGrid2();
			this.panelTop.SuspendLayout();
			this.panelBase.SuspendLayout();
			this.panelBottom.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dataGrid)).BeginInit();
			this.SuspendLayout();
			// 
			// panelBottom
			// 
			this.panelBottom.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.dataGrid});
			// 
			// dataGrid
			// 
			this.dataGrid.DataMember = "";
			this.dataGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dataGrid.FlatMode = true;
			this.dataGrid.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGrid.Name = "dataGrid";
			this.dataGrid.ReadOnly = true;
			this.dataGrid.Size = new System.Drawing.Size(560, 448);
			this.dataGrid.TabIndex = 0;
			// 
			// TabPageDataGrid
			// 
			this.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.Name = "TabPageDataGrid";
			this.VisibleChanged += new System.EventHandler(this.TabPageDataGrid_VisibleChanged);
			this.panelTop.ResumeLayout(false);
			this.panelBase.ResumeLayout(false);
			this.panelBottom.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dataGrid)).EndInit();
			this.ResumeLayout(false);

		}
		#region Common Text and Image and Boolean Columns

		public DataGridTableStyle CreateStandardStyle()
		{
			DataGridTableStyle ts = new DataGridTableStyle();
			// The style reaches the grid only through this mapping, and ColumnVisibility looks the
			// style up by the same table name.
			ts.MappingName = dataTable.TableName;
			ts.HeaderBackColor = Theme.BackColor;
			System.Drawing.Font tsHeaderFont = ts.HeaderFont;
			// Rebuilds the default header font with Bold added, keeping the family, size and other
			// attributes.
			tsHeaderFont = new Font(tsHeaderFont.FontFamily, tsHeaderFont.Size, tsHeaderFont.Style | FontStyle.Bold, tsHeaderFont.Unit, tsHeaderFont.GdiCharSet, tsHeaderFont.GdiVerticalFont);
			ts.HeaderFont = tsHeaderFont;
			ts.AlternatingBackColor = Theme.AltColor;
			ts.ReadOnly = true;
			ts.RowHeadersVisible = false;
			ts.RowHeaderWidth = 0;
			return ts;
		}

		public static DataGridStringColumn CreateStandardTextColumn(DataGrid dataGrid, string Name, int Width)
		{
			DataGridStringColumn c = new DataGridStringColumn(null);
			c.MappingName = Name;
			c.HeaderText = Name;
			c.NullText = " ";
			c.Width = Width;
			return c;
		}

		public static DataGridOwnerDrawColumn CreateStandardImageStringColumn(DataGrid dataGrid, string Name, int Width, int Height)
		{
			DataGridOwnerDrawColumn c = new DataGridOwnerDrawColumn(new DataGridOwnerDrawColumn.DelegatePaint(DataGridOwnerDrawColumn.ImageString.Paint), Height, Height, Width, null);
			c.MappingName = c.HeaderText = Name;
			c.Width = Width;
			return c;
		}

		public static DataGridBoolColumn CreateStandardBoolColumn(DataGrid dataGrid, string Name, int Width)
		{
			DataGridBoolColumn c = new DataGridBoolColumn();
			c.MappingName = Name;
			c.HeaderText = Name;
			c.NullText = " ";
			c.Width = Width;
			return c;
		}

		public static DataGridColumnStyle[] CreateStandardColumns(DataGrid dataGrid, DataTable dt, params int[] Widths)
		{
			DataColumnCollection cs = dt.Columns;
			DataGridColumnStyle[] dgcs = new DataGridColumnStyle[cs.Count];
			for (int i = 0; i < cs.Count; i++)
			{
				DataColumn col = cs[i];
				// Widths pairs by index with the table's columns, so it needs at least one entry
				// per column.
				dgcs[i] = CreateStandardTextColumn(dataGrid, col.ColumnName, Widths[i]);
			}
			return dgcs;
		}

		#endregion Common Columns

		private void TabPageDataGrid_VisibleChanged(object sender, System.EventArgs e)
		{
			// Any change in visibility clears the container's cached selection.
			dgc.SelectedItemsFlushCache();
		}

		protected void ColumnVisibility(int ColNum, bool Show)
		{
			DataGridColumnStyle col = dataGrid.TableStyles[dataTable.TableName].GridColumnStyles[ColNum];
			ColumnVisibility(col, Show);
		}
		protected void ColumnVisibility(string ColName, bool Show)
		{
			DataGridColumnStyle col = dataGrid.TableStyles[dataTable.TableName].GridColumnStyles[ColName];
			ColumnVisibility(col, Show);
		}
		private void ColumnVisibility (DataGridColumnStyle s, bool Show)
		{
			// Visibility is read with true as the default argument. Hiding saves the current width
			// in htColSizes and sets it to 0, showing puts the saved width back, and a request
			// that matches the recorded state changes nothing.
			bool Visible = (bool)Stuff.HashTableFind(htColVisibility, s, true);
			if (!Visible && Show)
			{
				Stuff.HashTableSet(htColVisibility, s, true);
				s.Width = (int)htColSizes[s];
			}
			else if (Visible && !Show)
			{
				Stuff.HashTableSet(htColVisibility, s, false);
				Stuff.HashTableSet(htColSizes, s, s.Width);
				s.Width = 0;
			}
		}
	}
}
