/*
 * Writes start and end markers to the debug log and reads the Gnutella router list between them;
 * calls are compiled in only for DEBUG builds.
 */
using System.Collections;
using QUANEVIK.ZALDETOR;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace QUANEVIK.Servent
{
	public class Tests
	{ 
		[Conditional("DEBUG"), SuppressMessage("Microsoft.Performance", "CA1811")]
		public static void Test()
		{
			DebugMessages.WriteLine("Servent Tests vvvvvvvvvvvvvvvvvvvvvvvvvvvvvvv");
			IList il=ServentGnutella.GnutellaRouters;
			DebugMessages.WriteLine("Servent Tests ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
		}
	}
}
