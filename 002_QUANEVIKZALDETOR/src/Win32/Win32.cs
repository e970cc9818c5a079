using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
	/// <summary>
	/// The user32 calls the forms code makes (window DCs, messages, metrics, redraw locking), plus
	/// image and text drawing helpers that look like the Windows controls.
	/// </summary>
	public static class Win32
	{
		public enum SystemMetricsEnum
		{
			CXSCREEN = 0,
			CYSCREEN = 1,
			CYCAPTION = 4,
			CYBORDER = 6,
			CXICON = 11,
			CYICON = 12,
			CXSIZE = 30,
			CXFRAME = 32,
			CYFRAME = 33,
			CXSMICON = 49,
			CYSMICON = 50,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		[DllImport("user32.dll")]
		public static extern int GetSystemMetrics(SystemMetricsEnum nIndex);

		[DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

		[DllImport("user32.dll")]
		public static extern IntPtr GetWindowDC(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

		[DllImport("user32.dll")]
		public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

		/// <summary>
		/// IntPtr.Zero unlocks the window that is locked.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern bool LockWindowUpdate(IntPtr hWndLock);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		public class ImageHelper
		{
			/// <summary>
			/// Draws at the image's own size; a disabled image is drawn greyed, as Windows draws a
			/// disabled button's image.
			/// </summary>
			public static void DrawImage(Graphics g, Image i, Point p, bool disabled)
			{
				if(disabled)
					ControlPaint.DrawImageDisabled(g, i, p.X, p.Y, Color.Transparent);
				else
					g.DrawImage(i, p.X, p.Y, i.Width, i.Height);
			}
		}

		/// <summary>
		/// GDI text, as the Windows controls draw it; "&amp;" marks the mnemonic, which is underlined.
		/// </summary>
		public class TextHelper
		{
			public static Size GetTextSize(Graphics g, string s, Font f)
			{
				return TextRenderer.MeasureText(g, s, f);
			}

			public static void DrawText(Graphics g, string s, Point p, Font f, Color c)
			{
				TextRenderer.DrawText(g, s, f, p, c);
			}
		}
	}
}
