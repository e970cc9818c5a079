/*
 * Draws list rows as side-by-side columns in an owner-drawn, multi-select listbox. Each row item
 * is a ListBoxContainer.Item whose dr list holds one value per entry in Columns. OnDrawItem paints
 * the row background, then hands each cell's value to its column's IColumnStyle, clipped to that
 * column's slice. The text, checkbox and image-plus-text styles all build on ColumnStyleOwnerDraw.
 * A cache of selected indices, rebuilt on every selection change, picks the colours. A row is
 * skipped when the lastdrawrun and lastdrawrect it keeps show it was already painted, checked
 * against the drawrun counter that ListBoxContainer advances.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class ListBox2 : System.Windows.Forms.ListBox
	{
		public interface IColumnStyle
		{
			void Paint(System.Drawing.Graphics g, System.Drawing.Rectangle Bounds, object Value, System.Drawing.Brush ForeBrush, bool AlignToRight);
		}

		/// <summary>
		/// Paints a cell by calling the DPaint delegate, or paints nothing when DPaint is null.
		/// Exceptions thrown by the delegate are logged and do not reach the caller.
		/// </summary>
		public class ColumnStyleOwnerDraw : IColumnStyle
		{
			public object UserData;
			public int PreferredHeight;
			public int PreferredWidth;
			public int MinimumHeight;
			public readonly Control c;
			public string NullText = "";

			public delegate void DelegatePaint(IColumnStyle col, System.Drawing.Graphics g, System.Drawing.Rectangle Bounds, object Value, System.Drawing.Brush ForeBrush, bool AlignToRight);
			public DelegatePaint DPaint;
			public ColumnStyleOwnerDraw(Control c, DelegatePaint DPaint, int MinimumHeight, int PreferredHeight, int PreferredWidth, object UserData)
			{
				this.c = c;
				this.DPaint = DPaint;
				this.MinimumHeight = MinimumHeight;
				this.PreferredHeight = PreferredHeight;
				this.PreferredWidth = PreferredWidth;
				this.UserData = UserData;
			}
			public virtual void Paint(Graphics g, Rectangle Bounds, object Value, Brush ForeBrush, bool AlignToRight)
			{
				if (DPaint != null)
				{
					try
					{
						DPaint(this, g, Bounds, Value, ForeBrush, AlignToRight);
					}
					catch (Exception e)
					{
						DebugMessages.WriteException(e);
					}
				}
			}
		}

		/// <summary>
		/// Text with an optional image in front of it, painted left-aligned and vertically centred
		/// within a cell.
		/// </summary>
		public class ImageString
		{
			public string val;
			public System.Drawing.Image i;

			public static readonly System.Drawing.Image iTransparent1616;
			/// <summary>
			/// Builds a 16x16 bitmap and makes the colour of its top-left pixel transparent, giving
			/// a blank placeholder image.
			/// </summary>
			static ImageString()
			{
				Bitmap b = new Bitmap(16, 16);
				b.MakeTransparent(b.GetPixel(0, 0));
				iTransparent1616 = b;
			}

			public ImageString(System.Drawing.Image i, string val)
			{
				this.val = val;
				this.i = i;
			}

			/// <summary>
			/// Picks the small icon for the file's content type, or falls back to the transparent
			/// placeholder so every cell keeps the same text offset.
			/// </summary>
			public static ImageString CreateMimeImageFilename(string Filename)
			{
				string Mime = ContentTypeStuff.ContentTypeFromFileName(Filename);
				System.Drawing.Image i = GUIStuff.GetMimeImageSmall(Mime);
				if (i == null) //Failed to get image
				{
					i = iTransparent1616;
				}
				ImageString ist = new ImageString(i, Filename);
				return ist;
			}
			/// <summary>
			/// The image sits 4 px in from the left and the text 4 px after it. For a 20 px row and
			/// a 16x16 image, the image goes at y+2 and the text at x+24. Without an image, the
			/// text starts at x+4.
			/// </summary>
			public void Paint(Graphics g, Rectangle Bounds, System.Drawing.Font font, Brush ForeBrush, bool AlignToRight)
			{
				int cur_x = 4;

				if (i != null)
				{
					Point Location = new Point(Bounds.X + cur_x, Bounds.Y + (Bounds.Height - i.Height) / 2);
					Win32.ImageHelper.DrawImage(g, i, Location, false);
					cur_x += i.Width + 4;
				}

				SizeF sf = g.MeasureString(this.val, font);
				PointF pt = new PointF(Bounds.X + cur_x, Bounds.Y + (Bounds.Height - sf.Height) / 2);
				g.DrawString(this.val, font, ForeBrush, pt);
			}
		}

		/// <summary>
		/// Draws Value.ToString(), or NullText for null, in the control's font. One ImageString
		/// with no image is reused for every cell.
		/// </summary>
		public class ColumnStyleString : ColumnStyleOwnerDraw
		{
			private ImageString imgstr = new ImageString(null, null);
			public ColumnStyleString(System.Windows.Forms.Control c, int Width, int Height, object UserData) : base(c, null, Height, Height, Width, UserData) { }

			public override void Paint(Graphics g, Rectangle Bounds, object Value, Brush ForeBrush, bool AlignToRight)
			{
				imgstr.val = Value == null ? NullText : Value.ToString();
				imgstr.Paint(g, Bounds, c.Font, ForeBrush, AlignToRight);
			}
		}
		/// <summary>
		/// Value must be a boxed bool, otherwise the cast throws. OnDrawItem catches that per cell.
		/// The flat checkbox fills the whole cell.
		/// </summary>
		public class ColumnStyleBool : ColumnStyleOwnerDraw
		{
			public ColumnStyleBool(System.Windows.Forms.Control c, int Width, int Height, object UserData) : base(c, null, Height, Height, Width, UserData) { }
			public override void Paint(Graphics g, Rectangle Bounds, object Value, Brush ForeBrush, bool AlignToRight)
			{
				bool b = (bool)Value;
				ControlPaint.DrawCheckBox(g, Bounds, b ? System.Windows.Forms.ButtonState.Flat | System.Windows.Forms.ButtonState.Checked : System.Windows.Forms.ButtonState.Flat);
			}
		}
		/// <summary>
		/// Value must be an ImageString. A null or different value throws inside OnDrawItem's
		/// per-cell catch.
		/// </summary>
		public class ColumnStyleImageString : ColumnStyleOwnerDraw
		{
			public ColumnStyleImageString (System.Windows.Forms.Control c, int Width, int Height, object UserData) : base(c, null, Height, Height, Width, UserData) { }
			public override void Paint(Graphics g, Rectangle Bounds, object Value, Brush ForeBrush, bool AlignToRight)
			{
				ImageString imgstr = (ImageString) Value;
				imgstr.Paint(g, Bounds, c.Font, ForeBrush, AlignToRight);
			}
		}

		/// <summary>
		/// Width sets how many pixels of each row this column takes, in the order columns appear in
		/// Columns.
		/// </summary>
		public class Column
		{
			public string Name;
			public int Width;
			public Type t;
			public IColumnStyle cs;
			public Column()
			{
			}
			public Column(string Name, System.Type t, int Width, IColumnStyle cs)
			{
				this.Name = Name;
				this.Width = Width;
				this.t = t;
				this.cs = cs;
			}
		}
		/// <summary>
		/// Holds Column objects. Their order matches the index into each row's dr list.
		/// </summary>
		public System.Collections.ArrayList Columns = new System.Collections.ArrayList();
		/// <summary>
		/// Sets the horizontal scroll extent to the total column width, for example 100 + 50 gives
		/// 150.
		/// </summary>
		public void AdjustScrollBars()
		{
			int sum = 0;
			foreach (Column c in this.Columns)
			{
				sum += c.Width;
			}
			base.HorizontalExtent = sum;
		}
		/// <summary>
		/// Returns an empty row sized to the current column count, so OnDrawItem can index every
		/// column.
		/// </summary>
		public object[] NewRow()
		{
			return new object[this.Columns.Count];
		}
		/// <summary>
		/// Supplies all row colours. It must be assigned before the first row is drawn.
		/// </summary>
		public DataGridTableStyle style;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		public ListBox2()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// OwnerDrawFixed makes the listbox call OnDrawItem for every visible row.
			// MultiExtended allows Shift/Ctrl range selection.
			this.DrawMode = DrawMode.OwnerDrawFixed;
			this.SelectionMode = SelectionMode.MultiExtended;
			this.MultiColumn = false;
		}

		/// <summary>
		/// Maps each selected index to true, so painting can test selection with a hash lookup.
		/// </summary>
		protected System.Collections.Hashtable htSelectedIndices = new System.Collections.Hashtable();
		protected override void OnSelectedIndexChanged(System.EventArgs e)
		{
			htSelectedIndices.Clear();
			foreach (Int32 i in base.SelectedIndices)
			{
				htSelectedIndices[i] = true;
			}
			base.OnSelectedIndexChanged(e);
			// Mark every row as not drawn in the previous run so the new selection colours are painted.
			foreach (object o in base.Items)
			{
				ListBoxContainer.Item it = o as ListBoxContainer.Item;
				if (it != null)
				{
					it.lastdrawrun = ListBoxContainer.drawrun - 2;
				}
			}
			base.Invalidate();
		}
		protected override void OnMeasureItem(MeasureItemEventArgs e)
		{
			base.OnMeasureItem(e);
		}

		/// <summary>
		/// Rows paint their own backgrounds in OnDrawItem, so the base background erase is not
		/// done.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{			
			//do nothing
		}

		/// <summary>
		/// Receives each window message by ref before the listbox handles it, so it can inspect or
		/// change it.
		/// </summary>
		public delegate void DOutsourcedWndProc(object sender, ref Message m);
		public DOutsourcedWndProc dOutsourcedWndProc;

		protected virtual void PaintRowBackground(ListBoxContainer.Item i, int index, Graphics g, Rectangle r)
		{
			bool Selected = htSelectedIndices.Contains(index);
			// Selected rows use the selection colour. Unselected rows alternate by index: even
			// rows get BackColor and odd rows get AlternatingBackColor.
			Color Backcolor = Selected ? style.SelectionBackColor : (index % 2 == 0) ? style.BackColor : style.AlternatingBackColor;
			Brush b = new SolidBrush(Backcolor);
			g.FillRectangle(b, r);
		}
		public int itemdraws = 0, notdraws = 0;
		/// <summary>
		/// The Items.Count check keeps an empty list from indexing Items. Every item must be a
		/// ListBoxContainer.Item, because the cast below is not guarded.
		/// </summary>
		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			if (Items.Count > 0)
			{
				Graphics g = e.Graphics;
				Rectangle r = e.Bounds;
				int index = e.Index;
				ListBoxContainer.Item i = (ListBoxContainer.Item)Items[e.Index];
				// The draw is skipped only when the item was drawn in the run just before the
				// current drawrun at the same bounds; ChangeCell resets lastdrawrun to 0 so that
				// a changed row is always drawn.
				if (i.lastdrawrun != ListBoxContainer.drawrun - 1 || i.lastdrawrect != e.Bounds)
				{
					bool Selected = htSelectedIndices.Contains(index);

					this.PaintRowBackground(i, index, g, r);

					Color Foreground = Selected ? style.SelectionForeColor : style.ForeColor;
					Brush txt = new SolidBrush(Foreground);

					int len = this.Columns.Count;
					for (int j = 0; j < len; ++j)
					{
						try
						{
							ListBox2.Column lbc = (ListBox2.Column)Columns[j];
							// Each column gets a rectangle of its own width starting where the
							// previous one ended. r is advanced before the style paints, so a
							// failing cell does not shift the columns after it.
							Rectangle IndividualBounds = new Rectangle(r.X, r.Y, lbc.Width, r.Height);
							r.X += lbc.Width;
							r.Width -= lbc.Width;

							Region reg = new Region(IndividualBounds);
							g.Clip = reg;

							// Column j draws element j of the row's dr list.
							lbc.cs.Paint(g, IndividualBounds, i.dr[j], txt, (RightToLeft.Yes == this.RightToLeft));
						}
						catch (Exception ex)
						{
							DebugMessages.WriteException(ex, string.Format("Problem painting ({0},{1})", j, index));
						}
					}
					itemdraws++;
				}
				else
				{
					notdraws++;
				}
				// Recording the run and bounds lets the check above skip this row on the paint
				// right after the next AddRemove2. Example: the row is drawn at run 11, AddRemove2
				// raises drawrun to 12, and the next paint at the same bounds is skipped. A second
				// paint within run 12 draws it again.
				i.lastdrawrun = ListBoxContainer.drawrun;
				i.lastdrawrect = e.Bounds;
			}
			base.OnDrawItem(e);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		/// <summary>
		/// The optional delegate runs first, and the base handler always runs afterwards.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			if (this.dOutsourcedWndProc != null)
			{
				this.dOutsourcedWndProc(this, ref m);
			}

			base.WndProc(ref m);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
