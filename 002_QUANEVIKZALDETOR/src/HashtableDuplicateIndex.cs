using System;
using System.Collections;
using System.Threading;

namespace QUANEVIK.ZALDETOR {
	/// <summary>
	/// A hashtable holding many values per key: setting hdi[key] = v appends v to the key's list,
	/// and hdi[key] returns that list (an ArrayList), or null for a key never set.
	/// </summary>
	public class HashtableDuplicateIndex {
		/// <summary>
		/// Taken by the indexer, Remove and Clear when Synchronized; callers hold the reader lock
		/// themselves while enumerating Keys or a value list.
		/// </summary>
		public readonly ReaderWriterLock rwl = new ReaderWriterLock();
		public readonly bool Synchronized;
		private readonly Hashtable ht;

		public HashtableDuplicateIndex() : this(0, true) {}
		public HashtableDuplicateIndex(int capacity, bool Synchronized) {
			this.ht = new Hashtable(capacity);
			this.Synchronized = Synchronized;
		}

		public object this[object key] {
			get {
				if (Synchronized) rwl.AcquireReaderLock(Timeout.Infinite);
				try {
					return ht[key];
				} finally {
					if (Synchronized) rwl.ReleaseReaderLock();
				}
			}
			set {
				if (Synchronized) rwl.AcquireWriterLock(Timeout.Infinite);
				try {
					ArrayList al = (ArrayList)ht[key];
					if (al == null) {
						al = new ArrayList(1);
						ht[key] = al;
					}
					al.Add(value);
				} finally {
					if (Synchronized) rwl.ReleaseWriterLock();
				}
			}
		}

		/// <summary>The live key collection.</summary>
		public ICollection Keys {
			get { return ht.Keys; }
		}

		/// <summary>
		/// Removes one occurrence of value under key. The key stays, with an empty list, so a
		/// key once set never reads as null again.
		/// </summary>
		public void Remove(object key, object value) {
			if (Synchronized) rwl.AcquireWriterLock(Timeout.Infinite);
			try {
				ArrayList al = (ArrayList)ht[key];
				if (al != null)
					al.Remove(value);
			} finally {
				if (Synchronized) rwl.ReleaseWriterLock();
			}
		}

		public void Clear() {
			if (Synchronized) rwl.AcquireWriterLock(Timeout.Infinite);
			try {
				ht.Clear();
			} finally {
				if (Synchronized) rwl.ReleaseWriterLock();
			}
		}
	}
}
