/*
 * Rewrites query hits so they appear to come from a given address and port, renumbering each hit's
 * file index into a locally reserved block. The mapping from each block back to the sender's
 * indices, servent ID, URNs and caller data is kept as an Item in one shared, bounded cache. Find
 * later resolves a local index to its Item and the remote index, and FindByURN resolves a URN to a
 * local index. Reserve hands out the blocks under a mutex, and rwlCache guards writes to and URN
 * scans of the cache.
 */
using System;
using System.Net;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class DownloadProxy
	{
		public const string Version = "0.1";
		public const int FileIndexMin = (int)0x3fffffff;
		public const int FileIndexMax = (int)0x7fffffff;
		public const int FileIndexInitial = (int)0x3fffffff;
		public static int FileIndexBase = FileIndexInitial;
		public static DbgMutex mIndex = new DbgMutex();
		public class Vs
		{
			public static int MaxCacheItems = 0x8000;
			public static double RecacheThreshold = 0.33;
		}
		public class Timeouts
		{
			public static int GIV = 5000;
		}

		/// <summary>
		/// Returns the start of a block of num consecutive indices. For example, with the base at
		/// 0x3fffffff and num 3, it returns 0x3fffffff and moves the base to 0x40000002; a block
		/// that would pass FileIndexMax restarts at FileIndexInitial.
		/// </summary>
		public static int Reserve(int num)
		{
			mIndex.WaitOne();
			if (FileIndexBase + num > FileIndexMax) FileIndexBase = FileIndexInitial;
			int tmp = FileIndexBase;
			FileIndexBase += num;
			mIndex.ReleaseMutex();
			return tmp;
		}
		private QUANEVIK.ZALDETOR.Stacky cache_p = null;
		protected QUANEVIK.ZALDETOR.Stacky cache
		{
			get
			{
				// Created lazily, so Find and FindByURN treat a null cache_p as an empty cache.
				if (cache_p == null) cache_p = new JBT.Stacky(Vs.MaxCacheItems);
				return cache_p;
			}
		}
		public class Item
		{
			readonly public int tcCreated = Environment.TickCount;
			public bool FileIndexRemoteConseq;
			public int FileIndexRemoteFirst;
			public int FileIndexFirst;
			public int FileIndexCount;
			public object UserData;
			public byte[] ServentID;
			public string[] URNs;
			public bool Match(int FileIndex)
			{
				// The range is half-open: an item with first 100 and count 3 matches 100, 101 and
				// 102.
				return FileIndex >= FileIndexFirst && FileIndex < FileIndexFirst + FileIndexCount;
			}
		}
		public DownloadProxy()
		{
		}
		void Push(Item i)
		{
			rwlCache.AcquireWriterLock(-1);
			cache.Push(i);
			rwlCache.ReleaseWriterLock();
		}
		public static System.Threading.ReaderWriterLock rwlCache = new System.Threading.ReaderWriterLock();
		public Item Find(int FileIndex, out int FileIndexRemote)
		{
			FileIndexRemote = 0;
			if (cache_p == null) return null;
			try
			{
				int first = cache.first;
				int cnt = cache.Count;
				int max = cache.max;
				// Walks the slots from the highest offset down to first, wrapping around max.
				while ((cnt -= 1) >= 0)
				{
					Item i = (Item)cache.os[(first + cnt) % max];
					if (i.Match(FileIndex))
					{
						// With max 0x8000 and a threshold of 0.33, a match found below offset
						// 10813 is pushed again only when the cache holds more than 31744 items.
						if (cnt < max * Vs.RecacheThreshold && cache.Count > (max - 1024)) Push(i);
						// For example, first 100, remote first 7 and index 102 give 9; in a block
						// whose remote indices are not consecutive, only the first index maps, and
						// others leave 0.
						if (i.FileIndexFirst == FileIndex || i.FileIndexRemoteConseq) FileIndexRemote = FileIndex - i.FileIndexFirst + i.FileIndexRemoteFirst;
						return i;
					}
				}
			}
			catch (Exception)
			{
			}
			return null;
		}
		public int FindByURN(string URN)
		{
			int ret = -1;
			if (cache_p == null) return ret;
			rwlCache.AcquireReaderLock(-1);
			foreach (Item i in cache.List())
			{
				int n = Array.IndexOf(i.URNs, URN);
				// When several items hold the URN, the last one listed wins.
				if (n >= 0) ret = i.FileIndexFirst + n;
			}
			rwlCache.ReleaseReaderLock();
			return ret;
		}
		public QueryHit Transform(QueryHit qh, System.Net.IPAddress Addr, int Port, object UserData, bool Force)
		{
			QueryHit qhProxy = null;
			try
			{
				QHDTrailer qhdt = qh.Trailer;
				// Unless forced, only hits whose push flag is True are proxied; others come back
				// unchanged.
				if (!Force && qhdt.OpenDataFlagPush != JBT.Ternary.True) return qh;
				Item item = new Item();
				qhProxy = new QueryHit(Raw.Xerox(qh.GetRawData()));
				qhdt = qhProxy.Trailer;
				qhdt.OpenDataFlagProxied = JBT.Ternary.True;
				qhdt.OpenDataFlagPush = JBT.Ternary.Indifferent;
				QueryHit.Result[] hits = qhProxy.GetHits();
				item.FileIndexCount = hits.Length;
				item.FileIndexFirst = Reserve(hits.Length);
				item.UserData = UserData;
				item.ServentID = Raw.Xerox(qhProxy.ServentId);
				item.FileIndexRemoteFirst = hits[0].FileIndex;
				item.FileIndexRemoteConseq = true;
				item.URNs = new string[hits.Length];
				for (int i = 0; i < hits.Length; i++)
				{
					QueryHit.Result hit = (QueryHit.Result)hits[i];
					// One gap in the sender's numbering marks the whole block as not consecutive.
					if (hit.FileIndex != i + item.FileIndexRemoteFirst) item.FileIndexRemoteConseq = false;
					hit.FileIndex = item.FileIndexFirst + i;
					Extensions.IExtension urn = Extensions.ExtensionBase.Find(hit.Extensions, Extensions.ExtensionID.Vs.Bitzi.URN);
					if (urn != null) item.URNs[i] = urn.DataAsString(null);
				}
				qhProxy.Port = (ushort)Port;
				qhProxy.Addr = Addr;
				Push(item);
			}
			catch (Exception ex)
			{
				QUANEVIK.ZALDETOR.DebugMessages.WriteException(ex);
				// On any failure, including a hit with no results, the original hit is returned.
				qhProxy = qh;
			}
			return qhProxy;
		}
	}
}
