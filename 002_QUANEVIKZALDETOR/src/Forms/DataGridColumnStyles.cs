/* DataGridColumnStyles.cs  -  This started as the Owner Draw column, but
 * grew into several custom columns.
 */ 
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// A read-only grid column whose drawing is handed to the DPaint delegate; sizes come from the
	/// fixed values given at construction, except for ImageString cells, which measure themselves.
	/// </summary>
	public class DataGridOwnerDrawColumn:DataGridColumnStyle
	{
		public object UserData;
		public static int mhcalls=0;
		public DelegatePaint DPaint;
		protected int MinimumHeight;
		public int PreferredHeight;
		public int PreferredWidth;
		public DataGridOwnerDrawColumn(DelegatePaint DPaint, int MinimumHeight, int PreferredHeight, int PreferredWidth, object UserData)
		{
			this.DPaint = DPaint;
			this.MinimumHeight = MinimumHeight;
			this.PreferredHeight = PreferredHeight;
			this.PreferredWidth = PreferredWidth;
			this.UserData = UserData;
			// Edit and Abort do nothing and Commit always returns true, matching a column that is
			// never edited.
			this.ReadOnly = true;
		}
		protected override void Abort(int abtype)
		{}
		protected override void Edit(CurrencyManager Source, int Rownum, Rectangle Bounds, bool ReadOnly, string InstantText, bool CellIsVisible)
		{}
		protected override bool Commit(CurrencyManager DataSource, int RowNum)
		{
			return true;
		}
		protected override int GetMinimumHeight()
		{
			// mhcalls counts every time the grid asks any column of this type for its minimum
			// height.
			mhcalls++;
			return this.MinimumHeight;
		}
		protected override int GetPreferredHeight(Graphics g, object Value)
		{
			return this.PreferredHeight;
		}
		protected override Size GetPreferredSize(Graphics g, object Value)
		{
			if (Value is ImageString)
				return ((ImageString)Value).GetPreferredSize(this, g);
			Size sz = new Size(this.PreferredWidth, this.PreferredHeight);
			return sz;
		}
		protected override void Paint(Graphics g, Rectangle Bounds, CurrencyManager Source, int RowNum)
		{
			// The shorter Paint overloads fall through to the full one with the system control
			// colours and left alignment.
			Paint(g, Bounds, Source, RowNum, false);
		}
		protected override void Paint(Graphics g, Rectangle Bounds, CurrencyManager Source, int RowNum, bool AlignToRight)
		{
			Paint(g, Bounds, Source, RowNum, SystemBrushes.Control, SystemBrushes.ControlText, AlignToRight);
		}
		protected override void Paint(Graphics g, Rectangle Bounds, CurrencyManager Source, int RowNum, Brush BackBrush, Brush ForeBrush, bool AlignToRight)
		{
			// With no DPaint the cell is left unpainted; exceptions from reading the value or from
			// the delegate are logged instead of reaching the grid's paint code.
			if (DPaint != null)
			{
				try {
					object cellValue = GetColumnValueAtRow(Source, RowNum);
					DPaint(this, g, Bounds, cellValue, UserData, BackBrush, ForeBrush, AlignToRight);
				} catch (Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}
		}
		public delegate void DelegatePaint(DataGridOwnerDrawColumn col, Graphics g, Rectangle Bounds, object cellValue, object UserData, Brush BackBrush, Brush ForeBrush, bool AlignToRight);
		/// <summary>
		/// A cell value pairing an optional icon with text; equality, hashing and ordering use only
		/// the text, so two cells with different icons but equal text compare equal.
		/// </summary>
		public struct ImageString:IComparable
		{
			public string val;
			public Image i;
			public static readonly Image iTransparent1616;
			public Size GetPreferredSize(DataGridOwnerDrawColumn col, Graphics g)
			{
				// Width is 4 pixels of padding, plus the icon width and another 4 when there is an
				// icon, plus the measured text; for example, a 16-pixel icon and 50-pixel text
				// give 4+20+50 = 74.
				int xow = 4; // Padding
				if (i != null)
					xow += i.Width+4;
				Font f = col.DataGridTableStyle.DataGrid.Font;
				SizeF sz = g.MeasureString(this.val, f);
				return new Size((int)Math.Ceiling(sz.Width+xow), (int)Math.Ceiling(sz.Height));
			}
			public static void Paint(DataGridOwnerDrawColumn col, Graphics g, Rectangle Bounds, object cellValue, object UserData, Brush BackBrush, Brush ForeBrush, bool AlignToRight)
			{
				try {
					g.FillRectangle(BackBrush, Bounds);
					// The unboxing cast throws unless cellValue is a boxed ImageString, and the
					// catch below logs it.
					ImageString imgstr = (ImageString)cellValue;

					int xcur = 4; // Padding
					if (imgstr.i != null)
					{
						// Centres the icon vertically: a 16-pixel icon in a 20-pixel cell starts 2
						// pixels down.
						Point p = new Point(Bounds.X+xcur, Bounds.Y+(Bounds.Height-imgstr.i.Height)/2);
						System.Windows.Forms.Win32.ImageHelper.DrawImage(g, imgstr.i, p, false);
						xcur += imgstr.i.Width+4;
					}

					string s = imgstr.val;
					// Empty text skips the drawing, so only the background and any icon are shown.
					if (s != "")
					{
						Font f = col.DataGridTableStyle.DataGrid.Font;
						float height = f.GetHeight(g);
						PointF p = new PointF(Bounds.X+xcur, Bounds.Y+(Bounds.Height-height)/2);
						g.DrawString(s, f, ForeBrush, p);
					}
				} catch (Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}
			static ImageString()
			{
				Bitmap b = new Bitmap(16, 16);
				// A new Bitmap starts with every pixel the same, so making the top-left colour
				// transparent turns the whole 16x16 image into an invisible placeholder.
				b.MakeTransparent(b.GetPixel(0,0));
				iTransparent1616 = b;
			}
			public static ImageString CreateMimeImageFilename(string Filename)
			{
				string cttype = ContentTypeStuff.ContentTypeFromFileName(Filename);
				Image img = GUIStuff.GetMimeImageSmall(cttype);
				// Falls back to the transparent placeholder, so file names without a known type
				// icon keep the same text offset as those that have one.
				if (img == null) img = iTransparent1616;
				ImageString imgstr = new ImageString(img, Filename);
				return imgstr;
			}
			public ImageString(Image i, string val)
			{
				this.val = val;
				this.i = i;
			}
			public override string ToString()
			{
				return this.val;
			}
			public int CompareTo(object that)
			{
				return this.val.CompareTo(((ImageString)that).val);
			}
			public override int GetHashCode()
			{
				return this.val.GetHashCode();
			}
			public static bool operator ==(ImageString x, ImageString y)
			{
				return x.val == y.val;
			}
			public static bool operator !=(ImageString x, ImageString y)
			{
				return !(x==y);
			}
			public override bool Equals(object that)
			{
				return that is ImageString && this == (ImageString)that;
			}
		}
	}
	/// <summary>
	/// Plain text column built on the ImageString layout: one reused ImageString field with no icon
	/// gets its text from each value before measuring or painting, giving the same padding as icon
	/// cells.
	/// </summary>
	public class DataGridStringColumn : DataGridOwnerDrawColumn
	{
		ImageString imgstr = new ImageString(null, "");
		public DataGridStringColumn(object UserData) : base(null, 0, 0, 0, UserData)
		{
		}
		protected override int GetPreferredHeight(Graphics g, object Value)
		{
			return GetPreferredSize(g, Value).Height;
		}
		protected override Size GetPreferredSize(Graphics g, object Value)
		{
			// Null values are measured and shown as the grid's NullText.
			imgstr.val = Value == null ? NullText : Value.ToString();
			return imgstr.GetPreferredSize(this, g);
		}
		protected override void Paint(Graphics g, Rectangle Bounds, CurrencyManager Source, int RowNum, Brush BackBrush, Brush ForeBrush, bool AlignToRight)
		{
			object cellValue = GetColumnValueAtRow(Source, RowNum);
			imgstr.val = cellValue == null ? NullText : cellValue.ToString();
			// The reused struct is passed boxed as the cell value, so the unboxing cast in
			// ImageString.Paint succeeds.
			ImageString.Paint(this, g, Bounds, imgstr, UserData, BackBrush, ForeBrush, AlignToRight);
		}
	}
}
