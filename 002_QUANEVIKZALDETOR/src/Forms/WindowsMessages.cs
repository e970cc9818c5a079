using System;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Win32 window message numbers and the message flags the forms code sends or watches for.
	/// </summary>
	public class WindowsMessages
	{
		public enum WM : uint
		{
			PAINT = 0x000F,
			SETTEXT = 0x000C,
			SYSCOLORCHANGE = 0x0015,
			SHOWWINDOW = 0x0018,
			WININICHANGE = 0x001A,
			NCPAINT = 0x0085,
			NCACTIVATE = 0x0086,
			NCLBUTTONDOWN = 0x00A1,
			SYSCOMMAND = 0x0112,
			LBUTTONDOWN = 0x0201,
			RBUTTONDOWN = 0x0204,
			MBUTTONDOWN = 0x0207,
			XBUTTONDOWN = 0x020B,
			PRINT = 0x0317,
		}

		/// <summary>
		/// Drawing options of WM_PRINT (lParam).
		/// </summary>
		public enum PRF
		{
			NONCLIENT = 0x0002,
		}

		/// <summary>
		/// List-view messages: LVM_FIRST (0x1000) plus the message's offset.
		/// </summary>
		public enum LVM
		{
			SETEXTENDEDLISTVIEWSTYLE = 0x1036,
			GETEXTENDEDLISTVIEWSTYLE = 0x1037,
		}

		[Flags]
		public enum LVS_EX
		{
			BORDERSELECT = 0x00008000,
			DOUBLEBUFFER = 0x00010000,
		}
	}
}
