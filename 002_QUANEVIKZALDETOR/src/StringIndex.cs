using System;
using System.Collections;
using System.Text;
using System.Threading;

namespace QUANEVIK.ZALDETOR {
	/// <summary>An index object intended to work only by keys</summary>
	/// <remarks>
	/// #1: Multiple key values are accommodated.
	/// Suppose you have something that looks like a string, that has a name and a
	/// value.  For each word in the, say, the name, you can make a pointer to it.  This
	/// index object will do that, building an index dynamically.
	/// #2: One key, many values
	/// </remarks>
	public class StringIndex {

		private HashtableDuplicateIndex hdi = new HashtableDuplicateIndex();
		public string name;
		private readonly int minlen;
		
		///<summary>Create an empty index</summary>
		///<param name="name">For debugging, an identifier for the string index</param>
		///<param name="minlen">If not 0, then min length of substring to be indexed</param>
		public StringIndex(string name, int minlen) {
			this.name = name;
			this.minlen = minlen;
		}

		///<summary>Get a list of all values with that key</summary>
		public IList Find(string token) {
			return (IList) hdi[token];
		}

		/// <summary>
		/// Every element of keys must be a string, or the cast in foreach throws.
		/// </summary>
		public void AddRange(ICollection keys, object val) {
			foreach (string s in keys) this.Add(s, val);
		}

		///<summary>Add a key with a value</summary>
		///<exception cref="ArgumentNullException">If any key is null</exception>
		///<param name="key">Key to add</param>
		///<param name="val">Value to add</param>
		public void Add(string key, object val) {
			int i, j, k;
			int keylen = key.Length;
			int noops = 0;

			//if minlen is 0, must be long enough to be the full word
			for (i = minlen == 0 ? key.Length : minlen; i <= keylen; ++i) {
				j = i;
				k = 0;
				while (j <= keylen) {
					string prefix = (i == 0) ? key : key.Substring(k, i);

					this.hdi[prefix] = val;  //a list of them all
					++noops;
					if (i == 0) break;  //only add the one that is the full length
					++j;
					++k;
				}
			}
		}

		///<summary>Get all keys</summary>
		///<returns>An IList, not an enumerator</returns>
		public ICollection WordKeys {
			get {
				// The keys are copied under the reader lock, so callers can enumerate the result
				// without holding the lock.
				this.hdi.rwl.AcquireReaderLock(Timeout.Infinite);  
				ArrayList A = new ArrayList(this.hdi.Keys);        
				this.hdi.rwl.ReleaseReaderLock();                  
				return A;
			}
		}

		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("<StringIndex name=\"{0}\" minlen=\"{1}\">\n", this.name, this.minlen);
			try {
				IList L;
				// The keys are enumerated without the lock. If the index changes during
				// enumeration, the catch below stops the output early but the closing tag is still
				// added.
				foreach (string key in this.hdi.Keys) {
					L = (IList) this.hdi[key];
					sb.AppendFormat("\t<Key key==\"{0}\" values=\"{1}\">\n", key, L.Count);
					foreach (object o in L) {
						sb.Append("\t\t<Value>\n");
						sb.Append(Format.Indent(o, "\t\t\t"));
						sb.Append("\n\t\t</Value>\n");
					}
					sb.Append("\t</Key>\n");
				}
			}
			catch (InvalidOperationException) {
			}
			sb.Append("</StringIndex>\n");
			return sb.ToString();
		}
	}
}
