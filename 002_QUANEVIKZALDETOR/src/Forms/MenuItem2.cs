/*
 * Owner-drawn menu item that reserves a left column for a check box or picture, followed by the
 * caption. Measure and Draw share the layout constants in Vs, so the size reported for an item
 * matches what is painted. An item whose text is "-" is handled as a separator by both. The Image
 * default, ImageString.iTransparent1616, is treated by both as having no picture.
 */
#region Usings
using System;
using System.Drawing;
using System.Windows.Forms;
using static System.Windows.Forms.Win32;

using static QUANEVIK.ZALDETOR.Forms.DataGridOwnerDrawColumn;
#endregion

namespace QUANEVIK.ZALDETOR.Forms
{
	public class MenuItem2 : MenuItem
	{
		public Object Tag;

		#region Ctor

		public MenuItem2() : this( "", (EventHandler) null ) {}

		public MenuItem2( string Text ) : this( Text, (EventHandler) null ) {}

		public MenuItem2( string Text, EventHandler ehClick )
		{
			this.Text = Text;
			if( null != ehClick )
			{
				Click += ehClick;
			}

			OwnerDraw = true;

			MeasureItem += new MeasureItemEventHandler(Measure);
			DrawItem += new DrawItemEventHandler(Draw);
		}

		public Image Image = ImageString.iTransparent1616;
		
		/// <summary>
		/// Read only by Measure; Draw paints the caption with e.Font instead.
		/// </summary>
		public Font	font = new Font( "Tahoma", 11.0f, FontStyle.Regular, GraphicsUnit.Point, 0 );

		public MenuItem2( string Text, EventHandler ehClick, Image Image, bool Enabled ) : this( Text, ehClick )
		{
			this.Image = Image;
			this.Enabled = Enabled;
		}
		#endregion

		#region Drawing

		public class Vs
		{
			public static readonly Size GlyphCheckSize	= new Size( 9, 9 );
			/// <summary>
			/// Works out to 18 by 18 for the picture column; BoxSize works out to 15 by 15 for the
			/// check box at the item's left edge.
			/// </summary>
			public static readonly Size PictureSize	= new Size( 16-7+9, 16-7+9 );
			public static readonly Size BoxSize		= new Size( 16-1, 16-1 );
			public static readonly Size BorderSize	= new Size(2, 2);
			public static readonly int HSpace	= 4;
			public static Brush BackBrush = SystemBrushes.Menu;
		}

		protected void Measure( object sender, MeasureItemEventArgs e )
		{
			if( "-" == Text )
			{
				e.ItemHeight = 3;
				e.ItemWidth	= 0;
				return;
			}

			// Width adds border 2, gap 4, picture 18, two gaps of 4, the text width and border 2,
			// so a caption 60 wide gives 94. Height is the larger of 18 and the text height, plus
			// 4.
			Size sz = new Size( 0, 0 );

			sz.Width+= Vs.BorderSize.Width;
			sz.Width+= Vs.HSpace;
			sz.Height= Math.Max( sz.Height, Vs.PictureSize.Height );
			sz.Width+= Vs.PictureSize.Width;
			sz.Width+= Vs.HSpace;
			sz.Width+= Vs.HSpace;

			Size sz2 = TextHelper.GetTextSize(e.Graphics, this.Text, font );
			sz.Height = Math.Max( sz.Height, sz2.Height );
			sz.Width += sz2.Width;

			sz.Width += Vs.BorderSize.Width;

			sz.Height+=2*Vs.BorderSize.Height;

			e.ItemHeight = sz.Height;
			e.ItemWidth	= sz.Width;
		}
		
