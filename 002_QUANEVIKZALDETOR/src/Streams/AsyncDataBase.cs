using System;
using System.Threading;

namespace QUANEVIK.ZALDETOR.Streams {
	/// <summary>A data object suitable for the Async pattern</summary>
	public class AsyncDataBase {
		/// <summary>The callback to invoke on completion</summary>
		public readonly AsyncCallback callback;

		/// <summary>And the state</summary>
		public readonly object state;

		///<summary>Tick count when the operation started</summary>
		public int tcStart = Environment.TickCount;

		/// <summary>
		/// -1 is the value of Timeout.Infinite.
		/// </summary>
		public int Timeout = -1;

		///<summary>Constructor</summary>
		///<param name="callback">The function to be called when the operation completes</param>
		public AsyncDataBase(AsyncCallback callback, object state) {
			this.callback = callback;
			this.state = state;
		}
	}

	/// <summary>AsyncDataBase plus the buffer, offset and count of a stream BeginRead/BeginWrite.</summary>
	public class AsyncData : AsyncDataBase {
		public readonly byte[] buffer;
		public readonly int offset;
		public readonly int count;

		public AsyncData(byte[] buffer, int offset, int count, AsyncCallback callback, object state) : base(callback, state) {
			this.buffer = buffer;
			this.offset = offset;
			this.count = count;
		}
	}

	/// <summary>An object to pass back for an Async pattern op</summary>
	/// <remarks>To wrap up optionally selfish types of activity</remarks>
	public class AsyncResultFail : IAsyncResult {
		/// <summary>
		/// This is reported as already completed and never completed synchronously.
		/// </summary>
		protected object AsyncState_p;
		public AsyncResultFail(object AsyncState) {
			this.AsyncState_p = AsyncState;
		}

		///<summary>Pessmistic</summary>
		public virtual bool IsCompleted { get { return true; } }
		public bool CompletedSynchronously { get { return false; } }
		/// <summary>
		/// No wait handle is provided, so callers must check IsCompleted instead of waiting on
		/// this.
		/// </summary>
		public WaitHandle AsyncWaitHandle { get { return null; } }
		public object AsyncState { get { return this.AsyncState_p; } }
	}
}
