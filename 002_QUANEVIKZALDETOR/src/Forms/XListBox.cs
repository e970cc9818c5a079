using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Owner-drawn list of items (tree nodes, list items or any object, shown with their image and
	/// text through Adapter) with one selected row, iSelected. A click or Enter raises ItemClick;
	/// Backspace, Left or the mouse's back button raises NavigatePrev.
	/// </summary>
	public class XListBox : Control
	{
		public readonly ArrayList Items = new ArrayList();
		public int iSelected = -1;
		public event EventHandler ItemClick;
		public event EventHandler NavigatePrev;

		public XListBox()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
			BackColor = SystemColors.Window;
		}

		/// <summary>
		/// The selected item, or none.
		/// </summary>
		public ICollection SelectedItems
		{
			get
			{
				ArrayList al = new ArrayList();
				if (iSelected >= 0 && iSelected < Items.Count)
					al.Add(Items[iSelected]);
				return al;
			}
		}

		protected int RowHeight
		{
			get { return Math.Max(Font.Height, 16) + 4; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			int h = RowHeight;
			for (int i = 0; i < Items.Count; i++)
			{
				Rectangle r = new Rectangle(0, i * h, Width, h);
				if (!r.IntersectsWith(e.ClipRectangle))
					continue;
				Color fore = ForeColor;
				if (i == iSelected)
				{
					g.FillRectangle(Focused ? SystemBrushes.Highlight : SystemBrushes.Control, r);
					if (Focused)
						fore = SystemColors.HighlightText;
				}
				int x = r.X + 2;
				Image image = Adapter.GetImage(Items[i]);
				if (image != null)
				{
					System.Windows.Forms.Win32.ImageHelper.DrawImage(g, image, new Point(x, r.Y + (h - image.Height) / 2), !Enabled);
					x += image.Width + 4;
				}
				string s = Adapter.GetText(Items[i]);
				Size sz = System.Windows.Forms.Win32.TextHelper.GetTextSize(g, s, Font);
				System.Windows.Forms.Win32.TextHelper.DrawText(g, s, new Point(x, r.Y + (h - sz.Height) / 2), Font, Enabled ? fore : SystemColors.GrayText);
			}
			base.OnPaint(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			Focus();
			if (e.Button == MouseButtons.XButton1)
			{
				OnNavigatePrev();
			}
			else
			{
				int i = e.Y / RowHeight;
				if (i < Items.Count)
				{
					iSelected = i;
					Invalidate();
				}
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button == MouseButtons.Left && e.Y / RowHeight == iSelected && iSelected < Items.Count)
				OnItemClick();
		}

		protected override bool IsInputKey(Keys keyData)
		{
			switch (keyData)
			{
				case Keys.Up:
				case Keys.Down:
				case Keys.Left:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Up:
					if (iSelected > 0)
						iSelected--;
					break;
				case Keys.Down:
					if (iSelected < Items.Count - 1)
						iSelected++;
					break;
				case Keys.Enter:
					if (iSelected >= 0 && iSelected < Items.Count)
						OnItemClick();
					break;
				case Keys.Back:
				case Keys.Left:
					OnNavigatePrev();
					break;
				default:
					base.OnKeyDown(e);
					return;
			}
			e.Handled = true;
			Invalidate();
			base.OnKeyDown(e);
		}

		protected override void OnGotFocus(EventArgs e)
		{
			Invalidate();
			base.OnGotFocus(e);
		}

		protected override void OnLostFocus(EventArgs e)
		{
			Invalidate();
			base.OnLostFocus(e);
		}

		protected virtual void OnItemClick()
		{
			if (ItemClick != null)
				ItemClick(this, EventArgs.Empty);
		}

		protected virtual void OnNavigatePrev()
		{
			if (NavigatePrev != null)
				NavigatePrev(this, EventArgs.Empty);
		}
	}
}
