/*
 * Walks a wrapped list from its last element to its first. Each enumerator reads the stored list
 * reference, so list changes are visible while enumerating.
 */
using System.Collections;

namespace QUANEVIK.ZALDETOR.Enumerables
{
	public class ReverseOrder : IEnumerable
	{
		#region Fields
		protected IList il;
		#endregion Fields

		public IEnumerator GetEnumerator()
		{
			return new ReverseEnumerator(il);
		}

		public ReverseOrder(IList il)
		{
			this.il = il;
		}

		class ReverseEnumerator : IEnumerator
		{
			private readonly IList il;
			private int curr;

			public ReverseEnumerator(IList il)
			{
				this.il = il;
				// Starts at -1 so that the first MoveNext lands on the last element.
				Reset();
			}

			public object Current
			{
				get
				{
					// curr counts steps back from the end: with Count 3, curr 0 reads index 2 and
					// curr 2 reads index 0.
					return il[il.Count - curr - 1];
				}
			}

			public bool MoveNext()
			{
				return ++curr < il.Count;
			}

			public void Reset()
			{
				curr = -1;
			}
		}


	}
}
