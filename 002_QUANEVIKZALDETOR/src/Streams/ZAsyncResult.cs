using System;
using System.Threading;

namespace QUANEVIK.ZALDETOR.Streams {
	/// <summary>
	/// The IAsyncResult of the library's Begin/End pairs: holds the AsyncDataBase (callback and
	/// state), the inner operation's IAsyncResult and any exception; Complete marks it done,
	/// signals the wait handle and calls ad.callback.
	/// </summary>
	public class ZAsyncResult : IAsyncResult {
		public readonly AsyncDataBase ad;
		private readonly object state;
		public IAsyncResult iarInner;
		public Exception ex;
		/// <summary>Starts true; multi-step operations AND in each step's CompletedSynchronously.</summary>
		public bool CompletedSynchronously_p = true;
		public int dataProcessed;

		private bool isCompleted = false;
		private ManualResetEvent mre = null;

		public ZAsyncResult(AsyncDataBase ad, object state) {
			this.ad = ad;
			this.state = state;
		}

		/// <summary>Completes asynchronously.</summary>
		public void Complete() {
			Complete(false);
		}
		/// <summary>Records the exception (End rethrows it) and completes asynchronously.</summary>
		public void Complete(Exception ex) {
			this.ex = ex;
			Complete(false);
		}
		public void Complete(bool completedSynchronously) {
			lock (this) {
				CompletedSynchronously_p = completedSynchronously;
				isCompleted = true;
				if (mre != null)
					mre.Set();
			}
			if (ad.callback != null)
				ad.callback(this);
		}

		public bool IsCompleted { get { return isCompleted; } }
		public bool CompletedSynchronously { get { return CompletedSynchronously_p; } }
		public object AsyncState { get { return state; } }
		public WaitHandle AsyncWaitHandle {
			get {
				lock (this) {
					if (mre == null)
						mre = new ManualResetEvent(isCompleted);
					return mre;
				}
			}
		}
	}
}
