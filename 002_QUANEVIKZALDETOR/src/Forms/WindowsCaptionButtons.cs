using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// The painting of WindowsCaption's XButtons into the caption strip.
	/// </summary>
	public partial class WindowsCaption
	{
		/// <summary>
		/// Lays the XButtons out from the right end of the area leftwards, the last one rightmost,
		/// XButtonHSpace apart and centred vertically; records where each went for Click and
		/// paints each there.
		/// </summary>
		protected virtual void PaintButtons(Graphics g, Rectangle area)
		{
			if (XButtons == null)
			{
				XButtonLocations = new Rectangle[0];
				return;
			}
			Rectangle[] locations = new Rectangle[XButtons.Count];
			int x = area.Right;
			for (int i = XButtons.Count - 1; i >= 0; i--)
			{
				XButton b = (XButton)XButtons[i];
				x -= b.Width;
				Rectangle r = new Rectangle(x, area.Y + (area.Height - b.Height) / 2, b.Width, b.Height);
				locations[i] = r;
				x -= XButtonHSpace;

				GraphicsState gs = g.Save();
				try
				{
					g.TranslateTransform(r.X, r.Y);
					g.IntersectClip(new Rectangle(0, 0, r.Width, r.Height));
					b.OnPaintInternal(new PaintEventArgs(g, new Rectangle(0, 0, r.Width, r.Height)));
				}
				finally
				{
					g.Restore(gs);
				}
			}
			XButtonLocations = locations;
		}
	}
}
