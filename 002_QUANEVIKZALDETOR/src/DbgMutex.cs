/* DbgMutex.cs is a C# attempt at implementing a "critical section" C++ object.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Text;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Wraps a System.Threading.Mutex: WaitOne and ReleaseMutex go straight to m, while ID, the
	/// owner stack and the waiting counters are only read back by ToString.
	/// </summary>
	public class DbgMutex:WaitHandle
	{
		public class Vs
		{
			public static int Created {get {return DbgMutex.s_ID;}}
			public static int Slow=500;
			public static long tcWaiting=0;
			public static int SlowWarnings = 0;
			public static long Successes=0;
			public static long BusySkip=0;
			public static readonly bool DebugModeOn = false;
		}
		public readonly int ID;
		private static int s_ID=0;
		public readonly Mutex m;
		public DbgMutex():this(false){}
		public DbgMutex(bool initiallyOwned) : this(initiallyOwned, null) {}

		private Stack sOwner = new Stack();
		private long tcWaiting = 0;
		private long threadsWaiting = 0;

		public DbgMutex(bool initiallyOwned, string name)
		{
			// Interlocked.Increment gives each instance a distinct ID even when instances are
			// created on several threads, and Vs.Created reads the same counter.
			this.ID = Interlocked.Increment(ref s_ID);
			m = new Mutex(initiallyOwned, name);
		}
		public override bool WaitOne(int millisecondsTimeout, bool exitContext)
		{
			// A timeout of 0 makes this a non-blocking try, which GUIContainer.PopulateEx relies
			// on for unforced populates.
			return m.WaitOne(millisecondsTimeout, exitContext);
		}
		public override bool WaitOne()
		{
			return m.WaitOne();
		}
		public void ReleaseMutex()
		{
			m.ReleaseMutex();
		}
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<DbgMutex");
			sb.AppendFormat(" {0}=\"{1}\"", "ID", this.ID);
			sb.AppendFormat(" {0}=\"{1}\"", "tcWaiting", tcWaiting);
			sb.AppendFormat(" {0}=\"{1}\"", "threadsWaiting", threadsWaiting);
			sb.Append(">\n");
			// Stack.ToArray returns items in pop order, so the most recently pushed owner is
			// printed first.
			foreach (object o in sOwner.ToArray())
			{
				sb.Append(Format.Indent(o));
				sb.Append("\n");
			}
			sb.Append("</DbgMutex>");
			return sb.ToString();
		}
		private class Owner
		{
			/// <summary>
			/// The tick count, thread id and stack trace are captured when the Owner is
			/// constructed, recording when and where it was made.
			/// </summary>
			public readonly int tc = Environment.TickCount;
			public readonly int tid = AppDomain.GetCurrentThreadId();
			private string sStackTrace = new StackTrace().ToString();
			public Owner()
			{
			}
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("<Owner");
				sb.AppendFormat(" {0}=\"{1}\"", "tc", tc);
				sb.AppendFormat(" {0}=\"{1}\"", "tid", tid);
				sb.Append(">\n");
				sb.Append(Format.Indent(sStackTrace));
				sb.Append("\n</Owner>");
				return sb.ToString();
			}
		}
	}
}
