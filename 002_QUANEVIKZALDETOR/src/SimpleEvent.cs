using System;
using System.Runtime.CompilerServices;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Simple event raising.
	/// </summary>
	public class SimpleEvent
	{
		public delegate void SimpleEventHandler(object sender, SimpleEventArgs e);
		private SimpleEventHandler simpleEventHandler;
		public event SimpleEventHandler OnSimpleEventHandler
		{
			// Synchronized locks on this instance, so add and remove never interleave.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				simpleEventHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				simpleEventHandler -= value;
			}
		}

		/// <summary>
		/// Handler exceptions are swallowed, and a throwing handler also stops the remaining
		/// handlers in the invocation list.
		/// </summary>
		public void NotifySimpleEvent(Object sender, object state){
			if (null != simpleEventHandler){
				try
				{
					simpleEventHandler(sender, new SimpleEventArgs(state));
				}
				catch(Exception)
				{
				}
			}
		}

		/// <summary>
		/// Convenient for subscribers, since they can root around this to determine the source of the event.
		/// </summary>
		public class SimpleEventArgs : EventArgs
		{
			public object state;
			public SimpleEventArgs(object state)
			{
				this.state = state;
			}
		}
	}
}
