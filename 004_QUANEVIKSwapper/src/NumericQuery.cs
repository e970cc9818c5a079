/*
 * Shows one numeric filter row: a name label, an operator drop-down and two number boxes. The
 * second box and its "and" label appear only for Between, and both boxes are disabled while Not
 * Used is chosen. Op turns the drop-down choice into an Operator value.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR.Forms;

#endregion

namespace QUANEVIK.Swapper
{
	public class NumericQuery : ControlBar
	{
		public enum Operator
		{
			notused = 0,
			gt = 1,
			lt = 2,
			eq = 3,
			between = 4,
		}

		private Container components = null;
		public Label labelName;
		public ComboBox listBoxOp;
		public NumericUpDown numericUpDown1;
		public NumericUpDown numericUpDown2;
		private Label labelAnd;

		public NumericQuery()
		{
			InitializeComponent();
			Dock = DockStyle.None;
			numericUpDown2.Visible = labelAnd.Visible = false;
			listBoxOp.SelectedIndex = 0;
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
			labelName = new Label();
			listBoxOp = new ComboBox();
			numericUpDown1 = new NumericUpDown();
			numericUpDown2 = new NumericUpDown();
			labelAnd = new Label();
			((ISupportInitialize) (numericUpDown1)).BeginInit();
			((ISupportInitialize) (numericUpDown2)).BeginInit();
			this.SuspendLayout();
			// 
			// labelName
			// 
			labelName.AutoSize = true;
			labelName.Location = new Point(16, 24);
			labelName.Name = "labelName";
			labelName.Size = new Size(34, 13);
			labelName.TabIndex = 0;
			labelName.Text = "Name";
			// 
			// listBoxOp
			// 
			listBoxOp.Items.AddRange(new object[]
			{
				"Not Used",
				"Equals",
				"Less Than",
				"Greater Than",
				"Between"
			});
			listBoxOp.Location = new Point(80, 24);
			listBoxOp.Name = "listBoxOp";
			listBoxOp.Size = new Size(100, 17);
			listBoxOp.TabIndex = 1;
			listBoxOp.SelectedValueChanged += new EventHandler(listBoxOp_SelectedValueChanged);
			listBoxOp.DropDownStyle = ComboBoxStyle.DropDownList;
			// 
			// numericUpDown1
			// 
			numericUpDown1.Location = new Point(176, 24);
			numericUpDown1.Name = "numericUpDown1";
			numericUpDown1.Size = new Size(80, 24);
			numericUpDown1.TabIndex = 2;
			// 
			// numericUpDown2
			// 
			numericUpDown2.Location = new Point(320, 24);
			numericUpDown2.Name = "numericUpDown2";
			numericUpDown2.Size = new Size(80, 24);
			numericUpDown2.TabIndex = 3;
			// 
			// labelAnd
			// 
			labelAnd.AutoSize = true;
			labelAnd.Location = new Point(272, 32);
			labelAnd.Name = "labelAnd";
			labelAnd.Size = new Size(23, 13);
			labelAnd.TabIndex = 4;
			labelAnd.Text = "and";
			// 
			// NumericQuery
			// 
			this.Controls.AddRange(new Control[]
			{
				labelName,
				listBoxOp,
				numericUpDown1,
				labelAnd,
				numericUpDown2
			});
			this.Name = "NumericQuery";
			this.Size = new Size(416, 144);
			((ISupportInitialize) (numericUpDown1)).EndInit();
			((ISupportInitialize) (numericUpDown2)).EndInit();
			this.ResumeLayout(false);
		}

		private void listBoxOp_SelectedValueChanged(object sender, EventArgs e)
		{
			bool between = Op==Operator.between;
			numericUpDown2.Visible = labelAnd.Visible = between;

			bool trueFalse = Op != Operator.notused;
			numericUpDown1.Enabled = numericUpDown2.Enabled = trueFalse;
		}

		public Operator Op
		{
			get
			{
				Operator op = Operator.notused;

				// The drop-down order differs from the enum values, so each index is mapped by
				// hand: index 1 (Equals) gives eq, which is 3, and index 3 (Greater Than) gives
				// gt, which is 1. No selection (-1) stays notused.
				switch(listBoxOp.SelectedIndex)
				{
					case 0:
						op = Operator.notused;
						break;
					case 1:
						op = Operator.eq;
						break;
					case 2:
						op = Operator.lt;
						break;
					case 3:
						op = Operator.gt;
						break;
					case 4:
						op = Operator.between;
						break;
				}
				return op;
			}
		}
	}
}
