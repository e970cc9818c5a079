namespace QUANEVIK.Servent.TransferStuff
{
	using System;
	using System.Collections;
	using QUANEVIK.ZALDETOR;

	/// <summary>
	/// summary comment
	/// </summary>
	public class ResearchManager
	{
		/// <summary>
		/// summary comment
		/// </summary>
		public class Vs
		{
			/// <summary>
			/// summary comment
			/// </summary>
			public static int TicksNormalSubsequent = 2 * 60 * 60 * 1000;
			/// <summary>
			/// summary comment
			/// </summary>
			public static int TicksNormalInitial =     7 * 60 * 1000;
			/// <summary>
			/// summary comment
			/// </summary>
			public static int TicksBadSubsequent =                  30 * 60 * 1000;
			/// <summary>
			/// summary comment
			/// </summary>
			public static int TicksBadInitial =                      2 * 60 * 1000;
			/// <summary>
			/// summary comment
			/// </summary>
			public class NewConnection
			{
				/// <summary>
				/// summary comment
				/// </summary>
				public static byte QueryTTL = DescriptorHeader.TTLInitial;
				/// <summary>
				/// summary comment
				/// </summary>
				public static int TicksBeforeQueryTooOld = 3 * 60 * 1000; /*  3 minutes */
			}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		public class ComparerQueryFilter : IComparer
		{
			private static IComparer s_c;
			/// <summary>
			/// summary comment
			/// </summary>
			/// <returns></returns>
			public static IComparer Comparer()
			{
				if (null == s_c)
				{
					s_c = new ResearchManager.ComparerQueryFilter();
				}
				return(s_c);
			}
			/// <summary>
			/// summary comment
			/// </summary>
			public ComparerQueryFilter()
			{
			}
			/// <summary>
			/// summary comment
			/// </summary>
			/// <param name="o1"></param>
			/// <param name="o2"></param>
			/// <returns></returns>
			public int Compare(object o1, object o2)
			{
				QueryFilter a = (QueryFilter)o1;
				QueryFilter b = (QueryFilter)o2;
				// Ascending by hit count, so the filter with the fewest hits sorts first.
				return(a.Hits - b.Hits);
			}
		}
		protected readonly TransferList transfers;
		/// <summary>
		/// Re-search frequently.  This value is initialized when the class is defined and is never reinitialized (intentionally).
		/// </summary>
		private static readonly int tcNever = Environment.TickCount;
		protected readonly ServentManager sm;
		/// <summary>
		/// summary comment
		/// </summary>
		/// <param name="sm"></param>
		/// <param name="transfers"></param>
		public ResearchManager(ServentManager sm, TransferList transfers)
		{
			this.sm = sm;
			this.transfers = transfers;
			foreach (IServent servent in sm.servents)
			{
				ServentBase sb = servent as ServentBase;
				if (sb != null)
					sb.ConnectionStateChangedEvent.OnSimpleEventHandler += new SimpleEvent.SimpleEventHandler(this.ConnectionStateChange);
			}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ConnectionStateChange(object sender, SimpleEvent.SimpleEventArgs e)
		{
			ConnectionGnutellaGnet cgg = e.state as ConnectionGnutellaGnet;
			// Reacts only to newly active Gnutella connections when filters exist.
			if (null == cgg || !cgg.ActiveConnection || sm.queryFilters.activefilters.Count == 0)
				return;
			ArrayList alqf = new ArrayList(sm.queryFilters.activefilters);
			int tcNow = Environment.TickCount;
			/* Remove old ones */
			QueryFilter q;
			for (int i = alqf.Count - 1; i >= 0; i--)
			{
				q = (QueryFilter)alqf[i];
				// Filters not watched within the last 3 minutes are not resent on a new
				// connection.
				if (tcNow - q.tcLastWatch > Vs.NewConnection.TicksBeforeQueryTooOld)
					alqf.RemoveAt(i);
			}
			if (alqf.Count == 0)
				return;				
			alqf.Sort(ResearchManager.ComparerQueryFilter.Comparer());

			q = (QueryFilter)alqf[0];
			Query query = q.q;
			// Only the single least-hit filter is sent, reusing its last descriptor id.
			cgg.SendData(query.GenerateHeader(q.DescriptorIDLast, Vs.NewConnection.QueryTTL), query);
			DebugMessages.WriteLine(string.Format("ResearchManager::ConnectionStateChange Conn={0} Hits={1} Name={2}", cgg.ID, q.Hits, q.FriendlyName));
		}
		/// <summary>
		/// summary comment
		/// </summary>
		public void Go()
		{
			try
			{
				int tcNow = Environment.TickCount;
				// Nothing is re-searched within the first 2 minutes after startup.
				if (tcNow - tcNever < Vs.TicksBadInitial)
					return;
				foreach (Transfer t in this.transfers.Transfers)
				{
					if (t.state == Transfer.State.Pending)
					{
						// Elapsed time is measured from the most recent search time, or from
						// startup when a transfer was never re-searched.
						int tc = t.ResearchTimes.Count == 0 ? tcNever : (int)t.ResearchTimes.Peek();
						// Subtraction keeps working across TickCount wraparound as long as the gap
						// stays under about 24.8 days.
						tc = tcNow - tc;
						bool b;
						// Transfers with good sources wait 7 minutes first, then 2 hours; others
						// wait 2 minutes, then 30 minutes.
						if (t.ResearchTimes.Count > 0)
							b = t.ResearchGoodSources ? tc > Vs.TicksNormalSubsequent : tc > Vs.TicksBadSubsequent;
						else
							b = t.ResearchGoodSources ? tc > Vs.TicksNormalInitial : tc > Vs.TicksBadInitial;
						if (b)
						{
							DebugMessages.WriteBlock("Researching...", t);
							t.ResearchNow(this.sm);
						}
					}
				}
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}
	}
}
