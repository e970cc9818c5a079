/*
 * Wraps Shell32 for launching a file with a shell verb and for extracting icons from "file,index"
 * specifications, and passes thumbnail requests on to the shell image extractor. Failures are
 * reported as false or null rather than thrown.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace QUANEVIK.ZALDETOR
{
	public class Shell
	{
		[DllImport("Shell32.dll", EntryPoint = "ShellExecute")]
		private static extern int ShellExecute(int hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

		[DllImport("Shell32.dll", EntryPoint = "ExtractIcon")]
		private static extern IntPtr ExtractIcon(int hInst, string ExeFileName, uint nIconIndex);

		[DllImport("Shell32.dll", EntryPoint = "ExtractIconEx")]
		private static extern uint ExtractIconEx(string ExeFileName, uint nIconIndex, IntPtr[] IconsLarge, IntPtr[] IconsSmall, uint nIcons);

		[DllImport("User32.dll", EntryPoint = "DestroyIcon")]
		private static extern bool DestroyIcon(IntPtr hIcon);

		public Shell()
		{
		}

		public static bool Execute(string Verb, string FileName, string Parameters, string Directory, ShowCommand showcommand)
		{
			bool result = false;
			try
			{
				int ret = ShellExecute(0, Verb, FileName, Parameters, Directory, (int)showcommand);
				// Return values of 32 or more count as success; smaller ones are error codes.
				result = ret >= 32;
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
			return result;
		}

		public static bool Execute(string FileName)
		{
			// A null verb lets the shell use the file's default verb.
			return Execute(null, FileName, null, null, ShowCommand.SW_SHOWNORMAL);
		}

		/// <summary>
		/// Only the small icon is kept; the handle of the large icon is destroyed right away.
		/// </summary>
		public static Icon ExtractIcon(string Identification)
		{
			Icon small, large;
			ExtractIcon(Identification, out small, out large);
			if (large != null)
			{
				DestroyIcon(large.Handle);
			}
			return small;
		}

		public static void ExtractIcon(string Identification, out Icon iSmall, out Icon iLarge)
		{
			iSmall = iLarge = null;
			if (Identification == null)
			{
				return;
			}
			try
			{
				// Identification has the form "path,index", for example "shell32.dll,3" for icon 3
				// of that file. A bare path passes the length check but extracts nothing, so both
				// outputs stay null.
				string[] parts = Identification.Split(',');
				if (parts.Length == 1 || parts.Length == 2)
				{
					string file = parts[0].ToLower();
					if (parts.Length == 2)
					{
						// A non-numeric index throws FormatException, which the general catch logs
						// rather than ignoring it the way it ignores ArgumentException.
						int index = int.Parse(parts[1]);
						IntPtr[] large = new IntPtr[1];
						IntPtr[] small = new IntPtr[1];
						ExtractIconEx(file, (uint)index, large, small, 1);
						iSmall = Icon.FromHandle(small[0]);
						iLarge = Icon.FromHandle(large[0]);
					}
				}
			}
			catch (ArgumentException)
			{
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
		}

		public static Image ExtractImage(string path, Size size, uint bppDepth)
		{
			return Sysalio.SitePreview.Shell.ExtractImage.ExtractFromFile(path, size, bppDepth);
		}

		/// <summary>
		/// The values mirror the Win32 SW_ show-window constants; several names are aliases that
		/// share a value.
		/// </summary>
		public enum ShowCommand : int
		{
			SW_HIDE = 0,
			SW_SHOWNORMAL = 1,
			SW_NORMAL = 1,
			SW_SHOWMINIMIZED = 2,
			SW_SHOWMAXIMIZED = 3,
			SW_MAXIMIZE = 3,
			SW_SHOWNOACTIVATE = 4,
			SW_SHOW = 5,
			SW_MINIMIZE = 6,
			SW_SHOWMINNOACTIVE = 7,
			SW_SHOWNA = 8,
			SW_RESTORE = 9,
			SW_SHOWDEFAULT = 10,
			SW_FORCEMINIMIZE = 11,
			SW_MAX = 11,
		}
	}
}
