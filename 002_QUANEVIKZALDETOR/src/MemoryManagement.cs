/*
 * Shrinks the process's memory use. ReduceFootprint collects garbage and, above a size limit, asks
 * Windows to trim the working set. Collect runs a collection on the caller's thread and wakes one
 * shared background thread for a collect, finalize, collect pass. Collect skips calls made within
 * 10 seconds of the last hand-off, and a non-blocking wait on a static lock guards the shared tick
 * count, thread and event.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace QUANEVIK.ZALDETOR
{
	public class MemoryManagement
	{
		[DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
		private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

		[DllImport("kernel32.dll", EntryPoint = "GetProcessWorkingSetSize")]
		private static extern bool GetProcessWorkingSetSize(IntPtr hProcess, ref int dwMinimumWorkingSetSize, ref int dwMaximumWorkingSetSize);

		/// <summary>
		/// Compared against WorkingSet minus PagedSystemMemorySize, both in bytes as Process
		/// reports them.
		/// </summary>
		public static int FootprintMaxSize = 32768;
		public static void ReduceFootprint()
		{
			ReduceFootprint(FootprintMaxSize);
		}
		public static void ReduceFootprint(int MaxSize)
		{
			try
			{
				System.GC.Collect();
				Process p = Process.GetCurrentProcess();
				int ws = p.WorkingSet - p.PagedSystemMemorySize;
				if (ws > MaxSize)
				{
					// Passing -1 for both sizes asks Windows to remove as many pages as possible
					// from the working set.
					SetProcessWorkingSetSize(p.Handle, -1, -1);
				}
			}
			catch (Exception x)
			{
				DebugMessages.WriteException(x);
			}
		}

		private static readonly DbgMutex m = new DbgMutex();
		private static Thread tCollect = null;
		private static readonly AutoResetEvent evtWait = new AutoResetEvent(false);
		static int tcCollect = 0;

		public static void Collect()
		{
			// tcCollect is updated only after a successful hand-off, so calls within 10,000 ms of
			// it return at once.
			if (Environment.TickCount - tcCollect < 10000)
				return;
			System.GC.Collect();
			if (m.WaitOne(0, false))
			{
				try
				{
					if (null == tCollect)
					{
						// The worker is created once and reused. The AutoResetEvent wakes it for
						// one pass, and Sets made while it is busy merge into a single later pass.
						tCollect = new Thread(new ThreadStart(WaitForPendingFinalizers));
						tCollect.Start();
					}
					evtWait.Set();
					tcCollect = Environment.TickCount;
				}
				catch (Exception x)
				{
					DebugMessages.WriteException(x);
				}
				finally
				{
					m.ReleaseMutex();
				}
			}
		}

		static private void WaitForPendingFinalizers()
		{
			Thread.CurrentThread.Name = "MemoryManagement::WaitForPendingFinalizers";
			Thread.CurrentThread.IsBackground = true;
			while (true)
			{
				try
				{
					evtWait.WaitOne();
					int tc = Environment.TickCount;
					DebugMessages.WriteLine("MemoryManagement::WaitForPendingFinalizers vvv");
					System.GC.Collect();
					System.GC.WaitForPendingFinalizers();
					System.GC.Collect();
					Stats.Vs.statsDebug.Increment("MemoryManagement::WaitForPendingFinalizers completions");
					DebugMessages.WriteFormat("MemoryManagement::WaitForPendingFinalizers ^^^ took {0}ms", Environment.TickCount - tc);
				}
				catch (Exception x)
				{
					DebugMessages.WriteException(x);
				}
			}
		}
	}
}
