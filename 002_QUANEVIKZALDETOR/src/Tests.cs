/*
 * Writes start and end marker lines to the debug output; the Conditional attribute removes calls
 * from non-DEBUG builds.
 */
using QUANEVIK.ZALDETOR;
using System.Diagnostics;

namespace QUANEVIK.ZALDETOR
	{
	public class Tests
		{
		[Conditional("DEBUG")]
		public static void Test()
			{
			DebugMessages.WriteLine("ZALDETOR Tests vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv");
			DebugMessages.WriteLine("ZALDETOR Tests ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");				
			}
		}
	}
