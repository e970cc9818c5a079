using System;
using System.Threading;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Runs queued callbacks on one background thread per instance, taking them from three bins in
	/// rotation.
	/// </summary>
	public class TimerThread
	{
		/// <summary>
		/// tc is the tick count when the item's turn came. Returning true queues the item again.
		/// </summary>
		public delegate bool TimerThreadCallback(int tc, object state);
		#region itemArray
		private class Item
			{
			public TimerThreadCallback tcb;
			public TimerCallback cb;
			public int tcSignal;	// Environment.TickCount must be greater than tcSignal before signalling this timer.
			public bool delayed;	// True when tcSignal holds a due time.
			public object state;
			public Item(TimerThreadCallback tcb, TimerCallback cb, object state)
				{
				this.tcb = tcb;
				this.cb = cb;
				this.state = state;
				}
			}
		private const int bins = 3;	// The item list consists of several arrays. One array is being overfilled while another takes on those overflow tasks. A third array is being processed.
		/// <summary>
		/// Push throws once a bin already holds maxperbin items before it is read.
		/// </summary>
		private const int maxperbin = 2048;	// Size of an element of the item list. The item list is an array of 3 arrays each of maxperbin Items.
		#endregion

		public readonly int ID;

		private static int s_ID = 0;
		private int tcStart, tcStop;
		private	int Sleep;

		public bool IsCurrent
			{
			get	{return (null != tTimer && tTimer.Name == Thread.CurrentThread.Name);}
			}

		#region Reading and Writing itemslist
		/// <summary>
		/// This is what a timer thread calls to register a timer.
		/// </summary>
		/// <param name="item"></param>
		private void Push(Item item)
			{
			// Get a bin (writer % bins) and add our item to it.
			int bin = writer % bins;
			// Interlocked gives each concurrent caller its own slot in the bin.
			int index = Interlocked.Increment(ref maxes[bin]) - 1;
			itemslist[bin][index] = item;
			// if TTimer went to sleep then wake it up
			if (DeepSleep)
				{
				DeepSleep = false;
				DeepSleepEvent.Set();
				}
			}
		#endregion
		private bool debugbreakpointflag = false;
		private Thread tTimer = null;
		private	bool DeepSleep = false;
		private	long DeepSleepTot = 0;
		private AutoResetEvent DeepSleepEvent = new AutoResetEvent(false);	// Set by Push(...). The TTimer routine waits on this object.
		// Most everything below is accessed cross thread.
		private volatile int writer = 0, reader = 1;	// The writer is working on the array writer%3. The reader is reading the array reader%3.
		private	int[]  maxes = new int[bins];	// Size of each array used to hold threads.
		private Item[][] itemslist = new Item[bins][];

		/// <summary>
		/// Sleep is in milliseconds and each pass pauses 2*Sleep/3, e.g. Sleep 300 gives 200 ms and
		/// Sleep 1 gives 0.
		/// </summary>
		public TimerThread(int Sleep)
			{
			for (int index = 0; index < bins; ++index)
				{
				itemslist[index] = new Item[maxperbin];
				}
			this.ID = Interlocked.Increment(ref TimerThread.s_ID);
			this.Sleep = Sleep;
			tTimer = new Thread(new ThreadStart(TTimer));
			tTimer.ApartmentState = ApartmentState.MTA;
			tTimer.Start();
			}

		public void Add(TimerThreadCallback cb, object State)
			{
			Item item = new Item(cb, null, State);
			Push(item);
			}

		public void Add(TimerCallback cb, object State)
			{
			Add(cb, State, -1);
			}

		public void Add(TimerCallback cb, object State, int DueTime)
			{
			Item item = new Item(null, cb, State);
			// DueTime -1 leaves tcSignal 0, so the item runs on its first pass. E.g. TickCount
			// 1000 plus DueTime 500 gives 1500.
			item.tcSignal	= (DueTime > -1) ? unchecked(Environment.TickCount + DueTime) : 0;
			item.delayed	= DueTime > -1;
			Push(item);
			}

		/// <summary>
		/// Timer callback
		/// </summary>
		private void TTimer()
			{
			Thread.CurrentThread.Name = "ZALDETOR.TimerThread.TTimer." + this.ID;
			// Background, so this endless loop does not keep the process alive.
			Thread.CurrentThread.IsBackground = true;
			int count = 0;

			while(true)
				{
				// Reader stays one ahead of writer mod 3, so the bin being run is never the one
				// being filled. An item pushed during a pass runs two passes later.
				++this.writer;
				++this.reader;
				int bin = this.reader % bins;

				// Execute all the reader's items.
				for (int i = this.maxes[bin] - 1; i >= 0; --i)
					{
					Item item = itemslist[bin][i];
					itemslist[bin][i] = null;
					this.tcStart = Environment.TickCount;
					try
						{
						// Items not yet due go back in and are checked again on every pass.
						if (item.delayed && unchecked(tcStart - item.tcSignal) < 0)
							{
							// Timer is not ready to be signaled. Put it back in for now.
							Push(item);
							}
						else if (null != item.cb)
							{
							item.cb(item.state);
							}
						else
							{
							bool reregister = item.tcb(tcStart, item.state);
							if (reregister)
								{
								Push(item);
								}
							}
						}
					catch(Exception e)
						{
						// A throwing callback is logged and not queued again, and the loop goes
						// on.
						DebugMessages.WriteException(e);
						}
					tcStop = Environment.TickCount;
					}

				// Reset the systems.
				this.maxes[bin] = 0;
				this.DeepSleepEvent.Reset();
				// Raised before the bins are scanned, so a Push landing after the scan sets the
				// event and ends the wait early.
				this.DeepSleep = true;

				// If any bins have stuff in them, then don't even wake up.
				bool busy = false;
				for (int i = this.maxes.Length - 1; i >= 0; --i)
					{
					int j = this.maxes[i];
					if (j > 0)
						{
						busy = true;
						break;
						}
					}

				// No work to do. Let others do all the work.
				if (!busy && this.DeepSleep)
					{
					// The timer system is not busy, wait until it's busy.
					int tcStart = Environment.TickCount;
					// Wakes after at most 5000 ms even when nothing is pushed.
					this.DeepSleepEvent.WaitOne(5000, true);
					int tcWake = Environment.TickCount - tcStart;
					this.DeepSleepTot += tcWake;
					}
				this.DeepSleep	= false;
				Thread.Sleep(2 * Sleep / 3);
				++count;
				}
			}


		}
	}
