/*
 * Provides an owner-drawn button control. Mouse and keyboard handlers update Hovering, Pressing
 * and Pressed, then invalidate. CustomPaint uses those flags to choose the background brush, the
 * 3D border and an image variant: ImageM for hover, ImageP for pressed, ImagePM for pressing. It
 * then draws the image and text left to right, centred vertically. When AutoSize is on, AutoResize
 * computes the size from the spacing fields, the image and the text, but only after ReCalc has
 * been set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.ZALDETOR.Forms {
	/// <summary>
	/// Summary description for XButton.
	/// </summary>
	public partial class XButton : System.Windows.Forms.UserControl
	{
		// visually we always assume that we're not Hovering/mouseenter
		public bool Hovering;
		// visually we always assume that we're not Pressing/mousedown
		public bool Pressing;

		/// <summary>
		/// This shared measuring Graphics is used by AutoResize, which runs outside painting.
		/// </summary>
		static readonly System.Drawing.Graphics g = GUIStuff.g;

		public void MakeTransparent() {
			SetStyle(System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
			BackColor = System.Drawing.Color.Transparent;
		}

		/// <summary>
		/// In this code only Separator and StickyButton change behaviour; the other values paint
		/// like Normal.
		/// </summary>
		public enum ButtonStyle {
			Normal,
			StickyButton,
			Separator,
			Colors,
			Shiny,
			Simple,
			Windows,
		}
		ButtonStyle Style_p;
		[Category("Appearance")]
		[Browsable(true)]
		[DefaultValue(ButtonStyle.Normal)]
		public ButtonStyle Style 
		{
			get { return Style_p; }
			set { 
				Style_p = value;
				// Separators do not take keyboard focus.
				if(value==ButtonStyle.Separator) this.TabStop = false;
				this.Invalidate();
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			Keys key = e.KeyCode;
			// Enter or Space raises a click, as a standard button does, and the key is marked
			// handled.
			if(key == Keys.Enter || key == Keys.Space) {
				InvokeOnClick(this, e);
				e.Handled = true;
			}
			base.OnKeyDown(e);
		}

		private Size TextSize_p;
		public void PerformClick() {
			// This passes null event args, so Click handlers must accept a null e.
			InvokeOnClick(this, null);
		}

		// for internal use only
		internal void OnClickInternal(EventArgs e)
		{
			OnClick(e);
		}
		protected override void OnClick(System.EventArgs e)
		{
			// A sticky button toggles Pressed on each click; any other style clears all three
			// state flags.
			if(Style==ButtonStyle.StickyButton) {
				Pressed = !Pressed;
			} else {
				Pressing = Hovering = Pressed = false;
			}
			this.Invalidate();
			base.OnClick(e); 
		}
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			Pressing = true;
			this.Invalidate();
			base.OnMouseDown(e);
		}
		protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			Pressing = false;
			this.Invalidate();
			base.OnMouseUp(e);
		}
		protected override void OnMouseEnter(EventArgs e)
		{
			Hovering = true;
			this.Invalidate();
			// MouseOverSound must not be null here, because its Length is read. Any sound already
			// playing is cancelled before the new one starts asynchronously.
			if(MouseOverSound.Length > 0) {
				Feedback.PlaySoundCancel();
				Feedback.PlaySound(MouseOverSound, Feedback.PlaySoundOptions.SND_ASYNC | Feedback.PlaySoundOptions.SND_FILENAME);
			}
			base.OnMouseEnter(e);
		}
		protected override void OnMouseLeave(EventArgs e)
		{
			Pressing = Hovering = false;
			this.Invalidate();
			base.OnMouseLeave(e);
		}
		public System.Drawing.Image Image
		{
			get { return Image_p; }
			set {
				Image_p = value;
				// A new image marks the size as stale and resizes at once, if AutoSize is on.
				ReCalc = true;
				AutoResize();
			}
		}
		public System.Drawing.Image ImageM
		{
			get { return Image_pm; }
			set {
                bool _ = this.DesignMode;
				Image_pm = value;
			}
		}
		public System.Drawing.Image ImageP
		{
			get { return Image_pp; }
			set {
                bool _ = this.DesignMode;
				Image_pp = value;
			}
		}
		public System.Drawing.Image ImagePM
		{
			get { return Image_ppm; }
			set {
                bool _ = this.DesignMode;
				Image_ppm = value;
			}
		}
		public bool PerformMaxVisiblePressingEffects;
		private System.Drawing.Image Image_p, Image_pm, Image_pp, Image_ppm;
		System.Windows.Forms.ToolTip toolTip;
		private string ToolTipText_p;
		private bool Pressed_p, AutoSize_p;
		bool ReCalc;
		public int BSpace, HSpace, VSpace;
		public System.Drawing.Color BackColorPressing, BackColorHovering, BackColorPressed;
		public bool MouseEffects;
		public string MouseOverSound;
		public string ToolTipText {
				get { return ToolTipText_p; }
				set {
					ToolTipText_p = value;
					toolTip.RemoveAll();
					if(value!=null && value.Length>0) {
						toolTip.SetToolTip(this, value);
					}
				}
			}
		/// <summary>
		/// Repaints only when the value actually changes.
		/// </summary>
		public bool Pressed {
			get { return Pressed_p; }
			set {
				if(value == Pressed_p) return;
				Pressed_p = value;
				Invalidate();
			}
		}
		protected override void OnTextChanged(EventArgs e)
		{
			// The size is marked stale and the cached text measurement dropped, but no resize
			// happens here.
			ReCalc = true;
			ResetCachedTextSize();
			base.OnTextChanged(e);
		}

		[Browsable(true)]
		[DefaultValue(true)]
		[Category("Layout")]
		public bool AutoSize {
			get { return AutoSize_p; }
			set {
				AutoSize_p = value;
				if(value) {
					ReCalc = true;
					AutoResize();
				}
			}
		}
		/// <summary>
		/// Worked example: with HSpace 4, VSpace 2 and BSpace 1, a 16x16 image and 40x13 text,
		/// width = 4+16+4+40+4+2 = 70 and height = max(16,13)+4+2 = 22. A separator gets only
		/// 2*BSpace in each direction.
		/// </summary>
		protected void AutoResize()
		{
			if(AutoSize == false || ReCalc == false) return;
			ReCalc = false;
			Size s = new System.Drawing.Size(0,0);
			if(Style != ButtonStyle.Separator) {
				s.Width += HSpace;
				if(Image!=null) {
					s.Height = Math.Max(s.Height, Image.Height);
					s.Width += Image.Width;
					s.Width += HSpace;
				}
				Size sText = GetTextSize(g);
				s.Height = Math.Max(s.Height, sText.Height);
				s.Width += sText.Width;
				s.Width += HSpace;
				s.Height += 2*VSpace;
			}
			s.Width += BSpace*2;
			s.Height += BSpace*2;
			this.Size = s;
		}
		public void NoSpacing()
		{
			BSpace = HSpace = VSpace = 0;
			ReCalc = true;
			AutoResize();
		}
		internal void OnPaintInternal(PaintEventArgs pe)
		{
			// because OnPaint is protected, it can only be called from inside the class
			OnPaint(pe);
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
		{
			try {
				CustomPaint(pe);
			} catch(Exception e) {
				DebugMessages.WriteException(e);
			}
			base.OnPaint (pe);
		}
		protected override void OnBackColorChanged(EventArgs e)
		{
			base.OnBackColorChanged (e);
			// Changing BackColor overwrites the three state colours, so custom state colours must
			// be set after BackColor.
			BackColorHovering = BackColorPressed = BackColorPressing = this.BackColor;
		}
		protected void CustomPaint(System.Windows.Forms.PaintEventArgs pe)
		{
			Graphics g = pe.Graphics;
			Rectangle r = new Rectangle(0,0,Width,Height);
			if(Style == ButtonStyle.Separator) {
				// A separator is an etched line on the right edge, inset top and bottom by BSpace.
				r = new Rectangle(r.X, r.Y+BSpace, r.Width, r.Height-2*BSpace);
				ControlPaint.DrawBorder3D(g, r, Border3DStyle.Etched, Border3DSide.Right);
			} else {
				Image u = Image;
				Border3DStyle border = Border3DStyle.Flat;
				Brush brush = GUIStuff.Brushes.SolidFromColor(BackColor);
				
				// Pressing takes precedence over Hovering, which takes precedence over Pressed.
				// Without MouseEffects, the button paints flat with BackColor and the base image.
				if(MouseEffects) {
					if(Pressing) {
						if(ImagePM!=null) u = ImagePM;
						border = Border3DStyle.SunkenInner;
						brush = GUIStuff.Brushes.SolidFromColor(BackColorPressing);
					} else if(Hovering) {
						if(ImageM!=null) {
							// Pressing is always false in this branch, so only Pressed decides. A
							// hovered, pressed button shows ImagePM if it is set and keeps the
							// base image otherwise.
							if(Pressed || Pressing) {
								if(ImagePM!=null) u = ImagePM;
							} else {
								u = ImageM;
							}
						}
						border = Border3DStyle.RaisedInner;
						brush = GUIStuff.Brushes.SolidFromColor(BackColorHovering);
					} else if(Pressed) {
						if(ImageP!=null) u = ImageP;
						border = Border3DStyle.SunkenOuter;
						brush = GUIStuff.Brushes.SolidFromColor(BackColorPressed);
					}
				}

				g.FillRectangle(brush, r);
				// A border is drawn only when there is an image or
				// PerformMaxVisiblePressingEffects is set, and only when the state is not flat.
				if(PerformMaxVisiblePressingEffects || u!=null)
					if(border != Border3DStyle.Flat) {
						g.FillRectangle(brush, r);
						ControlPaint.DrawBorder3D(g, r, border);
					}
			
				// h is the content height inside both spacings; the image and the text are each
				// centred vertically within it.
				int h = r.Height - 2*BSpace - 2*VSpace;
				int x = r.X + BSpace + HSpace;
				int y = r.Y + BSpace + VSpace;
				Point pt;
				if(u!=null) {
					// Y centered
					pt = new System.Drawing.Point(x, y+ (h - u.Height)/2);
					// Passes true for a disabled button, so the image is drawn in its disabled
					// form.
					System.Windows.Forms.Win32.ImageHelper.DrawImage(g, u, pt, base.Enabled == false);
					x += u.Width;
					x += HSpace;
				}
				Size szText = GetTextSize(g);
				System.Drawing.Color newColor;
				// Either drawing path uses ForeColor when enabled and the system GrayText colour
				// when disabled.
				if(UseTextHelper) {
					if(base.Enabled) {
						newColor = this.ForeColor;
					} else {
						newColor = System.Drawing.SystemColors.GrayText;
					}
					System.Windows.Forms.Win32.TextHelper.DrawText(g, Text, new Point(x, y + (h - szText.Height)/2), Font, newColor);
				} else {
					Brush b = (base.Enabled == true) ? GUIStuff.Brushes.SolidFromColor(ForeColor) : GUIStuff.Brushes.GrayText;
					g.DrawString(Text, Font, b, x, y + (h - szText.Height)/2);
				}
			}
		}
		protected bool UseTextHelper;
		
		protected override void OnFontChanged (EventArgs e)
		{
			// Only the cached text size is dropped; ReCalc is not set, so AutoResize does not pick
			// up the new font.
			ResetCachedTextSize();
			base.OnFontChanged (e);
		}
	}
}
