using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR
{
	public class Feedback
	{

		[DllImport("user32.dll")] 
		public static extern bool FlashWindow(int hwnd, bool Invert);

		public static bool FlashWindow(IWin32Window wind, bool Invert)
		{
			// Truncates the handle to 32 bits to fit the int parameter of the import.
			return FlashWindow(wind.Handle.ToInt32(), Invert);
		}



		[DllImport("user32.dll", CharSet=CharSet.Auto)]
		private static extern bool MessageBeep(
			uint uType
			);

		[Serializable]
		public enum MessageBeepType
		{ 
			/// <summary>
			/// Cast to uint this becomes 0xFFFFFFFF, the value MessageBeep treats as a simple beep.
			/// </summary>
			StandardBeep = -1,
			SystemAsterisk = 0x00000040,
			SystemExclamation = 0x00000030,
			SystemHand = 0x00000010,
			SystemQuestion = 0x00000020,
			SystemDefault = 0x00000000
		};
  

		public static bool MessageBeep(MessageBeepType mbt)
		{
			return MessageBeep((uint) mbt);
		}


		[DllImport("winmm.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern bool PlaySound (string Sound, int hmodule, uint fdwSound); 


		[Flags]    // Like a bitmask type
		public enum PlaySoundOptions:uint
		{
			SND_SYNC         =   0x0000,  /* play synchronously (default) */
			SND_ASYNC        =   0x0001,  /* play asynchronously */
			SND_NODEFAULT    =   0x0002,  /* silence (!default) if sound not found */
			SND_MEMORY       =   0x0004,  /* pszSound points to a memory file */
			SND_LOOP         =   0x0008,  /* loop the sound until next sndPlaySound */
			SND_NOSTOP       =   0x0010,  /* don't stop any currently playing sound */
			SND_NOWAIT      =    0x00002000, /* don't wait if the driver is busy */
			SND_ALIAS       =    0x00010000, /* name is a registry alias */
			SND_ALIAS_ID    =    0x00110000, /* alias is a predefined ID */
			SND_FILENAME    =    0x00020000, /* name is file name */
			SND_RESOURCE    =    0x00040004, /* name is resource name or atom */
			SND_PURGE       =    64,  /* purge non-static events for task */
			SND_APPLICATION =    128 /* look for application specific association */
		} 

		public static bool PlaySound(string Sound, PlaySoundOptions options)
		{
			return PlaySound(Sound, 0, (uint) options);
		}

		public static bool PlaySoundCancel()
		{
			// A null sound name stops any sound currently playing.
			return PlaySound(null, PlaySoundOptions.SND_ASYNC);
		}
	}
}
