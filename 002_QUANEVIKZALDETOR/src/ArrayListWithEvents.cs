/*
 * ArrayList that raises events when items are added through Add or AddRange or removed through
 * Clear; each raises its specific event first, then ItemListChanged. Remove, Insert and the other
 * mutators are not overridden and raise nothing.
 */
using System;
using System.Collections;

namespace QUANEVIK.ZALDETOR
{
	public class ArrayListWithEvents : ArrayList
	{
		public event EventHandler ItemListChanged;
		public event EventHandler ItemsAdded;
		public event EventHandler ItemsRemoved;

		public ArrayListWithEvents()
		{
		}

		protected void FireItemsAdded()
		{
			if (ItemsAdded != null)
			{
				ItemsAdded(this, EventArgs.Empty);
			}
			if (ItemListChanged != null)
			{
				ItemListChanged(this, EventArgs.Empty);
			}
		}

		protected void FireItemsRemoved()
		{
			if (ItemsRemoved != null)
			{
				ItemsRemoved(this, EventArgs.Empty);
			}
			if (ItemListChanged != null)
			{
				ItemListChanged(this, EventArgs.Empty);
			}
		}

		public override int Add(object value)
		{
			int index = base.Add(value);
			FireItemsAdded();
			return index;
		}

		public override void AddRange(ICollection c)
		{
			// Fires once per call, not once per item added.
			base.AddRange(c);
			FireItemsAdded();
		}

		public override void Clear()
		{
			base.Clear();
			FireItemsRemoved();
		}
	}
}
