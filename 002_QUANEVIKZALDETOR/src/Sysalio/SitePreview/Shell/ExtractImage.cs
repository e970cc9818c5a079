/*
 * Produces a thumbnail bitmap for a file through the Windows shell's IExtractImage interface.
 * ExtractFromFile goes from the desktop folder to the file's parent folder and then to the file's
 * item ID. It asks that folder for the file's extractor, sets the requested size and colour depth,
 * and converts the returned GDI bitmap to a managed Bitmap. ExtractFromUrl writes a temporary
 * internet shortcut and sends it down the same path. The COM objects acquired along the way are
 * released in the finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;

namespace Sysalio.SitePreview.Shell
{
	[Synchronization]
	public class ExtractImage
	{
		private const int ERROR_INVALID_CLIPBOARD_FORMAT = -2147221398;

		[DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
		private static extern bool DeleteObject(IntPtr hObject);

		public ExtractImage()
		{
		}

		/// <summary>
		/// Only HRESULT 0 counts as success; Extract additionally checks for 1 itself.
		/// </summary>
		private static bool Success(uint hr)
		{
			return hr == 0;
		}

		public static Bitmap ExtractFromFile(string path, Size size, uint bppDepth)
		{
			IShellFolder desktopFolder = null;
			IShellFolder folder = null;
			IExtractImage extractImage = null;
			object obj = null;
			string folderName = Path.GetDirectoryName(path);
			string fileName = Path.GetFileName(path);
			try
			{
				uint hr = Shell32.SHGetDesktopFolder(out desktopFolder);
				if (!Success(hr))
				{
					throw new Shell32Exception(hr, "SHGetDesktopFolder failed.");
				}

				int eaten = 0;
				uint attributes = 0;
				IntPtr folderPidl;
				// The folder path is parsed relative to the desktop, which gives an ID that the
				// desktop can bind to.
				hr = desktopFolder.ParseDisplayName(IntPtr.Zero, 0, folderName, ref eaten, out folderPidl, ref attributes);
				if (!Success(hr) || folderPidl == IntPtr.Zero)
				{
					throw new Shell32Exception(hr, "ParseDisplayName failed for folder " + folderName);
				}

				Guid iid = typeof(IShellFolder).GUID;
				hr = desktopFolder.BindToObject(folderPidl, IntPtr.Zero, ref iid, out obj);
				if (!Success(hr) || obj == null)
				{
					throw new Shell32Exception(hr, "BindToObject (ShellFolder) failed for folder " + folderName);
				}
				folder = (IShellFolder)obj;

				eaten = 0;
				attributes = 0;
				IntPtr filePidl;
				// The file name is parsed relative to the bound folder, so this ID only has
				// meaning to that folder.
				hr = folder.ParseDisplayName(IntPtr.Zero, 0, fileName, ref eaten, out filePidl, ref attributes);
				if (!Success(hr) || filePidl == IntPtr.Zero)
				{
					throw new Shell32Exception(hr, "ParseDisplayName failed for file " + fileName);
				}

				iid = typeof(IExtractImage).GUID;
				uint reserved = 0;
				IntPtr[] pidls = new IntPtr[] { filePidl };
				hr = folder.GetUIObjectOf(IntPtr.Zero, 1, pidls, ref iid, ref reserved, out obj);
				if (!Success(hr) || obj == null)
				{
					throw new Shell32Exception(hr, "GetUIObjectOf (ExtractImage) failed for file " + fileName);
				}
				extractImage = (IExtractImage)obj;

				string location;
				uint priority = 0;
				uint flags = Convert.ToUInt32(IEIFLAG.SCREEN | IEIFLAG.QUALITY);
				// size is passed by ref, and flags ask for a screen-quality image; this call has
				// to come before Extract.
				hr = extractImage.GetLocation(out location, 1, ref priority, ref size, bppDepth, ref flags);
				if (!Success(hr))
				{
					throw new Shell32Exception(hr, "GetLocation failed for file " + fileName);
				}

				IntPtr hBitmap = IntPtr.Zero;
				hr = extractImage.Extract(out hBitmap);
				if (!Success(hr) && hr != 1)
				{
					throw new Shell32Exception(hr, "Extract failed for file " + fileName);
				}

				// FromHbitmap copies the pixels, so the GDI handle can be deleted straight
				// afterwards.
				Bitmap bitmap = Image.FromHbitmap(hBitmap);
				DeleteObject(hBitmap);
				return bitmap;
			}
			catch (COMException ex)
			{
				// A COMException carrying the invalid-clipboard-format code yields null, meaning
				// no thumbnail; any other COMException is rethrown.
				if (ex.ErrorCode != ERROR_INVALID_CLIPBOARD_FORMAT)
				{
					throw;
				}
				return null;
			}
			finally
			{
				if (desktopFolder != null)
				{
					Marshal.ReleaseComObject(desktopFolder);
					desktopFolder = null;
				}
				if (folder != null)
				{
					Marshal.ReleaseComObject(folder);
					folder = null;
				}
				if (extractImage != null)
				{
					Marshal.ReleaseComObject(extractImage);
					extractImage = null;
				}
				// Forces a collection after the COM references have been released.
				GC.Collect();
			}
		}

		public static Bitmap ExtractFromUrl(string url, Size size, uint bppDepth)
		{
			if (url == null || url.Trim() == string.Empty)
			{
				throw new ArgumentException("Url cannot be empty.");
			}

			// The temporary file is renamed with a .url extension so that the shell treats it as
			// an internet shortcut.
			string tempFile = Path.GetTempFileName();
			string shortcutFile = tempFile + ".url";
			StreamWriter writer = null;
			try
			{
				try
				{
					File.Move(tempFile, shortcutFile);
					writer = File.CreateText(shortcutFile);
					writer.Write("[InternetShortcut]\nURL=" + url + "\n");
				}
				catch
				{
					throw new ApplicationException("Could not create temporary file.");
				}
			}
			finally
			{
				// The writer is closed before extraction, so the shell reads the complete
				// shortcut.
				if (writer != null)
				{
					writer.Flush();
					writer.Close();
				}
			}

			Bitmap bitmap = ExtractFromFile(shortcutFile, size, bppDepth);
			File.Delete(shortcutFile);
			return bitmap;
		}
	}
}
