using System;
using System.Drawing; // for Rectangle
using System.Windows.Forms;
using System.Runtime.InteropServices; // StructLayout

using System.Collections;

namespace  QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Based on example in .NET.EssentialWindowsForms.
	/// </summary>
	/// 
	/// <code>
	/**
		For this to work, window m:IWin32Interface must receive WM_NCPAINT messages. 
		Perform this to associate a window with this object:
			VCaption = new WindowsCaption(this, logo);
	*/
	public partial class WindowsCaption : NativeWindow
	{
		#region Static Variables
		// constants (typedef)

		const int HTCAPTION	= 2; // hittest position returned by WM_NCHITTEST from the caption area.
		const int WS_VISIBLE	= 0x10000000; // a window's style must contain this value for the window to be visible
		const int GWL_STYLE	= -16; // offset for style information returned by GetWindowLong

		// Caption bar specific
		const int capwidth		= 2; // width of caption thingy

		#endregion
		#region Private Member Variables and Accessors

		// Member variables
		readonly IntPtr hwnd; // handle to the enclosing window

		// Graphics system utilities
		protected Ternary Active { get { return Active_p; } set {
			
				// Repeated activation messages with the same state do nothing; with no XButtons
				// the state is stored but no button colours are set.
				if (value == Active) return;
				Active_p = value;
				if (XButtons == null) return;
				Color cActive=(Active == Ternary.True) ? SystemColors.ActiveCaptionText : SystemColors.InactiveCaptionText;
				foreach (XButton b in XButtons) b.ForeColor = cActive;
			}
		}
		/// <summary>
		/// Starts as Invalid so the first activation message always differs and sets the button
		/// colours.
		/// </summary>
		private	Ternary			Active_p = Ternary.Invalid; // status of the active window

		protected Hashtable		htBlank = new Hashtable(); // background graphics

		public Image iLogo = null; // an image of a logo

		public	IList		XButtons; // rendered in the caption bar
		public		      int		XButtonHSpace = 2; // gap between x buttons
		    protected Rectangle[]	XButtonLocations = new Rectangle[0]; // last location where the x buttons were
		#endregion

		#region public Constructors
	
		/// <summary>
		/// assigns this object to a windows object; 
		/// </summary>
		/// <param name="w"></param>
		public WindowsCaption(IWin32Window w, Image iLogo)
		{
			this.iLogo = iLogo;

			// Store the window handle
			hwnd = w.Handle;

			// Route window message to this class instance
			AssignHandle(hwnd);
		}
		#endregion
		#region Private Methods
		/// <summary>
		/// captures window messages and processes on custom basis; else call base.WndProc
		/// </summary>
		/// <param name="m">the message</param>
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			try
			{	
				WindowsMessages.WM wm = (WindowsMessages.WM) m.Msg;
				switch (wm)
				{
					// Check for window being activated/deactivated
					case WindowsMessages.WM.NCACTIVATE:
					{	Active = (m.WParam.ToInt32() == 0) ? Ternary.False : Ternary.True;
		
						// Let the base class know, letting windows do the drawing
						base.WndProc (ref m);

						// Repaint the window
						Win32.SendMessage(hwnd, (int)WindowsMessages.WM.NCPAINT, 0, 0);
						return;
					}

					// Let default window function paint first, then repaint buttons, if necessary.
					// Also paint our background in the title bar area.
					case WindowsMessages.WM.NCPAINT:
					{	IntPtr hDC = IntPtr.Zero;
						Graphics gq = null;
						Region rgClip = null;
						try
						{	// Get the window and caption areas in screen coordinates
							Rectangle	rWindow			= GetWindowRect(false);
							rgClip			= new Region(rWindow);
							Rectangle	rCaptionMiddle	= GetCaptionMiddleRect(false);

							// Get a window DC.
							gq = Graphics.FromHdc(hDC = Win32.GetWindowDC(hwnd));

							// Let windows paint alone when the caption lies outside the window
							if (m.WParam.ToInt32() > 1)
							{	if (!rgClip.GetBounds(gq).IntersectsWith(rCaptionMiddle))
								{	base.WndProc(ref m);
									return;
								}
							}

							// Obtain blank painted caption image
							Image iBkgrnd = (Image)Stuff.HashTableFind(htBlank,Active,null);
							// Backgrounds are cached per activation state, so an active and an
							// inactive bar each get captured once and reused until system settings
							// change.
							if (iBkgrnd == null)
							{
								iBkgrnd = CaptureBlank(gq);
								Stuff.HashTableAdd(htBlank,Active,iBkgrnd);
							}
						
							// Use the update region, if one was given
							if (m.WParam.ToInt32() > 1) { rgClip.Dispose(); rgClip = Region.FromHrgn(m.WParam); }

							// Keep windows from painting over the logo area
							if (CanShowLogo) rgClip.Exclude(rCaptionMiddle);

							// Allow default window function to paint first
							IntPtr wParam = m.WParam;
							// The base painter gets the shrunk region so it leaves the logo area
							// alone; the original WParam is restored afterwards so the message
							// reaches its caller unchanged.
							m.WParam = rgClip.GetHrgn(gq);
							base.WndProc(ref m);
							rgClip.ReleaseHrgn(m.WParam);
							m.WParam = wParam;
							
							// perform painting of the caption
							Paint(gq,iBkgrnd);
						}
						finally
						{	// Release the window's DC.
							// The window DC must be released on every path, including the early
							// return, or the system's DC pool leaks.
							if (rgClip != null) rgClip.Dispose();
							if (gq != null) gq.Dispose();
							if (hDC != IntPtr.Zero) Win32.ReleaseDC(hwnd, hDC);
						}
						return;
					}
					case WindowsMessages.WM.SYSCOLORCHANGE:
					case WindowsMessages.WM.WININICHANGE:
					{	
						// Let windows handle the message first
						base.WndProc (ref m);

						// Drop the cached backgrounds and repaint the caption
						htBlank.Clear();
						Win32.SendMessage(hwnd, (int)WindowsMessages.WM.NCPAINT, 0, 0);
						return;
					}
					case WindowsMessages.WM.SETTEXT:
					case WindowsMessages.WM.SHOWWINDOW:
					case WindowsMessages.WM.SYSCOMMAND:
					{						
						// Let windows handle the message first
						base.WndProc (ref m);

						// Repaint the caption
						Win32.SendMessage(hwnd, (int)WindowsMessages.WM.NCPAINT, 0, 0);
						return;
					}
					case WindowsMessages.WM.NCLBUTTONDOWN:
					{	if (m.WParam != (IntPtr)HTCAPTION) break;
						
						Rectangle	rWindow	= GetWindowRect(false);
						// LParam holds screen coordinates, x in the low word and y in the high
						// word; they are made window-relative to match XButtonLocations.
						Point		p		= new Point((short)(m.LParam.ToInt32() & 0xFFFF), m.LParam.ToInt32() >> 16);
						p.Offset(-rWindow.X,-rWindow.Y);

						if (Click(p)) return;
						break;
					}
				}
				
				// Messages not fully handled above, including caption clicks that hit no button,
				// fall through to the default handling.
				base.WndProc (ref m);
			}
			catch (Exception ex)
			{	DebugMessages.WriteException(ex);
			}
		}


		/// <summary>
		/// Capture caption bar in its current state, but not using any XButtons
		/// </summary>
		/// <returns></returns>
		protected Image CaptureBlank(Graphics gq)
		{	DebugMessages.WriteLine(string.Format("CaptureBlank {0}",Active));
		
			// Create an object of a graphics device for the entire window
			Rectangle	rWindow = GetWindowRect(true);
			Bitmap		bmpWindow	= new Bitmap(rWindow.Width,rWindow.Height,System.Drawing.Imaging.PixelFormat.Format24bppRgb);		
			Graphics	g			= Graphics.FromImage(bmpWindow);
			IntPtr hdc = g.GetHdc();
			// WM_PRINT with the non-client flag renders the frame into the bitmap, so the blank
			// bar can be sampled without reading from the screen.
			Win32.SendMessage(hwnd, (int)WindowsMessages.WM.PRINT, hdc.ToInt32(), (int)WindowsMessages.PRF.NONCLIENT);
			g.ReleaseHdc(hdc);

			// Create an object of a graphics device for the caption area
			Rectangle	rCaptionMiddle	= GetCaptionMiddleRect(true);
			// Only a strip capwidth pixels wide is kept; Paint stretches one column of it across
			// the whole middle area.
			Bitmap		bmpMiddle		= new Bitmap(capwidth,rCaptionMiddle.Height,g);
			// Each pixel is copied from the window bitmap offset by the middle rectangle's origin,
			// which is zero-based here because GetCaptionMiddleRect was called with true.
			for (int ix = bmpMiddle.Width-1; ix >= 0; ix--)
			{	for (int iY = bmpMiddle.Height-1; iY >= 0 ; iY--)
				{	bmpMiddle.SetPixel(ix,iY,bmpWindow.GetPixel(ix + rCaptionMiddle.X,iY + rCaptionMiddle.Y));
				}
			}

			return bmpMiddle;
		}
		/// <summary>
		/// returns window rect in absolute coordinates
		/// </summary>
		/// <returns></returns>
		protected Rectangle GetWindowRect(bool ZeroOrigin)
		{	Win32.RECT r;			
			r.bottom = r.left = r.right = r.top = 0;
			Win32.GetWindowRect(this.hwnd,ref r);
			Rectangle rWindow = new Rectangle(r.left,r.top,r.right-r.left,r.bottom-r.top);
			if (ZeroOrigin) rWindow.Location = new Point(0,0);
			return rWindow;
		}
		/// <summary>
		/// </summary>
		/// <returns></returns>
		protected Rectangle GetCaptionRect(bool ZeroOrigin)
		{	// Get the caption bar rectangle
			Rectangle rWindow	= GetWindowRect(ZeroOrigin);			
			Point p				= new Point(Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXFRAME),Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYFRAME));
			int	cSizeButton		= Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSIZE);
			rWindow.X			+= p.X;
			rWindow.Width	-= p.X * 2;
			rWindow.Y			+= p.Y;
			// The caption height excludes one border line, so the rectangle covers only the title
			// strip under the frame.
			rWindow.Height	= Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYCAPTION) - Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYBORDER);
			return rWindow;
		}
		/// <summary>
		/// retrieves windows rectangle for the area where the icon can be drawn
		/// </summary>
		/// <returns>a rectangle whose left is the width of the caption bar and whose width is the width available to the area</returns>
		protected Rectangle GetCaptionMiddleRect(bool ZeroOrigin)
		{	Rectangle rCaptionMiddle		= GetCaptionRect(ZeroOrigin);										
        
			// the portion to parse into starts after the small icon
			int cMiniIcon = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSMICON) + capwidth;
			int cBigIcon = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSIZE);
			rCaptionMiddle.Offset(cMiniIcon,0);
			// Three caption-button widths are removed at the right for the system buttons, plus
			// the icon width already skipped at the left.
			rCaptionMiddle.Width -= (3 * cBigIcon) + cMiniIcon;
			return rCaptionMiddle;
		}


		/// <summary>
		/// Paints the caption bar using knowledge of where the XButtons would fit if they were present
		/// </summary>
		/// <param name="g">a graphics object</param>
		/// <param name="iBackground">an image we already have</param>
		protected virtual void					Paint(Graphics g,Image iBackground)
		{
			try
			{
				// Obtain the portion of the caption bar area to which you can paint
				Region rgReset = g.Clip;
				Rectangle rCaptionMiddle		= GetCaptionMiddleRect(true);													
				g.SetClip(rCaptionMiddle);

				// Paint background, if possible
				if ((iBackground != null) && (CanShowLogo == true))
				{	// Set-up program's picture attributes
					System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
					imageAttributes.ClearOutputChannel();
					// Only the first column of the background is used, stretched across the full
					// middle width to blank the area before the logo goes on.
					g.DrawImage(     iBackground,     rCaptionMiddle,     0,       0,     1,     rCaptionMiddle.Height,     GraphicsUnit.Pixel,     imageAttributes);
				}

				// paint the main area where non XButton stuff goes
				int iWidthPanel = PaintOpenArea(g,rCaptionMiddle);
				// The buttons are laid out in whatever width the logo leaves, starting just right
				// of it.
				rCaptionMiddle.Offset(iWidthPanel,0);
				rCaptionMiddle.Width -= iWidthPanel;
				PaintButtons(g,rCaptionMiddle);
            
				// clean up
				g.Clip=rgReset;
				rgReset.Dispose();
			}
			catch (Exception ex)
			{	DebugMessages.WriteException(ex);
			}
		}

		/// <summary>
		/// indicates whether we can show the specified logo
		/// </summary>
		public virtual bool				CanShowLogo	
		{	get
			{	Rectangle rCaptionMiddle		= GetCaptionMiddleRect(true);										
				// The logo is shown only when it fits the bar's height; a taller logo is skipped
				// rather than clipped.
				return (iLogo != null) && (iLogo.Height <= rCaptionMiddle.Height);
			}
		}
		/// <summary>
		/// performs painting on the open area of the caption bar at center
		/// </summary>
		/// <param name="g">graphics</param>
		/// <param name="r">location</param>
		protected virtual int			PaintOpenArea(Graphics g,Rectangle r)
		{	// draw the logo, centered vertically:
			if (CanShowLogo)
			{	g.DrawImageUnscaled(iLogo,r.X,r.Y + (r.Height - iLogo.Height) / 2);
				return iLogo.Width;
			}
			return 0;
		}

		protected bool					Click(Point p)
		{	if (XButtons == null || XButtons.Count == 0 || XButtons.Count != XButtonLocations.Length) return false; 

			// find an XButton under this point...
			// we take the first one that works, so we can still grab the buttons at the far right
			// perhaps they will be offset over the others
			for (int i = XButtonLocations.Length-1; i >= 0; i--)
			{	Rectangle	r = XButtonLocations[i];
				if (r.Contains(p))
				{	XButton b = (XButton)XButtons[i];
					b.OnClickInternal(new EventArgs());
					return true;
				}
			}
			return false;
		}
		#endregion
	}
}
