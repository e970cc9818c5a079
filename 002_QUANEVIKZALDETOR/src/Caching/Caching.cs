/*
 * Defines cache entries that report whether they have expired, plus a wrapper that puts a
 * reader/writer lock around any ICache. CacheEntryOld always reports old. CacheEntryBase counts as
 * old once its creation tick plus the shared lifetime, 60 seconds by default, lies before the
 * given tick. In Sync, Find and Exists can run together under the reader lock, while Add and
 * Remove each wait for the writer lock without a timeout.
 */
using System;
using System.Threading;
using QUANEVIK;

namespace QUANEVIK.ZALDETOR.Caching {
	public class CacheEntryOld : ICacheEntry {
		public virtual bool IsOld(int tcEnvironment) {return true;}
	}
	public class CacheEntryBase : ICacheEntry {
		public int tcCreated=Environment.TickCount, tcLastSeen=0, Hits=0;
		/// <summary>
		/// For example, an entry created at tick 1000 with the default lifetime is old once
		/// tcEnvironment exceeds 61000.
		/// </summary>
		public virtual bool IsOld(int tcEnvironment) {return tcCreated+tcLifeTime<tcEnvironment;}
		public static int tcLifeTime=60*1000;
	}
	public class Cache {
		public static ICache Synchronized(ICache c) {return new Sync(c);}
		protected class Sync : ICache {
			private ICache c;
			private ReaderWriterLock rwl=new ReaderWriterLock();
			public Sync(ICache c) {this.c=c;}
			public void Add(object key, object data) {
                // A timeout of -1 waits indefinitely for the lock.
                rwl.AcquireWriterLock(-1);
                try {
			        c.Add(key, data);
                } finally {
                    rwl.ReleaseWriterLock();
                }
			}
			public void Remove(object key) {
                rwl.AcquireWriterLock(-1);
                try {
			        c.Remove(key);
                } finally {
                    rwl.ReleaseWriterLock();
                }
			}
			public bool Find(object key, out object data) {
				bool ret=false;
                rwl.AcquireReaderLock(-1);
                try {
			        ret=c.Find(key, out data);
                } finally {
                    rwl.ReleaseReaderLock();
                }
                return ret;
			}
			public bool Exists(object key) {
				bool ret=false;
                rwl.AcquireReaderLock(-1);
                try {
			        ret=c.Exists(key);
                } finally {
                    rwl.ReleaseReaderLock();
                }
                return ret;
			}
		}
	}
}
