// Stand-in for the Magic Library's Crownwood.Magic.Controls.TabControl and TabPage (the Magic Library
// is not served here). It is the WinForms TabControl with the members QUANEVIK.Swapper's
// SearchFrameTabPage uses; each tab carries a small close button ("x") that raises ClosePressed.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Crownwood.Magic.Controls
{
	/// <summary>
	/// A tab control for documents: a click on the "x" drawn at the right end of a tab selects that
	/// tab and raises ClosePressed; the handler closes SelectedTab.
	/// </summary>
	public class TabControl : System.Windows.Forms.TabControl
	{
		public enum VisualAppearance
		{
			MultiDocument,
		}

		/// <summary>
		/// Magic's look. The one used, MultiDocument (document tabs with a close button), is the look
		/// this control has.
		/// </summary>
		public new VisualAppearance Appearance { get; set; }

		/// <summary>
		/// Magic's one-pixel border around the pages; this control keeps the WinForms border.
		/// </summary>
		public bool IDEPixelBorder { get; set; }

		public event EventHandler ClosePressed;

		/// <summary>
		/// Side of the "x", and its gap to the tab's right edge.
		/// </summary>
		private const int CloseSize = 7;
		private const int CloseGap = 5;

		public TabControl()
		{
			DrawMode = TabDrawMode.OwnerDrawFixed;
			// Room for the "x" on both sides keeps the title centred in the rest of the tab.
			Padding = new Point(Padding.X + CloseSize + CloseGap, Padding.Y);
		}

		public new TabPage SelectedTab
		{
			get { return (TabPage) base.SelectedTab; }
		}

		private static Rectangle CloseRect(Rectangle tab)
		{
			return new Rectangle(tab.Right - CloseGap - CloseSize, tab.Top + (tab.Height - CloseSize) / 2, CloseSize, CloseSize);
		}

		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			base.OnDrawItem(e);
			Rectangle close = CloseRect(e.Bounds);
			Rectangle text = new Rectangle(e.Bounds.Left, e.Bounds.Top, close.Left - e.Bounds.Left, e.Bounds.Height);
			TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, text, ForeColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
			using (Pen pen = new Pen(ForeColor))
			{
				e.Graphics.DrawLine(pen, close.Left, close.Top, close.Right, close.Bottom);
				e.Graphics.DrawLine(pen, close.Left, close.Bottom, close.Right, close.Top);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			// The tab under the mouse was selected by the press; its "x" is hit with a pixel or two to spare.
			if (e.Button != MouseButtons.Left || SelectedIndex < 0)
				return;
			Rectangle close = CloseRect(GetTabRect(SelectedIndex));
			close.Inflate(2, 2);
			if (close.Contains(e.Location) && ClosePressed != null)
				ClosePressed(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// A page of the TabControl; its Title is the text on its tab.
	/// </summary>
	public class TabPage : System.Windows.Forms.TabPage
	{
		public string Title
		{
			get { return Text; }
			set { Text = value; }
		}
	}
}
