/*
 * Records which address and port reported each URN in query hits, and counts those records per
 * URN. Add writes one DataTable row per result under a writer lock and stores an address/port pair
 * keyed by the URN string in a second index. Count filters the table under a reader lock.
 */
using System;
using System.Data;
using System.Threading;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	using QUANEVIK.Servent.Extensions;

	public class URNCache
	{
		public URNCache()
		{
			dt = new DataTable("URNCache");

			dt.Columns.AddRange(new DataColumn [] {
				new DataColumn("hash", typeof(int)),
				new DataColumn("urn",  typeof(string)),
				new DataColumn("ip",   typeof(long)),
				new DataColumn("port", typeof(int)),
				new DataColumn("tc",   typeof(int))
			});
		}

		private HashtableDuplicateIndex	hdi = new HashtableDuplicateIndex(16384, true);

		private readonly DataTable			dt;
		private readonly ReaderWriterLock	rwl = new ReaderWriterLock();

		/// <summary>
		/// XORs the three hash codes, so equal parts cancel: address 5 and port 5 both hash to 5,
		/// leaving only the URN's hash.
		/// </summary>
		private static int Hash(long Addr, int Port, string urn)
		{
			int iHash =	Addr.GetHashCode() ^
						Port.GetHashCode() ^
						 urn.GetHashCode();

			return iHash;
		}

		public void Add(QueryHit qh)
		{
			rwl.AcquireWriterLock(-1);
			try
			{
				long Addr = qh.AddrRaw;
				int  Port = qh.Port;
				// One tick count is taken per hit, so every row from that hit carries the same
				// stamp.
				int  tc   = Environment.TickCount;

				foreach (QueryHit.Result r in qh.GetHits())
				{
					ExtensionDataURN edu = r.URN;

					// Skips a result that has no URN, so results after it are
					// still recorded.
					if (null == edu)
						continue;
					string s	= edu.Persist();
					int    iH	= Hash(Addr, Port, s);	

					// The table has no primary key, so each call appends a new row even for a
					// repeated URN; true accepts the change at once.
					dt.LoadDataRow(new object [] {
						iH, s, Addr, Port, tc},
						true);

					hdi[s] = new Stuff.Pair(Addr,Port);
				}
			}
			catch(Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
			finally
			{
				rwl.ReleaseWriterLock();
			}

		}

		public int Count(ExtensionDataURN urn)
		{
			string s     = urn.Persist();

			// Doubling apostrophes keeps the URN inside the filter literal, e.g. a'b becomes
			// urn='a''b'.
			string query = String.Format("{0}='{1}'", "urn", null == s ? s : s.Replace("'", "''"));

			rwl.AcquireReaderLock(-1);
			try
			{
				return dt.Select(query).Length;
			}
			catch(Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
			finally
			{
				rwl.ReleaseReaderLock();
			}

			// Reached only when Select throws; the index entry for the URN then supplies the
			// count.
			System.Collections.ICollection ic = (System.Collections.ICollection) hdi[s];
			if (null != ic)
				return ic.Count;
			return 0;
		}
	}
}
