/*
 * Shows the Windows shell folder-picker dialog through P/Invoke and returns the chosen path, or
 * null when nothing is picked. The first Browse fills a BROWSEINFO with the owner handle, the
 * title, the new-UI flags and a 260-character display-name buffer. It then passes the structure to
 * the second Browse. That overload calls SHBrowseForFolder, converts the returned item list to a
 * path, and frees the list with CoTaskMemFree.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;

namespace QUANEVIK.ZALDETOR.Forms {
	public class BrowseForFolder {
		[DllImport("shell32.dll")]
		static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

		[DllImport("shell32.dll")]
		static extern int SHGetPathFromIDList(IntPtr pidList, StringBuilder lpBuffer);

		[DllImport("ole32.dll")]
		static extern int CoTaskMemFree(IntPtr hMem);

		[Flags]
		public enum BrowseFlags {
			RETURNONLYFSDIRS = 0x0001,
			DONTGOBELOWDOMAIN = 0x0002,
			STATUSTEXT = 0x0004,
			RETURNFSANCESTORS = 0x0008,
			EDITBOX = 0x0010,
			VALIDATE = 0x0020,
			NEWDIALOGSTYLE = 0x0040,
			USENEWUI = EDITBOX|NEWDIALOGSTYLE,
			BROWSEINCLUDEURLS = 0x0080,
			UAHINT = 0x0100,
			NONEWFOLDERBUTTON = 0x0200,
			NOTRANSLATETARGETS = 0x0400,
			BROWSEFORCOMPUTER = 0x1000,
			BROWSEFORPRINTER = 0x2000,
			BROWSEINCLUDEFILES = 0x4000,
			SHAREABLE = 0x8000
		}

		public struct BROWSEINFO {
			public IntPtr hWndOwner;
			public IntPtr pIDLRoot;
			public string pszDisplayName;
			public string lpszTitle;
			public BrowseFlags bFlags;
			public IntPtr lpfnCallback;
			public IntPtr lParam;
			public int iImage;
		}

		public static string Browse(IWin32Window owner, string Title) {
			BROWSEINFO s=new BROWSEINFO();
			s.hWndOwner = owner.Handle;
			s.lpszTitle = Title;
			s.bFlags = BrowseFlags.USENEWUI;
			GCHandle stringHandle = GCHandle.Alloc(Title, GCHandleType.Pinned);

			// 260 characters matches the Windows MAX_PATH limit that the shell writes into this
			// buffer.
			StringBuilder sb=new StringBuilder(260);
			sb.Length = 260;
			s.pszDisplayName = sb.ToString();
			string ret = Browse(s);
			stringHandle.Free();
			return ret;
		}
		public static string Browse(BROWSEINFO b) {
			string ret=null;
			IntPtr s=SHBrowseForFolder(ref b);
			if (0!=s.ToInt64()) {
				// This is an equality test, not a bit test, so the display name is used only when
				// BROWSEFORCOMPUTER is the sole flag set.
				if (BrowseFlags.BROWSEFORCOMPUTER==b.bFlags) {
					ret = b.pszDisplayName.Trim();
				} else {
					StringBuilder sb=new StringBuilder(260);
					SHGetPathFromIDList(s, sb);
					ret = sb.ToString();
				}
				// The shell allocates the returned item list, and it has to be freed with
				// CoTaskMemFree.
				CoTaskMemFree(s);
			}
			return ret;
		}
	}
}
