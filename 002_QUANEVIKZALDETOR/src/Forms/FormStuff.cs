/*
 * Builds labelled input controls on a parent control and stacks them downward. CreateWhatever
 * picks the kind of control from the options and the type: a collection of options gives a
 * drop-down list, bool gives a check box, numeric types give a spin box or a text box, and
 * anything else gives a text box. Each creator sets up its control and places a label beside it
 * where needed, then hands it to FinishingTouches. FinishingTouches positions the control at (x,
 * y), adds it and moves y down. Callers pass the same y by ref through successive calls, so the
 * controls form a column.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms {
	/// <summary>
	/// Summary description for FormStuff.
	/// </summary>
	public class FormStuff
	{
		/// <summary>
		/// These spacing values are static and public, so changing one affects every later layout
		/// made through this class.
		/// </summary>
		public static int VertSpace = 15;
		public static int HorizSpace = 20;
		public static int LabelControlSpacer = 10;
		public static int xStart = 10;
		public static int yStart = 10;

		/// <summary>
		/// This nested class hides System.Windows.Forms.GroupBox inside FormStuff, which is why the
		/// real control type is written out in full below.
		/// </summary>
		public class GroupBox
		{
			public static int xStart = 10;
			public static int yStart = 25;
			public static int HeightMin = 20;
			public static int Width = 440;
		}
		public class Vs
		{
			public static Color BackColor = SystemColors.Window;
		}

		/// <summary>
		/// Matches CreateWhatever's signature, so a caller can pass that factory around or swap in
		/// another.
		/// </summary>
		public delegate Control DCreateWhatever(Control cParent, string ID, string name, Type t, object options, object val, bool Enabled, int x, ref int y);
		public static Control CreateWhatever(Control cParent, string ID, string name, Type t, object options, object val, bool Enabled, int x, ref int y)
		{
			// Options are checked first, so a bool or numeric value that comes with a collection
			// still gets a drop-down list.
			if(options is ICollection) {
				return CreateListBox(cParent, ID, name, t, (ICollection)options, val, Enabled, x, ref y);
			} else if(typeof(bool)==t) {
				// val must be a boxed bool here; the unboxing cast throws otherwise.
				return CreateCheckBox(cParent, ID, name, t, (bool)val, Enabled, x, ref y);
			} else if(Stuff.IsTypeNumber(t)) {
				return CreateNumeric(cParent, ID, name, t, val, Enabled, x, ref y);
			} else {
				// A null value becomes an empty text box.
				if(val==null) val = "";
				return CreateTextBox(cParent, ID, name, t, val.ToString(), Enabled, x, ref y);
			}
		}
		public static Control CreateGroupBox(Control cParent, string ID, string name, int x, ref int y)
		{
			System.Windows.Forms.GroupBox c = new System.Windows.Forms.GroupBox();
			c.Text = name;
			return FinishingTouches(cParent, c, ID, true, x, ref y);
		}
		public static Control CreateListBox(Control cParent, string ID, string name, Type t, ICollection options, object val, bool Enabled, int x, ref int y)
		{
			System.Windows.Forms.ComboBox c = new System.Windows.Forms.ComboBox();
			c.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			c.Items.AddRange((new ArrayList(options)).ToArray(typeof(object)) as object[]);
			// String values get a 200-pixel-wide list; every other type gets 100 pixels.
			c.Size = new System.Drawing.Size((t==typeof(string))?200:100, 24);
			c.IntegralHeight = true;
			c.Sorted = true;
			if(val!=null) {
				string ss = val.ToString();
				// Items are matched by their ToString text. If several match, the last one is
				// selected; if none match, nothing is selected.
				foreach(var o in options) {
					if(o.ToString()==ss) {
						c.SelectedItem = o;
					}
				}
			}
			System.Windows.Forms.Label l = new System.Windows.Forms.Label();
			l.FlatStyle = System.Windows.Forms.FlatStyle.System;
			// The label goes right of the list at the same y, with no vertical centring.
			l.Location = new System.Drawing.Point(x+c.Width+LabelControlSpacer,y);
			l.AutoSize = true;
			l.Text = name;
			cParent.Controls.Add(l);
			return FinishingTouches(cParent, c, ID, Enabled, x, ref y);
		}
		public static void CreateLabelOnSide(Control cParent, Control Main, string Text, int x, int y)
		{
			System.Windows.Forms.Label l = new System.Windows.Forms.Label();
			l.FlatStyle = System.Windows.Forms.FlatStyle.System;
			l.AutoSize = true;
			l.Text = Text;
			// Centres the label against the control. For example, a 24-pixel control and a
			// 15-pixel label give (24-15)/2 = 4. A taller label is clamped to 0 so it lines up
			// with the top.
			int yy = (Main.Height - l.Height)/2;
			if(yy<0) yy = 0;
			l.Location = new System.Drawing.Point(x+Main.Width+LabelControlSpacer,y+yy);
			cParent.Controls.Add(l);
		}
		public static Control CreateNumeric(Control cParent, string ID, string name, Type t, object val, bool Enabled, int x, ref int y)
		{
			Control c = null;
			// A spin box is used only for enabled whole-number types; disabled controls and
			// fractional types fall back to a text box.
			if(Enabled && Stuff.IsTypeNumberWhole(t)) {
				System.Windows.Forms.NumericUpDown nItem = new System.Windows.Forms.NumericUpDown();
				decimal max, min;
				QUANEVIK.ZALDETOR.Stuff.NumericMaxMin(t, out max, out min);
				// Maximum and Minimum are set before Value, because NumericUpDown rejects a Value
				// outside its range.
				nItem.Maximum = max;
				nItem.Minimum = min;
				decimal r;
				// An empty string counts as 0; anything else goes through Convert.ToDecimal.
				if(string.Empty.Equals(val)) {
					r = 0;
				} else {
					r = Convert.ToDecimal(val);
				}
				nItem.Value = r;
				c = nItem;
			} else {
				c = new System.Windows.Forms.TextBox();
				// This fallback path needs a non-null val.
				c.Text = val.ToString();
			}
			c.Size = new System.Drawing.Size(80, 24);
			// The label is placed before FinishingTouches runs, because that call advances y past
			// this row.
			CreateLabelOnSide(cParent, c, name, x, y);
			return (FinishingTouches(cParent, c, ID, Enabled, x, ref y));
		}
		public static Control CreateTextBox(Control cParent, string ID, string name, Type t, string val, bool Enabled, int x, ref int y)
		{
			System.Windows.Forms.TextBox c = new System.Windows.Forms.TextBox();
			c.Text = val.ToString();
			c.Size = new System.Drawing.Size((t==typeof(string))?200:100, 24);
			c.AcceptsReturn = false;
			c.AcceptsTab = false;
			CreateLabelOnSide(cParent, c, name, x, y);
			return (FinishingTouches(cParent, c, ID, Enabled, x, ref y));
		}
		public static Control CreateCheckBox(Control cParent, string ID, string name, Type t, bool val, bool Enabled, int x, ref int y)
		{
			System.Windows.Forms.CheckBox c = new System.Windows.Forms.CheckBox();
			c.Checked = val;
			c.Size = new System.Drawing.Size(300, 24);
			c.Text = name;
			return (FinishingTouches(cParent, c, ID, Enabled, x, ref y));
		}
		public static Control CreateHeading(Control cParent, string name, int x, ref int y)
		{
			System.Windows.Forms.Label l = new System.Windows.Forms.Label();
			l.FlatStyle = System.Windows.Forms.FlatStyle.System;
			l.AutoSize = true;
			l.Text = name;
			l.Font = new Font(l.Font.FontFamily, l.Font.Size, FontStyle.Bold);
			l.Location = new Point(x, y);
			// A heading advances y itself, because it does not go through FinishingTouches.
			y += l.Height + VertSpace;
			cParent.Controls.Add(l);
			return l;
		}
		public static Control FinishingTouches(Control cParent, Control c, string ID, bool Enabled, int x, ref int y)
		{
			c.Enabled = Enabled;
			c.Name = ID;
			// The control's size must already be set, since y advances by its current Height plus
			// VertSpace.
			c.Location = new Point(x,y);
			y += c.Height + VertSpace;
			cParent.Controls.Add(c);
			return c;
		}
	}
}
