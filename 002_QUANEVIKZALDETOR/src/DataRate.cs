/*
 * Measures a throughput rate over a sliding window of tick counts. The window is split into equal
 * bins, and Sample adds each amount into the bin that the current Environment.TickCount maps to.
 * Amt sums the other bins that are still fresh within the window, and Rate and PureRate divide
 * that sum by the window length. When TrackMaxRate is set, each time Sample reuses a stale bin it
 * folds the current Rate into a running maximum.
 */
using System;

namespace QUANEVIK.ZALDETOR
{
	public class DataRate
	{
		public bool TrackMaxRate;
		public static long ItemsPerSecond(long Items, int ticks)
		{
			if (ticks == 0)
				return 0;
			// Converts a per-millisecond count to per second: 50 items over 250 ticks gives
			// 50*1000/250 = 200.
			return Items*1000/ticks;
		}
		private readonly uint tcTimeSpan;
		private readonly uint tcPerBin;
		private Bin[] bins;
		public long AmtTot=0;
		public DataRate(uint tcTimeSpan, uint Bins) : this(tcTimeSpan, Bins, false)
		{
		}
		private long RateMax_p = 0;
		public DataRate(uint tcTimeSpan, uint Bins, bool TrackMaxRate)
		{
			if (Bins < 1)
				throw new Exception("DataRate() There must be at least 1 bin");
			this.TrackMaxRate = TrackMaxRate;
			this.tcTimeSpan = tcTimeSpan;
			// Integer division, so a span of 1000 over 3 bins gives 333 ticks per bin, and a span
			// shorter than the bin count gives 0 and is rejected.
			tcPerBin = tcTimeSpan / Bins;
			if (tcPerBin < 1)
				throw new Exception("DataRate() tcPerBin<1="+tcPerBin);
			// One bin more than requested, because Amt skips the bin currently being filled; for
			// example, 1000 ticks over 4 bins gives 250-tick bins and 5 slots.
			bins = new Bin[Bins+1];
			for (int i=bins.Length-1; i>=0; i--)
				bins[i] = new Bin();
		}

		public void Sample(long Amt)
		{
			int tc = Environment.TickCount;
			Bin bin = GetBin(tc);
			// A bin last touched more than one bin width ago still holds a count from an earlier
			// lap around the array, so it is zeroed before reuse.
			if (bin.tcLast < (tc-tcPerBin))
			{
				bin.Val = 0;
				if (TrackMaxRate)
					RateMax_p = Math.Max(Rate, RateMax_p);
			}
			bin.tcLast = tc;
			bin.Val += Amt;
			AmtTot += Amt;
		}
		private Bin GetBin(int tc)
		{
			// Casting the tick count to uint keeps the index non-negative after TickCount wraps to
			// negative values.
			return bins[((uint)tc/tcPerBin) % bins.Length];
		}

		class Bin
		{
			public int tcLast = 0;
			public long Val = 0;
		}
		
		public long Amt
		{
			get {
				long rv = 0;
				int tc = Environment.TickCount;
				Bin binSkip = GetBin(tc);
				foreach (Bin bin in bins)
				{
					if (bin != binSkip && bin.tcLast >= (tc-tcTimeSpan))
						rv += bin.Val;
				}
				return rv;
			}
		}
		public double PureRate
		{
			get {
				return (double)Amt/tcTimeSpan;
			}
		}
		public long Rate
		{
			get {
				return Amt*1000/tcTimeSpan;
			}
		}

		/// <summary>
		/// This is intended to be less accurate at low data rates, but useful
		/// for a "high rate estimate" for graphics only, nothing that you
		/// actually care about.
		/// </summary>
		public long RateMax
		{
			get {
				if (!TrackMaxRate)
					return -1L;
				return RateMax_p;
			}
		}
	}
}
