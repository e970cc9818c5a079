using System;
using System.Collections;
using System.Security;
using System.Text;

namespace QUANEVIK.ZALDETOR {
	/// <summary>
	/// Named counters keyed by any object. A Stats with a Parent forwards every increment to it,
	/// so per-instance counters also add up in a shared one. Enumerates DictionaryEntry items
	/// whose Value is a Stats.Stat; safe for increments from many threads.
	/// </summary>
	public class Stats : IEnumerable {
		public class Vs {
			/// <summary>Global debugging counters.</summary>
			public static Stats statsDebug = new Stats(null, "Debug");
		}

		/// <summary>One counter.</summary>
		public class Stat {
			public readonly object Key;
			public readonly string Name;
			public long Val;
			/// <summary>Tick count of the last change; 0 if never changed.</summary>
			public int tcLastModified;

			public Stat(object Key) {
				this.Key = Key;
				this.Name = Key == null ? "" : Key.ToString();
			}
		}

		private readonly Hashtable ht = new Hashtable();
		public Stats Parent;
		public readonly string Name;

		public Stats() : this(null, null) {}
		public Stats(Stats Parent) : this(Parent, null) {}
		public Stats(Stats Parent, string Name) {
			this.Parent = Parent;
			this.Name = Name;
		}

		private static readonly Stats blackhole = new Blackhole();
		/// <summary>A shared Stats that keeps nothing.</summary>
		public static Stats InstanceOfBlackhole() {
			return blackhole;
		}
		private sealed class Blackhole : Stats {
			public override long Increment(object key, long amount, int tcNow) { return 0; }
			public override void Set(object key, long val) {}
		}

		public long Increment(object key) {
			return Increment(key, 1L, Environment.TickCount);
		}
		public long Increment(object key, long amount) {
			return Increment(key, amount, Environment.TickCount);
		}
		/// <summary>Adds amount (also to the Parent) and returns this counter's new value.</summary>
		public virtual long Increment(object key, long amount, int tcNow) {
			long ret;
			lock (ht) {
				Stat s = (Stat)ht[key];
				if (s == null) {
					s = new Stat(key);
					ht[key] = s;
				}
				s.Val += amount;
				s.tcLastModified = tcNow;
				ret = s.Val;
			}
			Stats p = Parent;
			if (p != null)
				p.Increment(key, amount, tcNow);
			return ret;
		}

		/// <summary>Sets a counter in this Stats only; the Parent is left alone.</summary>
		public virtual void Set(object key, long val) {
			lock (ht) {
				Stat s = (Stat)ht[key];
				if (s == null) {
					s = new Stat(key);
					ht[key] = s;
				}
				s.Val = val;
				s.tcLastModified = Environment.TickCount;
			}
		}

		/// <summary>
		/// The counter for key; a missing key gives a detached Stat with Val 0 and
		/// tcLastModified 0.
		/// </summary>
		public Stat Get(object key) {
			lock (ht) {
				Stat s = (Stat)ht[key];
				return s != null ? s : new Stat(key);
			}
		}
		public long GetVal(object key) {
			return GetVal(key, 0);
		}
		public long GetVal(object key, long dflt) {
			lock (ht) {
				Stat s = (Stat)ht[key];
				return s != null ? s.Val : dflt;
			}
		}

		/// <summary>The counter with the highest value, or null if there are none.</summary>
		public Stat FindMax() {
			Stat max = null;
			lock (ht) {
				foreach (Stat s in ht.Values) {
					if (max == null || s.Val > max.Val)
						max = s;
				}
			}
			return max;
		}

		public int Count {
			get { lock (ht) return ht.Count; }
		}

		/// <summary>A snapshot of the Stat objects.</summary>
		public ICollection Values {
			get { lock (ht) return new ArrayList(ht.Values); }
		}

		/// <summary>Empties this Stats only.</summary>
		public void Clear() {
			lock (ht) ht.Clear();
		}

		/// <summary>Enumerates a snapshot of DictionaryEntry(key, Stat).</summary>
		public IEnumerator GetEnumerator() {
			ArrayList al;
			lock (ht) {
				al = new ArrayList(ht.Count);
				foreach (DictionaryEntry de in ht)
					al.Add(de);
			}
			return al.GetEnumerator();
		}

		/// <summary>One line per counter, sorted by name.</summary>
		public override string ToString() {
			ArrayList al = new ArrayList(Values);
			al.Sort(new StatNameComparer());
			StringBuilder sb = new StringBuilder();
			sb.Append("<Stats");
			if (Name != null)
				sb.AppendFormat(" Name=\"{0}\"", SecurityElement.Escape(Name));
			sb.AppendFormat(" Count=\"{0}\">\n", al.Count);
			foreach (Stat s in al)
				sb.AppendFormat("\t<Stat Name=\"{0}\" Val=\"{1}\"/>\n", SecurityElement.Escape(s.Name), s.Val);
			sb.Append("</Stats>");
			return sb.ToString();
		}
		private class StatNameComparer : IComparer {
			public int Compare(object o1, object o2) {
				return string.CompareOrdinal(((Stat)o1).Name, ((Stat)o2).Name);
			}
		}
	}
}
