/*
 * Builds a search panel from a basic bar (criteria, Search button, toggle) and an advanced bar
 * (min size, max size, file type). Init stores the target tab page and fills the type list from
 * SearchTypes.csv, and it must run before a search. A search sends the page either the text alone
 * or the text with size bounds, the category's expression and its name, then clears the fields if
 * the page returns true. Reposition centers both bars and fits the panel's height to them.
 */
#region

using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;

#endregion

namespace QUANEVIK.Swapper
{
	public class Searchbar : UserControl
	{
		private Label label1;
		internal TextBox textBoxCriteria;
		private GoButton buttonSearch;
		private XButton xButtonAdvanced;
		private ControlBar controlBarAdvanced;
		private Label labelMin;
		private NumericUpDown numericUpDownMin;
		private NumericUpDown numericUpDownMax;
		private Label labelMax;
		private Label labelType;
		private ComboBox comboBoxTypes;
		private ControlBar controlBarBasic;
		private Container components = null;

		private SearchFrameTabPage sftp = null;

		protected Hashtable htCategoryMimeExpressions = new Hashtable();

		public Searchbar()
		{
			InitializeComponent();
			// The toggle stays pressed while the advanced bar shows.
			xButtonAdvanced.Style = XButton.ButtonStyle.StickyButton;
			// Called by hand so the advanced bar starts out matching the unpressed toggle: hidden
			// and labeled "vv".
			xButtonAdvanced_Click(this, EventArgs.Empty);
			Reposition(this, EventArgs.Empty);

			numericUpDownMin.Minimum = 0;
			numericUpDownMin.Maximum = long.MaxValue;
			numericUpDownMax.Minimum = 0;
			numericUpDownMax.Maximum = long.MaxValue;
		}

