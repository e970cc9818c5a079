/*
 * A bounded cache made of Hashtable bins (three by default) that are filled in rotation. Add
 * writes into the current bin until it reaches MaxItems divided by the bin count, then moves to
 * the next bin and clears it, dropping that bin's entries as a group. A ReaderWriterLock lets
 * lookups share access while Add and Remove hold it alone.
 */
using System;
using System.Collections;
using System.Threading;

namespace QUANEVIK.ZALDETOR.Caching
{
    public class CacheBins : ICache
    {
        readonly ReaderWriterLock rwl = new ReaderWriterLock();
        int EntriesPerBin;
        int WriteBin;
        Hashtable[] bins;

        public void Add(object key, object data)
        {
            rwl.AcquireWriterLock(-1);
            Hashtable h = bins[WriteBin];
            Stuff.HashTableAdd(h, key, data);
            // With MaxItems 300 and three bins, each bin takes 100 entries; the 100th Add advances
            // WriteBin and empties the next bin before any later Add lands there.
            if (h.Count >= EntriesPerBin)
            {
                WriteBin++;
                if (WriteBin >= bins.Length) 
                    WriteBin = 0;
                h = bins[WriteBin];
                if (h.Count > 0)
                {
                    h.Clear();
                    System.GC.Collect();   // forcing garbage collection is a considerable performance sink
                }
            }
            rwl.ReleaseWriterLock();
        }

        public void Remove(object key)
        {
            rwl.AcquireWriterLock(-1);
            {
                Hashtable h;
                // A key re-added after a rotation can sit in more than one bin, so it is removed
                // from every bin.
                for (int i = bins.Length - 1; i >= 0; i--)
                {
                    h = bins[i];
                    Stuff.HashTableRemove(h, key);
                }
            }
            rwl.ReleaseWriterLock();
        }

        public bool Find(object key, out object data)
        {
            data = null;
            bool rc = false;
            rwl.AcquireReaderLock(-1);
            {
                Hashtable h;
                // Searches from the current write bin back through older bins and returns the
                // first hit, so the newest copy wins.
                for (int n = 0; n < bins.Length; n++)
                {
                    h = bins[(WriteBin - n + bins.Length) % bins.Length];
                    if (h.ContainsKey(key))
                    {
                        rc = true;
                        data = h[key];
                        break;
                    }
                }
            }
            rwl.ReleaseReaderLock();
            return rc;
        }

        public bool Exists(object key)
        {
            object o;
            return Find(key, out o);
        }


        public CacheBins(int MaxItems)
            : this(MaxItems, new Hashtable[] {
                 new Hashtable(MaxItems/3),
                 new Hashtable(MaxItems/3),
                 new Hashtable(MaxItems/3),
            })
        { }

        public CacheBins(int MaxItems, Hashtable[] bins)
        {
            this.bins = bins;
            // Integer division: a MaxItems below the bin count gives 0, so every Add rotates to
            // the next bin.
            EntriesPerBin = MaxItems / bins.Length;
        }
    }

}
