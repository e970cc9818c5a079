/*
 * Holds every registered QueryFilter and routes each incoming query-hit packet to the active ones.
 * Add, Remove and QueryFilter.WatchDescriptorID call UpdateCache, which under the writer lock
 * builds a fresh list of unpaused filters and a merged table of their watched descriptor IDs, then
 * swaps both fields in. NewQueryHit copies both references under the reader lock, releases the
 * lock and works on that snapshot. Only packets whose descriptor ID is in the merged table are
 * expanded into results, which are then filtered by each QueryFilter and reported through that
 * filter's eventHit.
 */
using System;
using System.Collections;
using System.Threading;

using jbt=QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{	
	public class QueryFilterList
	{
		public class Vs
		{
			public static jbt.Stats stats = new jbt.Stats();

			/// <summary>
			/// The per-packet counters in NewQueryHit are written only when this is set.
			/// </summary>
			public static bool RecordStats = false;
		}

		protected ReaderWriterLock rwl		= new ReaderWriterLock();
		protected Hashtable htDescriptorIDs	= DescriptorId.CreateHashtable();
		protected Hashtable filters			= new Hashtable();

		internal ICollection activefilters	= new ArrayList();
		
		public QueryFilterList()
		{

		}

		public void Add(QueryFilter f)
		{
			// ReaderWriterLock lets the owning thread take the writer lock again, so the nested
			// acquire in UpdateCache does not block.
			rwl.AcquireWriterLock(-1);
			jbt.Stuff.HashTableAdd(filters, f, true);
			if(!f.Pause)
			{
				UpdateCache();
			}
			rwl.ReleaseWriterLock();
		}

		public void Remove(QueryFilter f)
		{
			rwl.AcquireWriterLock(-1);
			jbt.Stuff.HashTableRemove(filters, f);
			UpdateCache();
			rwl.ReleaseWriterLock();
		}

		internal void UpdateCache()
		{
			rwl.AcquireWriterLock(-1);
			try
			{
				// New objects are built each time instead of mutating the old ones, so snapshots
				// already taken by NewQueryHit stay unchanged while they are iterated.
				Hashtable htDescriptorIDsTemp = DescriptorId.CreateHashtable();
				
				ArrayList	actives = new ArrayList();
				try
				{
					foreach(QueryFilter f2 in filters.Keys)
					{
						if(!f2.Pause)
						{
							actives.Add(f2);
							jbt.Stuff.HashTableMerge(htDescriptorIDsTemp, f2.htDescriptorIDs);
						}
					}
				}
				catch(Exception ex)
				{
					jbt.DebugMessages.WriteException(ex);
				}

				activefilters = actives;
				htDescriptorIDs = htDescriptorIDsTemp;
			}
			catch(Exception ex)
			{
				jbt.DebugMessages.WriteException(ex);
			}

			rwl.ReleaseWriterLock();
		}

		public void NewQueryHit(DescriptorHeader dh, QueryHit qh)
		{
			// Read without the lock, as a quick exit when no filter is registered.
			if(filters.Count == 0)
			{
				return;
			}
			
			QueryFilterList.Vs.stats.Increment("Packets seen", 1);

			rwl.AcquireReaderLock(-1);
			ICollection copyFilters = activefilters;
			Hashtable copyDescriptorIDsHash = htDescriptorIDs;
			rwl.ReleaseReaderLock();

			try
			{
				ICollection results = null;

				bool active = false;

				// A packet that does not answer a watched descriptor ID is dropped here without
				// its results being parsed.
				if((bool)jbt.Stuff.HashTableFind(copyDescriptorIDsHash, dh.DescriptorIDBasePtr, false))
				{
					results = qh.GetHits();
					active = true;
				}
					
				if(results == null)
				{
					return;
				}

				foreach(QueryFilter f in copyFilters)
				{
					if(f.IsMatch(dh, qh))
					{
						ArrayList finalResults = null;
						foreach(QueryHit.Result res in results)
						{
							if(f.IsMatch(dh, res))
							{
								if(finalResults == null)
								{
									finalResults = new ArrayList(results.Count);
								}
								finalResults.Add(res);
							}
						}
						
						if(finalResults != null)
						{
							// Hits counts accepted results, not packets: a packet with 5 results
							// of which 2 pass adds 2.
							f.Hits += finalResults.Count;
							NotifyHits(new QueryFilter.HitInfo(f, dh, qh, finalResults));					
						}

						if(QueryFilterList.Vs.RecordStats)
						{
							int tc = Environment.TickCount;
							int hits = finalResults == null ? 0 : finalResults.Count;
							if(active)
							{
								QueryFilterList.Vs.stats.Increment("Active Packets", 1, tc);
								QueryFilterList.Vs.stats.Increment("Active Potential", results.Count, tc);
								QueryFilterList.Vs.stats.Increment("Active Hits", hits, tc);
							}
							else
							{
								QueryFilterList.Vs.stats.Increment("Passive Packets", 1, tc);
								QueryFilterList.Vs.stats.Increment("Passive Potential", results.Count, tc);
								QueryFilterList.Vs.stats.Increment("Passive Hits", hits, tc);
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				jbt.DebugMessages.WriteException(ex);
			}
		} // end method NewQueryHit


		protected void NotifyHits(QueryFilter.HitInfo hi)
		{
			hi.f.eventHit.NotifySimpleEvent(hi.f, hi);
		}
	
	} // end class QueryFilterList

} // end namespace QUANEVIK.Servent 
