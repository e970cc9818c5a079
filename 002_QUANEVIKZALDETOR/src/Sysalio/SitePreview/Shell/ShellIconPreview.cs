/*
 * Declares the COM interop used to get shell thumbnails: flag and format enums, a delegate that
 * returns a bitmap for a target, size and color depth, the STRRET union, and imported shell
 * interfaces for parsing names, enumerating item ID lists, binding to objects and extracting
 * images. Members marked PreserveSig return the raw HRESULT as a uint for the caller to check. The
 * unmarked IEnumIDList methods throw on failure instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Sysalio.SitePreview.Shell
{
	public enum CacheImageFormat
	{
		Jpeg = 0,
		Bmp = 1,
		Tiff = 2,
		Exif = 3
	}

	public delegate Bitmap ExtractImageDelegate( string target, Size size, uint bppDepth );

	[Flags]
	public enum IEIFLAG : uint
	{
		ASYNC = 0x0001,
		CACHE = 0x0002,
		ASPECT = 0x0004,
		OFFLINE = 0x0008,
		GLEAM = 0x0010,
		SCREEN = 0x0020,
		ORIGSIZE = 0x0040,
		NOSTAMP = 0x0080,
		NOBORDER = 0x0100,
		QUALITY = 0x0200
	}

	[Flags]
	public enum SHGDN : int
	{
		NORMAL = 0x0000,
		INFOLDER = 0x0001,
		FOREDITING = 0x1000,
		FORADDRESSBAR = 0x4000,
		FORPARSING = 0x8000
	}

	[Flags]
	public enum SHCONTF : int
	{
		FOLDERS = 0x0020,
		NONFOLDERS = 0x0040,
		INCLUDEHIDDEN = 0x0080,
		INIT_ON_FIRST_NEXT = 0x0100,
		NETPRINTERSRCH = 0x0200,
		SHAREABLE = 0x0400,
		STORAGE = 0x0800
	}

	/// <summary>
	/// Explicit layout overlays pOleStr and uOffset at offset 4, so only one of them is meaningful,
	/// chosen by uType; cStr is a fixed 260-element inline buffer from offset 8.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct STRRET
	{
		[FieldOffset(0)] public int uType;
		[FieldOffset(4)] public IntPtr pOleStr;
		[FieldOffset(4)] public uint uOffset;
		[FieldOffset(8), MarshalAs(UnmanagedType.ByValArray, SizeConst=260)]
		private char[] cStr;
	}

	[ComImport,
	GuidAttribute("BB2E617C-0920-11d1-9A0B-00C04FC2D6C1"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IExtractImage
	{
		/// <summary>
		/// pdwPriority and flags are in/out, so the requested IEIFLAG options go in and the
		/// extractor's adjusted values come back; cchMax bounds the path length the caller accepts.
		/// </summary>
		[PreserveSig]
		uint GetLocation(
			[Out, MarshalAs(UnmanagedType.LPWStr)] out string path, 
			uint cchMax, 
			[In, Out] ref uint pdwPriority, 
			[In] ref Size size, 
			uint depth, 
			[In, Out] ref uint flags);

		/// <summary>
		/// hbmp receives a native bitmap handle, not a managed Bitmap, so converting it is up to
		/// the caller.
		/// </summary>
		[PreserveSig]
		uint Extract(
			[Out] out IntPtr hbmp);
	}


	[ComImport,
	GuidAttribute("000214E6-0000-0000-C000-000000000046"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellFolder
	{
		[PreserveSig]
		uint ParseDisplayName(
			[In] IntPtr hwnd, 
			[In] int pdcReserved, 
			[In] string displayName, 
			[In, Out] ref int pchEaten, 
			[Out] out IntPtr ppidl, 
			[In,Out] ref uint attr);
		
		[PreserveSig]
		uint EnumObjects(
			[In] IntPtr hwnd, 
			[In] SHCONTF grfFlags, 
			[Out] out IEnumIDList pidl);
		
		[PreserveSig]
		uint BindToObject(
			[In] IntPtr pidl, 
			[In] IntPtr pdcReserved, 
			[In] ref Guid riid, 
			[Out] [MarshalAs(UnmanagedType.Interface)] out object ppv);
		
		[PreserveSig]
		uint BindToStorage(
			[In] IntPtr pidl, 
			[In] IntPtr pdcReserved, 
			[In] ref Guid riid, 
			[In, Out] ref IntPtr ppvOut);
		
		[PreserveSig]
		uint CompareIDs(
			[In] int lParam, 
			[In] IntPtr pidl1, 
			[In] IntPtr pidl2);

		[PreserveSig]
		uint CreateViewObject(
			[In] IntPtr hwnd, 
			[In] Guid riid, 
			ref IntPtr ppvOut);
		
		[PreserveSig]
		uint GetAttributesOf(
			[In] int cidl, 
			[In] IntPtr apidl, 
			[In, Out] ref int rgfInOut); 
		
		/// <summary>
		/// apidl is marshaled as a native array of item ID pointers, and cidl gives its length.
		/// </summary>
		[PreserveSig]
		uint GetUIObjectOf(
			[In] IntPtr hwnd, 
			[In] uint cidl,
			[In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
			[In] ref Guid riid, 
			[In, Out] ref uint prfgInOut, 
			[Out] [MarshalAs(UnmanagedType.Interface)] out object ppvOut);
		
		/// <summary>
		/// The name comes back in a STRRET whose uType says which of its fields holds it.
		/// </summary>
		[PreserveSig]
		uint GetDisplayNameOf(
			[In] IntPtr pidl, 
			[In] SHGDN uFlags, 
			[Out] out STRRET lpName);
		
		[PreserveSig]
		uint SetNameOf(
			[In] IntPtr hwnd, 
			[In] IntPtr pidl, 
			[In] string lpszName, 
			[In] int uFlags, 
			ref int ppidlOut);
	}

	[ComImport,
	Guid("000214F2-0000-0000-C000-000000000046"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IEnumIDList
	{
		/// <summary>
		/// Fills up to celt entries of rgelt and reports through pceltFetched how many were filled;
		/// rgelt needs room for celt items.
		/// </summary>
		[PreserveSig]
		uint Next(
			int celt, 
			[MarshalAs(UnmanagedType.LPArray)] IntPtr[] rgelt, 
			out int pceltFetched);

		void Skip(int celt);
		void Reset();
		void Clone(out IEnumIDList ppenum);
	}


}
