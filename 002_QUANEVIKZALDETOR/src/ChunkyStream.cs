using System;
using System.Collections;
using System.IO;

namespace QUANEVIK.ZALDETOR
{
    /// <summary>
    /// Aggregates IChunks objects to form a stream
    /// </summary>
    public class ChunkyStream : Stream
    {
        #region Implementation

        protected static string NotSupportedExceptionText = "ChunkedStreams are Forward Read Only Streams.  This operation is not supported.";

        /// <summary>
        /// Index of the current chunk; it only moves forward, so a chunk once passed is never read
        /// again.
        /// </summary>
        protected int chunkindex;
        protected ArrayList chunks_p = new ArrayList();
        bool closed = false;
        long bytesRead = 0;

        // --------------------------------------------
        /// <summary>
        /// The ChunkInterface - to be implemented by both
        /// streams and Buffer Offsets
        /// </summary>
        public interface IChunk
        {
            int Read(byte[] buffer, int offset, int count);
            void Close();
        }

        // --------------------------------------------
        /// <summary>
        /// Converts a stream to a chunk to be used
        /// by the ChunkStream
        /// </summary>
        public class ChunkStream : IChunk
        {
            Stream st;
            /// <summary>
            /// A length of -1 means read the wrapped stream until it returns 0; any other value
            /// caps the total bytes taken from it.
            /// </summary>
            long len;
            bool AutoClose;

            public ChunkStream(Stream st)
                : this(st, -1)
            { }

            public ChunkStream(Stream st, long len)
                : this(st, len, false)
            { }

            public ChunkStream(Stream st, long len, bool AutoClose)
            {
                this.st = st;
                this.len = len;
                this.AutoClose = AutoClose;
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // The cap keeps a bounded chunk from reading past its share of a shared stream.
                // For example, with len 10 and count 4096, only 10 bytes are requested.
                if (-1 != len) count = (int)Math.Min(count, Math.Min(Int32.MaxValue, len));
                int rc = st.Read(buffer, offset, count);
                if (-1 != len) len -= rc;
                return rc;
            }

            public void Close()
            {
                // Without AutoClose the caller keeps ownership of the stream and must close it.
                if (AutoClose)
                {
                    st.Close();
                    st = null;
                }
            }
        }

        // --------------------------------------------
        /// <summary>
        /// Converts a BufferOffset to a chunk to be used
        /// by the ChunkStream.  Because no additional
        /// allocations are done (just wrapping), one must
        /// be sure when Closing that the source is closed.
        /// </summary>
        public class ChunkBufferOffset : IChunk
        {
            BufferOffset bo;

            public ChunkBufferOffset(BufferOffset bo)
            {
                this.bo = bo;
            }

            public ChunkBufferOffset(byte[] buf)
                : this(new BufferOffset(buf))
            { }

            public int Read(byte[] buffer, int offset, int count)
            {
                // Copies at most what remains in the BufferOffset and advances it, so repeated
                // reads consume it.
                int rc = Math.Min(bo.size,count);
                bo.CopyTo(buffer, offset, rc);
                bo.Advance(rc);
                return rc;
            }

            public void Close()
            {
                // Only drops the reference; the underlying byte array is untouched.
                bo = null;
            }
        }

        #endregion
        #region Construction
        public ChunkyStream()
        {
        }

        public ChunkyStream(IChunk chunk)
        {
            Append(chunk);
        }

        public ChunkyStream(IList chunks)
        {
            Append(chunks);
        }

        #endregion
        #region Interface

        public void Append(IChunk chunk)
        {
            Append(new IChunk[] { chunk });
        }

        /// <summary>
        /// You may also append a stream (will be converted to ChunkStream),
        /// a BufferOffset (will be converted to ChunkBufferOffset),
        /// or a byte[] to be converted to a cunk
        /// </summary>
        /// <param name="Chunks"></param>
        public void Append(IList chunks)
        {
            // Each element is wrapped by type: IChunk as is, Stream unbounded and not auto-closed,
            // BufferOffset or byte[] as a buffer chunk. Any other type throws, and chunks added
            // before it in this call stay appended.
            for (int cnt = chunks.Count, i=0; i < cnt; i++)
            {
                object o = chunks[i];
                IChunk c = null;
                if ( o is IChunk ) c = (IChunk) o;
                else if (o is Stream) c = new ChunkStream((Stream) o);
                else if (o is BufferOffset) c = new ChunkBufferOffset((BufferOffset) o);
                else if (o is byte[]) c = new ChunkBufferOffset(new BufferOffset((byte[]) o));
                else throw new InvalidOperationException(String.Format("Chunked Stream cannot accept input type of {0}",o.GetType()));
                chunks_p.Add(c);
            }
        }

        #endregion
        #region Stream Compliance
        override public void Close()
        {
            if (!closed)
            {
                // Closes every chunk, including ones already closed while reading, so IChunk.Close
                // must tolerate repeat calls.
                foreach (IChunk c in chunks_p) c.Close();
                closed = true;
            }
        }

        override public bool CanRead { get { return !closed; } }
        override public int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;
            // Fills the caller's buffer across chunk boundaries, so one Read can return bytes from
            // several chunks.
            while (chunkindex < chunks_p.Count && count > 0)
            {
                IChunk c = (IChunk)chunks_p[chunkindex];
                int rc = c.Read(buffer,offset,count);
                if (rc > 0)
                {
                    count -= rc;
                    offset+= rc;
                    bytesRead += rc;
                }
                else
                {
                    // A chunk that yields 0 bytes is treated as exhausted, closed, and skipped; a
                    // return of 0 from this method means all chunks are spent.
                    c.Close();
                    chunkindex++;
                }
            }
            this.bytesRead += bytesRead;
            return bytesRead;
        }

        override public bool CanWrite { get { return false; } }
        override public bool CanSeek { get { return false; } }
        override public long Seek(long offset, System.IO.SeekOrigin origin) { throw new System.NotSupportedException(NotSupportedExceptionText); }
        override public long Length { get { throw new System.NotSupportedException(NotSupportedExceptionText); } }
        override public void Flush() { }

        // These aren't supported and aren't required
        override public void SetLength(long val) { throw new System.NotSupportedException(NotSupportedExceptionText); }
        override public void Write(byte[] buffer, int offset, int count) { throw new System.NotSupportedException(NotSupportedExceptionText); }
        override public long Position { get { throw new System.NotSupportedException(NotSupportedExceptionText); } set { throw new System.NotSupportedException(NotSupportedExceptionText); } }

        #endregion
    }
}
