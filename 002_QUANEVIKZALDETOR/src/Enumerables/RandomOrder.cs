/*
 * Enumerates an IList in shuffled order. Each GetEnumerator call builds a fresh index permutation,
 * and the nested enumerator yields the items at its first entries positions, so an entries value
 * below the list's count gives a random subset.
 */
using System;
using System.Collections;

namespace QUANEVIK.ZALDETOR.Enumerables
{
	public class RandomOrder : IEnumerable
	{
		#region RandomEnumerator
		private class RandomEnumerator : IEnumerator
		{
			private readonly IList il;
			private readonly int[]	Indicees;
			private readonly int entries;

			private int curr;

			public RandomEnumerator( IList il, int[] Indicees, int entries )
			{
				this.il = il;
				this.Indicees = Indicees;
				this.entries = entries;
				Reset();
			}

			public object Current { get{ return il[Indicees[curr]]; }}
			/// <summary>
			/// Current is only meaningful after MoveNext has returned true; Reset puts curr back
			/// before the first index.
			/// </summary>
			public bool MoveNext() { return ++curr < entries; }

			public void Reset() { curr = -1; }
		}
		#endregion RandomEnumerator

		public static int[] RandomIndicees( int Count ) { return RandomIndicees( Count, 0 ); }
		public static int[] RandomIndicees( int Count, int first )
		{
			int[] iarr = new int[Count];
			// Fills first, first+1 and so on before the shuffle call; for example Count 3 and
			// first 5 give {5, 6, 7}.
			for( int i = 0; i < Count; i++ ) { iarr[i] = first + i; }
			// Randomize array element order.  One can remove this line for sequential increasing order
			Stuff.ShuffleList( iarr, null );

			return iarr;
		}

		public IEnumerator GetEnumerator() { return new RandomEnumerator( il, RandomIndicees( il.Count ), entries ); }

		protected IList il;
		protected int entries;
		public RandomOrder( IList il ) : this( il, il.Count ){}
		public RandomOrder( IList il, int entries )
		{
			this.entries = entries;
			this.il = il;
		}

	}
}