		public void Init(SearchFrameTabPage sftp)
		{
			this.sftp = sftp;
			byte[] bytes = (byte[]) App.Instance().rGeneral.GetObject("SearchTypes.csv");
			bytes = Stuff.FileReadOrCreate(Stuff.ConcatPaths(Environment.CurrentDirectory, "SearchTypes.csv"), true, bytes);
			IList types = CSV.ParseText(Raw.Buf2String(bytes));
			// Each parsed row gives a category in column 0 and its expression in column 1.
			foreach(IList type in types)
			{
				Stuff.HashTableAdd(htCategoryMimeExpressions, type[0], type[1]);
			}
			ArrayList alCategories = Stuff.Uniqueify(htCategoryMimeExpressions.Keys);
			alCategories.Sort();
			comboBoxTypes.Items.Clear();
			comboBoxTypes.Items.AddRange((object[]) alCategories.ToArray(typeof(object)));
			// Must come after the list is filled, since ResetValues selects index 0, which throws
			// on an empty list.
			ResetValues();
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Searchbar));
			label1 = new Label();
			textBoxCriteria = new TextBox();
			buttonSearch = new GoButton();
			xButtonAdvanced = new XButton();
			controlBarBasic = new ControlBar();
			controlBarAdvanced = new ControlBar();
			labelMin = new Label();
			numericUpDownMin = new NumericUpDown();
			labelMax = new Label();
			numericUpDownMax = new NumericUpDown();
			labelType = new Label();
			comboBoxTypes = new ComboBox();
			controlBarBasic.SuspendLayout();
			controlBarAdvanced.SuspendLayout();
			((System.ComponentModel.ISupportInitialize) (numericUpDownMin)).BeginInit();
			((System.ComponentModel.ISupportInitialize) (numericUpDownMax)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new Point(112, 16);
			label1.Name = "label1";
			label1.Size = new Size(41, 13);
			label1.TabIndex = 0;
			label1.Text = "Criteria";
			// 
			// textBoxCriteria
			// 
			textBoxCriteria.Location = new Point(184, 24);
			textBoxCriteria.Name = "textBoxCriteria";
			textBoxCriteria.Size = new Size(208, 20);
			textBoxCriteria.TabIndex = 1;
			textBoxCriteria.Text = "";
			textBoxCriteria.KeyPress += new KeyPressEventHandler(textBoxCriteria_KeyPress);
			// 
			// buttonSearch
			// 
			buttonSearch.Cursor = Cursors.Hand;
			buttonSearch.ForeColor = SystemColors.ControlText;
			buttonSearch.Image = (Image) (resources.GetObject("buttonSearch.Image"));
			buttonSearch.ImageM = null;
			buttonSearch.ImageP = null;
			buttonSearch.ImagePM = null;
			buttonSearch.Location = new Point(464, 48);
			buttonSearch.Name = "buttonSearch";
			buttonSearch.Pressed = false;
			buttonSearch.Size = new Size(76, 26);
			buttonSearch.TabIndex = 3;
			buttonSearch.ToolTipText = null;
			buttonSearch.Text = "Search";
			buttonSearch.Click += new EventHandler(buttonSearch_Click);
			// 
			// xButtonAdvanced
			// 
			xButtonAdvanced.Cursor = Cursors.Hand;
			xButtonAdvanced.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte) (0)));
			xButtonAdvanced.ForeColor = SystemColors.ControlText;
			xButtonAdvanced.Image = null;
			xButtonAdvanced.ImageM = null;
			xButtonAdvanced.ImageP = null;
			xButtonAdvanced.ImagePM = null;
			xButtonAdvanced.Location = new Point(416, 40);
			xButtonAdvanced.Name = "xButtonAdvanced";
			xButtonAdvanced.Pressed = false;
			xButtonAdvanced.Size = new Size(16, 10);
			xButtonAdvanced.TabIndex = 2;
			xButtonAdvanced.ToolTipText = null;
			xButtonAdvanced.Click += new EventHandler(xButtonAdvanced_Click);
			// 
			// controlBarBasic
			// 
			controlBarBasic.Controls.AddRange(new Control[]
			{
				label1,
				textBoxCriteria,
				xButtonAdvanced,
				buttonSearch
			});
			controlBarBasic.Dock = DockStyle.Top;
			controlBarBasic.Name = "controlBarBasic";
			controlBarBasic.Size = new Size(768, 88);
			controlBarBasic.TabIndex = 4;
			// 
			// controlBarAdvanced
			// 
			controlBarAdvanced.Dock = DockStyle.Top;
			controlBarAdvanced.Location = new Point(0, 88);
			controlBarAdvanced.Name = "controlBarAdvanced";
			controlBarAdvanced.Size = new Size(768, 104);
			controlBarAdvanced.TabIndex = 5;
			controlBarAdvanced.VisibleChanged += new EventHandler(Reposition);
			// The bar sizes itself to its fields after it shows, which is after VisibleChanged.
			controlBarAdvanced.Resize += new EventHandler(Reposition);
			// 
			// labelMin
			// 
			labelMin.AutoSize = true;
			labelMin.Location = new Point(64, 16);
			labelMin.Name = "labelMin";
			labelMin.Size = new Size(48, 13);
			labelMin.TabIndex = 0;
			labelMin.Text = "Min Size";
			// 
			// numericUpDownMin
			// 
			numericUpDownMin.Location = new Point(128, 24);
			numericUpDownMin.Name = "numericUpDownMin";
			numericUpDownMin.TabIndex = 1;
			numericUpDownMin.ValueChanged += new EventHandler(numericUpDownMin_ValueChanged);
			// 
			// labelMax
			// 
			labelMax.AutoSize = true;
			labelMax.Location = new Point(264, 34);
			labelMax.Name = "labelMax";
			labelMax.Size = new Size(51, 13);
			labelMax.TabIndex = 2;
			labelMax.Text = "Max Size";
			// 
			// numericUpDownMax
			// 
			numericUpDownMax.Location = new Point(336, 40);
			numericUpDownMax.Name = "numericUpDownMax";
			numericUpDownMax.TabIndex = 3;
			numericUpDownMax.ValueChanged += new EventHandler(numericUpDownMax_ValueChanged);
			// 
			// labelType
			// 
			labelType.AutoSize = true;
			labelType.Location = new Point(480, 56);
			labelType.Name = "labelType";
			labelType.Size = new Size(51, 13);
			labelType.TabIndex = 4;
			labelType.Text = "File Type";
			// 
			// comboBoxTypes
			// 
			comboBoxTypes.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxTypes.Location = new Point(544, 64);
			comboBoxTypes.Name = "comboBoxTypes";
			comboBoxTypes.Size = new Size(144, 21);
			comboBoxTypes.TabIndex = 5;
			// Added once placed: the bar orders its fields by where they stand when they join.
			controlBarAdvanced.Controls.AddRange(new Control[]
			{
				labelMin,
				numericUpDownMin,
				labelMax,
				numericUpDownMax,
				labelType,
				comboBoxTypes
			});
			// 
			// Searchbar
			// 
			this.Controls.AddRange(new Control[]
			{
				controlBarAdvanced,
				controlBarBasic
			});
			this.Name = "Searchbar";
			this.Size = new Size(768, 248);
			this.Resize += new EventHandler(Reposition);
			controlBarBasic.ResumeLayout(false);
			controlBarAdvanced.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize) (numericUpDownMin)).EndInit();
			((System.ComponentModel.ISupportInitialize) (numericUpDownMax)).EndInit();
			this.ResumeLayout(false);
		}

		private void buttonSearch_Click(object sender, EventArgs e)
		{
			if(xButtonAdvanced.Pressed)
			{
				// A category missing from the table passes null as the expression. The fields
				// reset only when Search returns true, so a failed search keeps the input.
				if(sftp.Search(textBoxCriteria.Text, (long) numericUpDownMin.Value, (long) numericUpDownMax.Value, (string) Stuff.HashTableFind(htCategoryMimeExpressions, comboBoxTypes.Text, null), comboBoxTypes.Text))
				{
					ResetValues();
				}
			}
			else
			{
				if(sftp.Search(textBoxCriteria.Text))
				{
					ResetValues();
				}
			}
		}

		private void ResetValues()
		{
			textBoxCriteria.Text = "";
			numericUpDownMin.Value = 0;
			numericUpDownMax.Value = long.MaxValue;
			comboBoxTypes.SelectedIndex = -1;
			comboBoxTypes.SelectedIndex = 0;
			// Clicks a pressed toggle so xButtonAdvanced_Click matches the advanced bar to the new
			// state.
			if(xButtonAdvanced.Pressed)
			{
				xButtonAdvanced.PerformClick();
			}
		}

		private void textBoxCriteria_KeyPress(object sender, KeyPressEventArgs e)
		{
			if('\r' == e.KeyChar)
			{
				buttonSearch_Click(sender, e);
				// Marks Enter as handled so the text box does not act on the carriage return
				// itself.
				e.Handled = true;
			}
		}

		private void Reposition(object sender, EventArgs e)
		{
			if(controlBarAdvanced == null && controlBarBasic == null)
			{
				return;
			}
			// Centers the basic bar: a panel width of 1000 and a bar width of 768 give x = 116.
			Point p = new Point((this.Width - controlBarBasic.Width)/2, 0);
			// Both bars are undocked so the locations set below are kept.
			if(controlBarBasic.Dock != DockStyle.None)
			{
				controlBarBasic.Dock = DockStyle.None;
			}
			if(controlBarAdvanced.Dock != DockStyle.None)
			{
				controlBarAdvanced.Dock = DockStyle.None;
			}
			if(controlBarBasic.Location != p)
			{
				controlBarBasic.Location = p;
			}
			if(controlBarAdvanced.Location != p)
			{
				// The advanced bar is centered by its own width and starts at the basic bar's
				// bottom, which is 88 at the designed height.
				p = new Point((this.Width - controlBarAdvanced.Width)/2, controlBarBasic.Bottom);
			}
			if(controlBarAdvanced.Location != p)
			{
				controlBarAdvanced.Location = p;
			}
			// Setting Height raises Resize, which calls this method again; the inequality checks
			// make that second pass change nothing.
			int h = controlBarAdvanced.Visible
				        ? controlBarAdvanced.Bottom
				        : controlBarBasic.Bottom;
			if(this.Height != h)
			{
				this.Height = h;
			}
		}

		private void xButtonAdvanced_Click(object sender, EventArgs e)
		{
			controlBarAdvanced.Visible = xButtonAdvanced.Pressed;
			xButtonAdvanced.Text = xButtonAdvanced.Pressed ? "^^" : "vv";
		}

		private void numericUpDownMin_ValueChanged(object sender, EventArgs e)
		{
			// Keeps min at or below max: with max 5, entering 10 snaps min back to 5.
			numericUpDownMin.Value = Math.Min(numericUpDownMin.Value, numericUpDownMax.Value);
		}

		private void numericUpDownMax_ValueChanged(object sender, EventArgs e)
		{
			numericUpDownMax.Value = Math.Max(numericUpDownMax.Value, numericUpDownMin.Value);
		}
	}
}
