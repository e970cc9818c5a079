/*
 * Reads and changes the current display's resolution through the Win32 EnumDisplaySettings and
 * ChangeDisplaySettings calls. Both public methods build a DEVMODE, set its size and ask for the
 * mode now in use. SetResolution then edits only width and height before passing the structure
 * back, so every other field keeps its current value. A failed read throws, while a failed change
 * comes back as a result code.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace QUANEVIK.ZALDETOR.Forms {
  public class DisplaySettings {
    /// <summary>
    /// A mode number of -1 asks EnumDisplaySettings for the mode in use now instead of an indexed
    /// entry from the list of supported modes.
    /// </summary>
    public const int ENUM_CURRENT_SETTINGS = -1;

    /// <summary>
    /// The field order and sizes must match the native ANSI DEVMODE exactly; with Ansi charset each
    /// 32-character string marshals as 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVMODE {
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string dmDeviceName;
      public Int16 dmSpecVersion;
      public Int16 dmDriverVersion;
      public Int16 dmSize;
      public Int16 dmDriverExtra;
      public Int32 dmFields;

      public Int16 dmOrientation;
      public Int16 dmPaperSize;
      public Int16 dmPaperLength;
      public Int16 dmPaperWidth;
      public Int16 dmScale;
      public Int16 dmCopies;
      public Int16 dmDefaultSource;
      public Int16 dmPrintQuality;
      public Int16 dmColor;
      public Int16 dmDuplex;
      public Int16 dmYResolution;
      public Int16 dmTTOption;
      public Int16 dmCollate;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
      public string dmFormName;
      public Int16 dmLogPixels;
      public Int16 dmBitsPerPel;
      public Int32 dmPelsWidth;
      public Int32 dmPelsHeight;
      public Int32 dmDisplayFlags;
      public Int32 dmDisplayFrequency;
      public Int32 dmICMMethod;
      public Int32 dmICMIntent;
      public Int32 dmMediaType;
      public Int32 dmDitherType;
      public Int32 dmReserved1;
      public Int32 dmReserved2;
      public Int32 dmPanningWidth;
      public Int32 dmPanningHeight;
    }

    [DllImport("user32.dll")]
    protected static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

    [Flags()]
    public enum ChangeDisplayFlags : uint {
      NONE = 0x0,
      UPDATEREGISTRY = 0x00000001,
      TEST = 0x00000002,
      FULLSCREEN = 0x00000004,
      GLOBAL = 0x00000008,
      SET_PRIMARY = 0x00000010,
      VIDEOPARAMETERS = 0x00000020,
      RESET = 0x40000000,
      NORESET = 0x10000000,
    }

    public enum ChangeDisplaySettingsResult : int {
      SUCCESSFUL = 0,
      RESTART = 1,
      FAILED = -1,
      BADMODE = -2,
      NOTUPDATED = -3,
      BADFLAGS = -4,
      BADPARAM = -5,
      BADDUALVIEW = -6,
    }

    [DllImport("user32.dll")]
    protected static extern ChangeDisplaySettingsResult ChangeDisplaySettings(ref DEVMODE devMode, ChangeDisplayFlags flags);

    public static Size GetResolution() {
      DEVMODE dm = new DEVMODE();
      // Strings of 32 NUL characters match SizeConst so the marshalled buffer has its full fixed
      // width.
      dm.dmDeviceName = new String(new char[32]);
      dm.dmFormName = new String(new char[32]);
      // Marshal.SizeOf gives the unmanaged size, which the native call reads to learn which
      // DEVMODE layout it was given; it must be set before the call.
      dm.dmSize = (short)Marshal.SizeOf(dm);

      if (EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm)) {
        return new Size(dm.dmPelsWidth, dm.dmPelsHeight);
      } else
        throw new System.Exception("SetResolution::EnumDisplaySettings failure!");
    }

    public static ChangeDisplaySettingsResult SetResolution(Size s, ChangeDisplayFlags flags) {
      DEVMODE dm = new DEVMODE();
      dm.dmDeviceName = new String(new char[32]);
      dm.dmFormName = new String(new char[32]);
      dm.dmSize = (short)Marshal.SizeOf(dm);

      // Starting from the current mode keeps colour depth, refresh rate and the other fields
      // unchanged.
      if (EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm)) {
        dm.dmPelsWidth = s.Width;
        dm.dmPelsHeight = s.Height;

        // The result is returned rather than thrown, so a caller sees for example BADMODE (-2) and
        // decides what to do.
        ChangeDisplaySettingsResult iRet = ChangeDisplaySettings(ref dm, flags);

        return iRet;
      } else
        throw new System.Exception("SetResolution::EnumDisplaySettings failure!");
    }
  }
}
