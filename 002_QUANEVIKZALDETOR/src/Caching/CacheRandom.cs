/*
 * A Hashtable cache held near MaxItems. When a new key arrives, it shuffles a copy of the key list
 * and removes the surplus keys at random before setting the entry.
 */
using System;
using System.Collections;

namespace QUANEVIK.ZALDETOR.Caching
{
	public class CacheRandom : ICache
	{
        public int MaxItems;
        protected readonly Hashtable ht;

		public void Add(object key,object data)
		{
            if (!ht.Contains(key))
            {
                // Counts how far the table is over MaxItems before the insert; at exactly MaxItems
                // this is 0, so the table can hold MaxItems+1 entries.
                int extra = ht.Count - MaxItems;
                ArrayList a = new ArrayList(ht.Keys);
                Stuff.ShuffleList(a, Stuff.random);
                while (extra-- > 0)
                    ht.Remove(a[extra]);
            }
			Stuff.HashTableSet(ht,key,data);
		}
		public void Remove(object key)
		{
			Stuff.HashTableRemove(ht,key);
		}
		public bool Find( object key , out object data )
		{
            data = null;
            try
            {
                if (!ht.Contains(key)) return false;
                data = ht[key];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
		}
        public bool Exists(object key)
        {
            return ht.Contains(key);
        }
        public CacheRandom(int MaxItems)
		{
			ht = new Hashtable(MaxItems);
            this.MaxItems = MaxItems;
		}
	}
}
