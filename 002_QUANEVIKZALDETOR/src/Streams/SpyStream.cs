/*
 * Wraps another stream and forwards calls to it, keeping running totals of bytes read and written
 * and optionally writing a debug line for each read or write. Reads are counted from what the
 * inner stream reports back, in Read or EndRead. Writes are counted from the requested count, in
 * Write or at BeginWrite.
 */
using System;
using System.IO;

namespace QUANEVIK.ZALDETOR.Streams {

	/// <summary>A stream wrapper that counts, and optionally traces, the bytes
	/// read and written through it.</summary>
	/// <remarks>SpyStream is meant to be the base class for more specific targeted streams.</remarks>
	public class SpyStream : Stream {
		/// <summary>
		/// Static switches, so turning tracing on or off affects every SpyStream at once.
		/// </summary>
		public class Vs {
			public static bool TraceReads = false;
			public static bool TraceWrites = false;
		}

		protected readonly Stream st;
		public string Name;
		protected long BytesRead_p = 0;
		protected long BytesWritten_p = 0;

		public SpyStream(Stream st) {
			this.st = st;
		}

		// Trivialities
		public override bool CanRead { get { return st.CanRead; } }
		public override bool CanWrite { get { return st.CanWrite; } }
		public override bool CanSeek { get { return st.CanSeek; } }
		public override long Length { get { return st.Length; } }
		public override long Position { get { return st.Position; } set { st.Position = value; } }
		public override void Flush() { st.Flush(); }
		public override long Seek(long offset, SeekOrigin origin) { return st.Seek(offset, origin); }
		public override void SetLength(long value) { st.SetLength(value); }
		/// <summary>
		/// Closing the wrapper also closes the wrapped stream.
		/// </summary>
		public override void Close() { base.Close(); st.Close(); }

		// Read operations, take note...
		public override int Read(byte[] buffer, int offset, int count) {
			int n = st.Read(buffer, offset, count);
			if (Vs.TraceReads) DebugMessages.WriteLine(string.Format("SpyStream {0} read {1} bytes", Name, n));
			// Only a positive result is added, so end of stream (0) leaves the total unchanged.
			if (n > 0) BytesRead_p += n;
			return n;
		}
		/// <summary>
		/// Nothing is counted here; the byte count is known only when EndRead returns it.
		/// </summary>
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) { 
			return st.BeginRead(buffer, offset, count, callback, state); 
		}
		public override int EndRead(IAsyncResult asyncResult) { 
			int n = st.EndRead(asyncResult);
			if (Vs.TraceReads) DebugMessages.WriteLine(string.Format("SpyStream {0} read {1} bytes", Name, n));
			if (n > 0) BytesRead_p += n;
			return n;
		}

		// Write operations, take note...
		public override void Write(byte[] buffer, int offset, int count) {
			if (Vs.TraceWrites) DebugMessages.WriteLine(string.Format("SpyStream {0} writing {1} bytes", Name, count));
			st.Write(buffer, offset, count);
			// Counted after the inner write returns, so a write that throws is not added.
			BytesWritten_p += count;
		}
		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state) { 
			if (Vs.TraceWrites) DebugMessages.WriteLine(string.Format("SpyStream {0} writing {1} bytes", Name, count));
			IAsyncResult m = st.BeginWrite(buffer, offset, count, callback, state); 
			// Counted as soon as the write is started, before it has completed.
			BytesWritten_p += count;
			return m;
		}
		/// <summary>
		/// No counting here, because BeginWrite already added these bytes.
		/// </summary>
		public override void EndWrite(IAsyncResult asyncResult) { 
			st.EndWrite(asyncResult);
		}
		public long BytesRead { get { return BytesRead_p; } }
		public long BytesWritten { get { return BytesWritten_p; } }
	}
}
