using System;
using System.Collections;
using System.Threading;

namespace QUANEVIK.ZALDETOR {
	/// <summary>
	/// A throttled work queue: queued items run on the thread pool, at most MaxSimultaneous at a
	/// time. An item holds its slot until its callback returns (FinishOnReturn) or, for an item
	/// that starts an asynchronous operation, until that operation's completion calls Finish().
	/// </summary>
	public class InvokeQueueAsyncCall {
		public class Vs {
			/// <summary>Shared queue for Dns.BeginResolve calls; their callbacks call Finish.</summary>
			public static InvokeQueueAsyncCall iqacDns = new InvokeQueueAsyncCall();
		}

		public readonly Stats stats = new Stats();
		public readonly int MaxSimultaneous;

		private readonly Queue queue = new Queue();
		/// <summary>Slots in use.</summary>
		private int running = 0;
		/// <summary>Started items that are not FinishOnReturn and still wait for their Finish.</summary>
		private int finishesOwed = 0;
		private readonly WaitCallback wcRun;

		private class Item {
			public readonly WaitCallback wc;
			public readonly object state;
			public readonly bool FinishOnReturn;
			public Item(WaitCallback wc, object state, bool FinishOnReturn) {
				this.wc = wc;
				this.state = state;
				this.FinishOnReturn = FinishOnReturn;
			}
		}

		public InvokeQueueAsyncCall() : this(4) {}
		public InvokeQueueAsyncCall(int MaxSimultaneous) {
			this.MaxSimultaneous = MaxSimultaneous;
			this.wcRun = new WaitCallback(Run);
		}

		/// <param name="FinishOnReturn">
		/// true: the slot is freed when wc returns (work done synchronously); a later Finish()
		/// for it finds nothing owed and does nothing. false: wc starts an asynchronous operation
		/// whose completion must call Finish(); if wc throws, the slot is freed then.
		/// </param>
		public void QueueUserWorkItem(WaitCallback wc, object state, bool FinishOnReturn) {
			lock (queue) queue.Enqueue(new Item(wc, state, FinishOnReturn));
			stats.Increment("Queued");
			Pump();
		}

		/// <summary>
		/// Queues a call of methodName on target (null for a static method of t), e.g.
		/// Dns.BeginResolve; the call's completion must call Finish().
		/// </summary>
		public void QueueCall(object target, Type t, string methodName, params object[] args) {
			QueueUserWorkItem(wcCall, new object[] {target, t, methodName, args}, false);
		}
		private static readonly WaitCallback wcCall = new WaitCallback(Call);
		private static void Call(object o) {
			object[] a = (object[])o;
			Invoke.RunWithParams(a[0], (Type)a[1], (string)a[2], (object[])a[3]);
		}

		/// <summary>An asynchronous operation started by an item has completed: free its slot.</summary>
		public void Finish() {
			lock (queue) {
				if (finishesOwed == 0) {
					stats.Increment("Finish Unmatched");
					return;
				}
				finishesOwed--;
				running--;
			}
			stats.Increment("Finished");
			Pump();
		}

		/// <summary>Drops the items that have not started yet.</summary>
		public void FlushQueue() {
			int n;
			lock (queue) {
				n = queue.Count;
				queue.Clear();
			}
			stats.Increment("Flushed", n);
		}

		private void Pump() {
			while (true) {
				Item item;
				lock (queue) {
					if (running >= MaxSimultaneous || queue.Count == 0)
						return;
					item = (Item)queue.Dequeue();
					running++;
					if (!item.FinishOnReturn)
						finishesOwed++;
				}
				ThreadPool.QueueUserWorkItem(wcRun, item);
			}
		}

		private void Run(object o) {
			Item item = (Item)o;
			bool release = item.FinishOnReturn;
			stats.Increment("Started");
			try {
				item.wc(item.state);
			} catch (Exception e) {
				stats.Increment("Exceptions");
				DebugMessages.WriteException(e);
				// The asynchronous operation has most likely not started, so no Finish will come.
				if (!release) {
					lock (queue) {
						if (finishesOwed > 0) {
							finishesOwed--;
							release = true;
						}
					}
				}
			}
			if (release) {
				lock (queue) running--;
				Pump();
			}
		}
	}
}