		protected void Draw( object sender, DrawItemEventArgs e)
		{
			Graphics g = e.Graphics;

			int cx = e.Bounds.X;
			int cy = e.Bounds.Y;
			int nWidth = e.Bounds.Width;
			int nHeight = e.Bounds.Height;

			if( "-" == this.Text )
			{
				g.FillRectangle( Vs.BackBrush, cx, cy, nWidth, nHeight );
				// For a separator, a control-colored strip as wide as the check box is drawn, then
				// a one-pixel line starting one gap past it.
				g.FillRectangle( SystemBrushes.Control, cx, cy, Vs.BoxSize.Width, nHeight );
				int nDist = Vs.BoxSize.Width + Vs.HSpace;
				g.DrawLine( SystemPens.Control, cx+nDist, cy+1, cx+nWidth, cy+1 );
				return;
			}

			Color ColorFore;

			if( (DrawItemState.Selected & e.State) == DrawItemState.Selected )
			{
				ColorFore = SystemColors.HighlightText;
				g.FillRectangle( SystemBrushes.InactiveCaption, cx, cy, nWidth, nHeight );
				g.DrawRectangle( SystemPens.Highlight, cx, cy, nWidth-1, nHeight-1 );
			}
			else
			{
				ColorFore = this.Enabled ? SystemColors.MenuText : SystemColors.GrayText;
				g.FillRectangle( Vs.BackBrush, cx, cy, nWidth, nHeight );
				g.FillRectangle( SystemBrushes.Control, cx, cy, Vs.BoxSize.Width, nHeight );
			}

			if( Checked )
			{
				// The check mark goes in the left box only when there is no real picture, but the
				// highlight frame around the box is drawn whenever the item is checked.
				if( (null == Image) || (ImageString.iTransparent1616 == Image) )
				{
					ControlPaint.DrawMenuGlyph(g, cx+2, cy+2, Vs.BoxSize.Width-4, Vs.BoxSize.Height-4, MenuGlyph.Checkmark);
				}
				g.DrawRectangle( SystemPens.Highlight, cx+1, cy+1, Vs.BoxSize.Width-2-1, Vs.BoxSize.Height-2-1 );
			}
			// Steps past the border and gap (6 pixels) and removes the top and bottom border from
			// the height, so the picture and text are centered inside the border.
			cx += Vs.BorderSize.Width + Vs.HSpace;
			cy += Vs.BorderSize.Height;

			nHeight -= 2 * Vs.BorderSize.Height;

			Image image = this.Image;
			if( (null!=image) && (ImageString.iTransparent1616 != image) )
			{
				// A picture larger than 18 pixels on either axis is scaled against the picture
				// height. A smaller one is drawn at its own size through ImageHelper, with
				// !Enabled passed in.
				if( (image.Width > Vs.PictureSize.Width) ||
					(image.Height > Vs.PictureSize.Height) )
				{
					Size sScaled = GUIStuff.ScaleProportionally( image.Width, image.Height, Vs.PictureSize.Height, true );
					Point pt = new Point( cx, cy + (nHeight-sScaled.Height)/2 );
					g.DrawImage( image, pt.X, pt.Y, sScaled.Width, sScaled.Height );
				}
				else
				{
					Point pt = new Point( cx, cy + (nHeight - image.Height)/2 );
					ImageHelper.DrawImage( g, image, pt, ! this.Enabled );
				}
			}

			if( Checked && (null==image) )
			{
				// Centers the 9 by 9 glyph in the 18 by 18 picture area, an offset of (18-9)/2 = 4
				// on each axis.
				ControlPaint.DrawMenuGlyph(
					g,
					cx + (Vs.PictureSize.Width-Vs.GlyphCheckSize.Width)/2,
					cy + (Vs.PictureSize.Height-Vs.GlyphCheckSize.Height)/2,
					Vs.GlyphCheckSize.Width,
					Vs.GlyphCheckSize.Height,
					MenuGlyph.Checkmark);
			}

			cx += Vs.PictureSize.Width;
			cx += Vs.HSpace + Vs.HSpace;

			if( (String.Empty!=this.Text) )
			{
				// When the menu is drawn without accelerator cues, every & is stripped so no
				// mnemonic marker appears in the caption.
				string TextItem = ( (e.State & DrawItemState.NoAccelerator) == DrawItemState.NoAccelerator ) ? Text.Replace( "&", "" ) : Text;
				Size textSize = TextHelper.GetTextSize(g, TextItem, e.Font );
				TextHelper.DrawText(g, TextItem, new Point( cx, cy + (nHeight - textSize.Height)/2), e.Font, ColorFore );
			}
		}
		#endregion
	}
}
