/*
 * P/Invoke for SHGetDesktopFolder, which returns the root shell folder that ExtractFromFile binds
 * from, with HRESULT 0 on success.
 */
using System.Runtime.InteropServices;

namespace Sysalio.SitePreview.Shell
{
	internal class Shell32
	{
		[DllImport("shell32.dll", EntryPoint = "SHGetDesktopFolder")]
		public static extern uint SHGetDesktopFolder([MarshalAs(UnmanagedType.Interface)] out IShellFolder folder);

		public Shell32()
		{
		}
	}
}
