using System;
using System.Diagnostics;
using System.Collections;

namespace QUANEVIK.ZALDETOR {

	/// <summary> A stack of fixed size
	/// </summary>
	public class Stacky {

		///<summary>Where the actual contents are stashed</summary>
		public readonly object[] os;

		///<summary>Where contents will start next time something is pushed</summary>
		public int first = 0;

		///<summary>Maxium number of elements in Stacky</summary>
		public readonly int max;

		///<summary>Amount that are actually in there</summary>
		private int count = 0;

		///<summary>We compute this here</summary>
		public int Count { get { return this.count; } }

		///<summary>Create a stack holding at most max elements</summary>
		public Stacky(int max) {
			// This is a ring buffer: first is the slot of the oldest item and count items follow
			// it, wrapping at max.
			this.os = new object[max];
			this.max = max;
		}

		///<summary>Retrieve most recently stashed object</summary>
		public object Pop() {
			if (this.count == 0) throw new InvalidOperationException("There is nothing to pop!");
			// The newest item is at (first + count - 1) % max, e.g. max=5, first=3, count=4 gives
			// slot 1; the slot is not cleared.
			return this.os[(this.first + --this.count) % this.max];
		}

		///<summary>Record an object on the stack, losing the oldest one, maybe.
		///<returns>The object that we lost</returns></summary>
		public object Push(object o) {
			object lost = null;
			if (this.count < this.max) {
				// While there is room, the item goes just after the newest one and nothing is
				// lost.
				this.os[(first + this.count++) % this.max] = o;
			}
			else {
				// When full, the oldest slot is overwritten and first moves on one, so the stack
				// keeps the max newest items.
				lost = this.os[this.first];
				this.os[this.first++] = o;
				if (this.first == this.max) this.first = 0;
			}
			return lost;
		}

		///<summary> Get them all.
		///<returns> A new array. </returns>
		///</summary>
		public IList List() {
			return this.List(this.first, this.count);
		}

		///<summary> Get them all.
		///<returns> A new array. </returns>
		///</summary>
		///<param name="F">Starting index</param>
		///<param name="C">Count</param>
		private IList List(int F, int C) {
			object[] os = new object[C];
			try {
				// The copy is split at the end of the array; e.g. max=5, F=3, C=4 copies slots 3,4
				// and then 0,1, oldest first.
				int a = Math.Min(this.max - F, os.Length);
				if (a > 0) Array.Copy(this.os, F, os, 0, a);
				if (F + os.Length > this.max) Array.Copy(this.os, 0, os, a, os.Length - a);
			}
			catch (Exception ex) {
				// On failure the partly filled array is still returned, with the uncopied entries
				// left null.
				DebugMessages.WriteException(ex);
			}
			return os;
		}

		///<summary>Get the last n objects on the stack, but do not change the stack</summary>
		///<param name="n">Number of objects to get</param>
		///<exception cref="ArgumentOutOfRangeException">If n > this.count</exception>
		public IList Peek(int n) {
			if (n > this.count) 
				throw new ArgumentOutOfRangeException("n cannot be > Count");
			// This is the start of the n newest items, e.g. max=5, first=3, count=5, n=2 gives 6,
			// wrapped to 1. A single subtraction is enough because first < max and count - n <=
			// max.
			int i = this.first + (this.count - n);
			if (i >= this.max) i -= max;
			return List(i, n);
		}

		#region Internal tests

		///<summary>Enable to run some internal (debug) tests</summary>
		[Conditional("DEBUG")]
		public static void Test() {
			// The capacity of 53 is much smaller than the 500 operations, so the buffer wraps many
			// times.
			Stacky st = new Stacky(53);
			for (int x = 0; x < 500; ++x) {
				if (1 == Stuff.random.Next(3) && st.Count > 0) 
					st.Pop();
				else
					st.Push(x + 1);
			}
			foreach (object t in st.List()) {
			}
		}
		#endregion
	}
}
