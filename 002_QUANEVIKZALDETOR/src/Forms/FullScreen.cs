/*
 * Switches a form between its normal layout and a borderless window the size of the primary
 * screen. Entering full screen saves the form's location, size, border, grip, topmost flag and
 * menu, and leaving restores them. While in full screen, the Activated and Deactivate handlers
 * keep the form topmost only while it is active.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Summary description for FullScreen.
	/// </summary>
	public class FullScreen
	{
		private readonly System.Windows.Forms.Form f;
		private Point LocationOrig;
		private Size SizeOrig;
		private SizeGripStyle SizeGripStyleOrig;
		private FormBorderStyle FormBorderStyleOrig;
		private MainMenu MainMenuOrig;
		private bool TopMostOrig;
		private bool FullScreenMode_p = false;

		public FullScreen(System.Windows.Forms.Form f)
		{
			this.f = f;
			f.Activated += new System.EventHandler(this.Activated);
			f.Deactivate += new System.EventHandler(this.Deactivate);
		}

		private void Activated(object sender, System.EventArgs e)
		{
			if(FullScreenMode == false) return;
			f.TopMost = true;
		}

		private void Deactivate(object sender, System.EventArgs e)
		{
			if(FullScreenMode == false) return;
			f.TopMost = false;
		}

		public bool FullScreenMode
		{
			set {
				// Setting the current value again returns early, so the saved originals are not
				// overwritten by full-screen values.
				if(value == FullScreenMode) return;
				FullScreenMode_p = value;
				// Redrawing of the form is locked during the changes and unlocked in finally, even
				// if a step throws.
				Win32.LockWindowUpdate(f.Handle);
				try {
					if(value) {
						LocationOrig = f.Location;
						SizeOrig = f.Size;
						SizeGripStyleOrig = f.SizeGripStyle;
						FormBorderStyleOrig = f.FormBorderStyle;
						TopMostOrig = f.TopMost;
						MainMenuOrig = f.Menu;
						f.Menu = null;
						f.FormBorderStyle = FormBorderStyle.None;
						f.SizeGripStyle = SizeGripStyle.Hide;
						f.TopMost = true;
						// CXSCREEN and CYSCREEN give the primary display's size in pixels.
						f.Size = new Size(Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSCREEN), Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYSCREEN));
						f.Location = new Point(0,0);
					} else {
						f.FormBorderStyle = FormBorderStyleOrig;
						f.SizeGripStyle = SizeGripStyleOrig;
						f.TopMost = TopMostOrig;
						f.Location = LocationOrig;
						f.Size = SizeOrig;
						f.Menu = MainMenuOrig;
					}
				} finally {
					Win32.LockWindowUpdate(IntPtr.Zero);
				}
			}
			get { return FullScreenMode_p; }
		}
	}
}
