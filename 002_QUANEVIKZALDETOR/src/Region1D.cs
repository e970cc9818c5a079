/*
 * Represents a range of longs by start and length, finds the gaps a set of such ranges leaves in
 * [0, len), and paints ranges as colored bars across a bounding range. The Draw overload that
 * returns an Image builds a bitmap and passes it to the Graphics overload. By default, that
 * overload paints into a bitmap held in the static Vs fields, shared by every call, and then
 * copies it to the target.
 */
using System;

namespace QUANEVIK.ZALDETOR
{
	public class Region1D
	{
		#region Fields

		public long start, len;

		/// <summary>
		/// Exclusive end: start 3 with len 2 gives stop 5.
		/// </summary>
		protected long stop => start + len;

		#endregion Fields

		public Region1D()
		{
		}

		public Region1D(long start, long len)
		{
			this.start = start;
			this.len = len;
		}

		public override string ToString()
		{
			// Shows end as -1 when len is zero or negative.
			return string.Format("<Region1D start=\"{0}\" len=\"{1}\" end=\"{2}\"/>", start, len, len > 0 ? start + len : -1);
		}

		#region Methods - Public

		public bool Contains(Region1D that)
		{
			return that.start >= this.start && that.stop <= this.stop;
		}

		public static System.Drawing.Image Draw
			(
			System.Collections.IList filled,
			Region1D bounds,
			System.Collections.IList colors,
			int width,
			int height,
			System.Drawing.Color colorBorder,
			System.Drawing.Brush brushBackground
			)
		{
			System.Drawing.Bitmap bm = new System.Drawing.Bitmap(width, height);
			System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bm);
			Region1D.Draw(filled, bounds, colors, g, 0, 0, width, height, colorBorder, brushBackground);
			return bm;
		}

		public static Region1D[] Undone(System.Collections.ICollection done, long len)
		{
			// Every region in undone is created here and shrunk in place, so the done regions are
			// never modified.
			var undone = new System.Collections.ArrayList();
			undone.Add(new Region1D(0, len));
			var module = new System.Collections.ArrayList();
			// Done regions shorter than 1 are skipped. Example with len 10 and done [3,5): the
			// hole case shrinks [0,10) to [0,3) and queues [5,10).
			foreach (Region1D rgnDone in done) if (rgnDone.len >= 1)
				{
					foreach (Region1D rgnUndone in undone) if (rgnUndone.len >= 1)
						{
							if (rgnDone.start <= rgnUndone.start && rgnDone.stop > rgnUndone.start)
							{	// done clips undone on left (or fully clips)
								long subtracted = rgnDone.stop - rgnUndone.start;
								rgnUndone.len -= subtracted;
								rgnUndone.start += subtracted;
							}
							else
							if (rgnDone.start <= rgnUndone.start && rgnDone.stop >= rgnUndone.stop)
							{	// done fully clips undone
								rgnUndone.len = 0;
							}
							else
							if (rgnDone.start < rgnUndone.stop && rgnDone.stop >= rgnUndone.stop)
							{	// done clips undone on right
								rgnUndone.len = rgnDone.start - rgnUndone.start;
							}
							else
							if (rgnDone.start > rgnUndone.start && rgnDone.stop < rgnUndone.stop)
							{	// done punches hole in undone
								module.Add(new Region1D(rgnDone.stop, rgnUndone.stop - rgnDone.stop));
								rgnUndone.len = rgnDone.start - rgnUndone.start;
							}
						}
					// New right-hand pieces wait in module because undone can't be changed while
					// the inner foreach enumerates it.
					undone.AddRange(module);
					module.Clear();
				}
			// Clipping can leave regions with length zero or below; they are gathered in module
			// and removed before the array is built.
			foreach (Region1D rgnUndone in undone) if (rgnUndone.len < 1)
					module.Add(rgnUndone);
			Stuff.RemoveItems(undone, module);
			return (Region1D[])undone.ToArray(typeof(Region1D));
		}

		public class Vs
		{
			#region Fields
			internal static System.Drawing.Image iDoubleBuffer = null;	// for double-buffering
			internal static System.Drawing.Graphics gDoubleBuffer = null;	// for double-buffering
			#endregion Fields

			public static bool DoubleBuffer = true;
		}

		public static void Draw
			(
			System.Collections.IList filled,
			Region1D bounds,
			System.Collections.IList colors,
			System.Drawing.Graphics dc,
			int offsetx,
			int offsety,
			int width,
			int height,
			System.Drawing.Color colorBorder,
			System.Drawing.Brush brushBackground
			)
		{
			System.Drawing.Graphics g = dc;
			int xOff = offsetx;
			int yOff = offsety;
			// With double buffering, drawing goes to the shared bitmap at origin 0,0, and that
			// bitmap is rebuilt only when the requested size changes. xOff and yOff keep the real
			// target position for the final copy.
			if (Region1D.Vs.DoubleBuffer)
			{
				if (Region1D.Vs.gDoubleBuffer == null || Region1D.Vs.iDoubleBuffer.Width != width || Region1D.Vs.iDoubleBuffer.Height != height)
				{
					Region1D.Vs.iDoubleBuffer = new System.Drawing.Bitmap(width, height);
					Region1D.Vs.gDoubleBuffer = System.Drawing.Graphics.FromImage(Region1D.Vs.iDoubleBuffer);
				}
				g = Region1D.Vs.gDoubleBuffer;
				offsetx = 0; offsety = 0;
			}

			if (colors == null || colors.Count == 0) colors = QUANEVIK.ZALDETOR.Drawing.ColorWheel.WheelPrimarySecondary;
			System.Drawing.Brush[] brushes = QUANEVIK.ZALDETOR.Drawing.ColorWheel.BrushesFromColors(colors);
			if (brushBackground == null) brushBackground = new System.Drawing.SolidBrush(System.Drawing.Color.LightGray);

			g.DrawRectangle(new System.Drawing.Pen(colorBorder, 1), offsetx, offsety, width, height);
			// Shrinks the area by the 1-pixel border on each side so the bars stay inside it.
			width -= 2; height -= 2;						// clip borders
			++offsetx; ++offsety;
			g.FillRectangle(brushBackground, offsetx, offsety, width, height);
			int cColor = 0;
			// Uses integer division: bounds.len 1000 over width 98 gives 10, halved to 5, so
			// regions of length 5 or less are not drawn.
			int threshold = (int)(bounds.len / width / 2);	// don't bother drawing colors smaller than 1/2 pixel
			for (int i = 0; i < filled.Count; ++i)
			{
				var rgn = (Region1D)filled[i];
				if (rgn.len > threshold)
				{
					// Scales the offset within bounds to pixels: start 250 in bounds [0,1000) at
					// width 98 gives left 24.
					int left = (int)(width * ((rgn.start - bounds.start) / (double)bounds.len));
					int wRgn = (int)(width * (double)rgn.len / bounds.len);
					wRgn = Math.Max(wRgn, 1);
					// Colors advance only for drawn regions and wrap around the brush array.
					g.FillRectangle(brushes[cColor++ % brushes.Length], offsetx + left, offsety, wRgn, height);
				}
			}
			if (Region1D.Vs.DoubleBuffer) dc.DrawImageUnscaled(Region1D.Vs.iDoubleBuffer, xOff, yOff);
		}

		#endregion Methods - Public
	}
}
