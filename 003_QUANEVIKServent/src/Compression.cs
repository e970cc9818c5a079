/*
 * Compresses and decompresses byte arrays with the ZLib ZStream by wrapping it in two one-way
 * Stream classes. Compress pushes input through a DeflateStream into a MemoryStream. Deflate,
 * despite its name, decompresses: it reads an InflateStream over the input, with MaxSize handed to
 * Stuff.Stream2Buf. Each stream class implements its synchronous call as a begin call followed by
 * a wait on the result's handle. Underneath, a chain of callbacks feeds z and moves data through
 * its 8192-byte output buffer. Each class keeps a single pending operation in zarCurrent, so calls
 * on one instance must not overlap.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;

using C1.C1Zip.ZLib;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// Wraps ZLIB library for convenience
	/// </summary>
	public class Compression
	{
		public static byte[] Deflate(byte[] compressed)
		{
			// long.MaxValue as MaxSize leaves the decompressed size effectively unbounded.
			return Deflate(compressed,0,compressed.Length,long.MaxValue);
		}

		public static byte[] Deflate(byte[] compressed,int offset,int size,long MaxSize)
		{
			// The true argument makes closing s close the wrapped buffer stream too. The finally
			// block closes s even when reading throws.
			Stream s=new InflateStream(Raw.Buf2Stream(compressed,offset,size,false),true);
			byte[] ba=null;
			try
			{
				ba=Stuff.Stream2Buf(s,MaxSize);
			}
			finally
			{
				s.Close();
				s=null;
			}
			return ba;
		}
	
		public static byte[] Compress(byte[] raw)
		{
			return Compress(raw,0,raw.Length);
		}

		public static byte[] Compress(byte[] raw,int offset,int size)
		{
			// The input size is only the initial capacity; the MemoryStream grows if the output is
			// larger, as it can be for random data.
			MemoryStream ms=new MemoryStream(size);
			// With FlushOnWrite true, the single Write below uses Z_SYNC_FLUSH, so the compressed
			// bytes for the input are in ms before ToArray. Closing ds afterwards also closes ms.
			DeflateStream ds=new DeflateStream(ms,true,true);
			ds.Write(raw,offset,size);
			ds.Flush();
			byte[] ba=ms.ToArray();
			ds.Close();
			return ba;
		}

		/// <summary>
		/// Run this method to examine the results of ZLIB compression,
		///  and eliminate some bugs in the implementation
		/// </summary>
		[Conditional("DEBUG")]
		public static void Test()
		{
			TestDensity();
			// 256 rounds of random buffers of 64 to 2111 bytes. Each is compressed whole and again
			// from offset 13 to exercise an offset start, and failures are only logged.
			for(int i=0;i<256;i++)
			{
				try
				{
					byte[] bRaw=new byte[64+Stuff.random.Next(2048)];
					BufferOffset bo=new BufferOffset(bRaw);
					Stuff.random.NextBytes(bRaw);
					Compress(bRaw,0,bRaw.Length);
					Compress(bRaw,13,bRaw.Length-13);
				}
				catch(Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}
		}

		private static void TestDensity()
		{
			// make a buffer of nicely sorted ints
			// remember to increase the limit number of bytes read by Deflate,
			//  since we pack up 400,000 compressed bytes into 1.5 megs of raw data
			int icArray=400000;
			ArrayList al=new ArrayList(icArray);
			for(int i=0;i<icArray;i++)
				al.Add(Stuff.random.Next(int.MaxValue));

			// Four bytes per int, so 400,000 ints fill 1,600,000 bytes.
			byte[] bArray=new byte[4*al.Count];
			for(int i=al.Count-1;i>=0;i--)
				Raw.WriteInt32ToBuf(bArray,i*4,(int)al[i]);

			byte[] bCompressed=Compress(bArray,0,bArray.Length);
			// Round trip: the decompressed bytes must match the original exactly, which is
			// asserted in DEBUG builds.
			byte[] bUnCompressed=Deflate(bCompressed);
			bool b=Raw.ArrayCmp(bArray,bUnCompressed);
			System.Diagnostics.Debug.Assert(b);

			// generated sorted list, and write to buffer, and compress
			al.Sort();
			// The same buffer is rewritten in sorted order, so the logged bufs size can be
			// compared with bufc for the unsorted data.
			for(int i=al.Count-1;i>=0;i--)
				Raw.WriteInt32ToBuf(bArray,i*4,(int)al[i]);
			byte[] bCompressedSorted=Compress(bArray,0,bArray.Length);
			
			DebugMessages.WriteLine(
				String.Format("items={0} uc={1} bufc={2} bufs={3}",
				al.Count,bArray.Length,bCompressed.Length,bCompressedSorted.Length));
		}


		// This is a helper class to wrap deflate streams, used briefly by the Compression class
		public class DeflateStream : Stream
		{
			protected readonly Stream st;
			protected readonly ZStream z;

			public bool CloseBaseStreamOnClose;
			public bool FlushOnWrite;

			// variables for tracking async writes
			protected readonly AsyncCallback cbWrite,cbWriteSync;
			/// <summary>
			/// Holds compressed output from one deflate call until the base-stream write drains it.
			/// It is refilled only after that write's callback runs.
			/// </summary>
			protected readonly byte[] bufOut=new byte[8192];
			private QUANEVIK.ZALDETOR.Streams.ZAsyncResult zarCurrent=null;

			public DeflateStream(Stream st,bool CloseBaseStreamOnClose,bool FlushOnWrite)
			{
				cbWrite=new AsyncCallback(AsyncWriteCallback);
				cbWriteSync=new AsyncCallback(SyncWriteCallback);

				// setup target stream
				this.st=st;
				this.CloseBaseStreamOnClose=CloseBaseStreamOnClose;
				this.FlushOnWrite=FlushOnWrite;

				// setup scruncher stream for ZLIB
				z=new ZStream();
				// Sets up compression at the default level and points z's output at bufOut, with
				// all 8192 bytes free.
				int retCode=z.deflateInit(ZStream.Z_DEFAULT_COMPRESSION);
				z.next_out=bufOut;
				z.next_out_index=0;
				z.avail_out=bufOut.Length;
			}

			/// <summary>
			/// Releases zlib's internal state when the object is collected; any error from
			/// deflateEnd is ignored.
			/// </summary>
			~DeflateStream()
			{
				if(z!=null)
				{
					try
					{
						z.deflateEnd();
					}
					catch(Exception) // who cares
					{
					}
				}
			}

			public override bool CanRead
			{
				get{return false;}
			}

			public override bool CanWrite
			{
				get{return st.CanWrite;}
			}

			public override bool CanSeek
			{
				get{return false;}
			}

			public override long Length
			{
				get{throw new NotSupportedException("DeflateStream does not support Length.");}
			}

			public override long Position
			{
				get
				{
					throw new NotSupportedException("DeflateStream does not support Position.");
				}
				set
				{
					throw new NotSupportedException("DeflateStream does not support Position.");
				}
			}

			public override long Seek(long offset,SeekOrigin origin)
			{
				throw new NotSupportedException("DeflateStream does not support Seek.");
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException("DeflateStream does not support SetLength.");
			}

			/// <summary>
			/// The base stream is closed only when CloseBaseStreamOnClose is set; Compress sets it
			/// so that closing ds closes its MemoryStream.
			/// </summary>
			public override void Close()
			{
				base.Close();
				if(CloseBaseStreamOnClose)
					st.Close();
			}

			public override int Read(byte[] buffer,int offset,int count)
			{
				throw new NotSupportedException("DeflateStream does not support Read.");
			}

			public override void Flush()
			{
				st.Flush();
			}

			public override void Write(byte[] buffer,int offset,int count)
			{
				// Starts the async chain with a no-op callback and blocks until the chain signals
				// completion. EndWrite then rethrows any stored error.
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar=(QUANEVIK.ZALDETOR.Streams.ZAsyncResult)
					BeginWrite(buffer,offset,count,cbWriteSync,null);
				zar.AsyncWaitHandle.WaitOne();
				EndWrite(zar);
			}

			public override IAsyncResult BeginWrite(
				byte[] buffer,int offset,int count,AsyncCallback callback,object state)
			{
				QUANEVIK.ZALDETOR.Streams.AsyncData ad=	new QUANEVIK.ZALDETOR.Streams.AsyncData(
					buffer,offset,count,callback,state);
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar=new QUANEVIK.ZALDETOR.Streams.ZAsyncResult(
					ad,state);
				BeginWrite2(zar);
				return zar;
			}

			private void BeginWrite2(QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar)
			{
				zarCurrent=zar;
				QUANEVIK.ZALDETOR.Streams.AsyncData ad=(QUANEVIK.ZALDETOR.Streams.AsyncData)zar.ad;
				// z reads the caller's array directly, so that array must stay unchanged until the
				// write completes.
				z.avail_in=ad.count;
				z.next_in=ad.buffer;
				z.next_in_index=ad.offset;
				// The first step runs on the calling thread, hence CompletedSynchronously is true.
				AsyncWriteCallback2(zar,true);
			}

			protected void AsyncWriteCallback(IAsyncResult ar)
			{
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar=(QUANEVIK.ZALDETOR.Streams.ZAsyncResult)ar.AsyncState;
				try
				{
					st.EndWrite(ar);
				}
				catch(Exception e)
				{
					// A base-stream error is stored, and the next step ends the operation with it
					// instead of deflating further.
					zar.ex=e;
				}

				AsyncWriteCallback2(zar,ar.CompletedSynchronously);
			}

			[Conditional("DEBUG")]
			private void DebugZ(object o)
			{
				DebugMessages.WriteLine(
					string.Format(
					"z.avail_in={0}, z.next_in_index={1}, z.total_in={2} z.avail_ou={3}, z.next_ou_index={4}, z.total_in={5}, o={6}",
					z.avail_in,z.next_in_index,z.total_in,
					z.avail_out,z.next_out_index,z.total_out,
					o));
			}

			private void AsyncWriteCallback2(QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar,bool CompletedSynchronously)
			{
				// The result stays synchronous only if every base-stream write in the chain
				// completed synchronously.
				zar.CompletedSynchronously_p&=CompletedSynchronously;
				if(zar.ex!=null)
				{
					zarCurrent=null;
					zar.Complete(zar.ex);
					return;
				}

				try
				{
					// Without FlushOnWrite, flush mode 0 lets zlib hold input back instead of
					// emitting it at once.
					int retCode=z.deflate(FlushOnWrite?ZStream.Z_SYNC_FLUSH:0);
					if (retCode == ZStream.Z_OK)
					{
						// Z_OK means progress was made. The bytes produced go to the base stream
						// and bufOut is reset. The next deflate runs from AsyncWriteCallback once
						// that write finishes.
						int targetCount=z.next_out_index;
						z.avail_out=bufOut.Length;
						z.next_out_index=0;
						zar.iarInner=st.BeginWrite(bufOut,0,targetCount,cbWrite,zar);
					}
					else
					{
						zarCurrent=null;
						// Z_BUF_ERROR with no input left means nothing more can be produced, which
						// counts as success. For example, a 100-byte write with sync flush: the
						// first deflate returns Z_OK and its output is written; the second can
						// make no progress and returns Z_BUF_ERROR with avail_in 0.
						if(retCode == ZStream.Z_STREAM_END || (retCode == ZStream.Z_BUF_ERROR && z.avail_in==0))
						{
							zar.Complete(zar.CompletedSynchronously_p);
						}
						else
						{
							zar.Complete(new Exception(String.Format("Unexpected z result={0}",retCode)));
						}
					}
				}
				catch(Exception e)
				{
					DebugMessages.WriteException(e);
					zar.Complete(e);
				}
			}

			protected void SyncWriteCallback(IAsyncResult ar)
			{
				return;
			}

			public override void EndWrite(IAsyncResult asyncResult)
			{
				if (asyncResult==null)
					throw new ArgumentNullException("asyncResult");
				if(!(asyncResult is QUANEVIK.ZALDETOR.Streams.ZAsyncResult))
					throw new ArgumentException("asyncResult of the wrong type");
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zarInput=(QUANEVIK.ZALDETOR.Streams.ZAsyncResult)asyncResult;

				// On success nothing is returned; this only rethrows an error recorded during the
				// chain.
				if(zarInput.ex!=null)
					throw zarInput.ex;

				return;
			}
		}
	
		// This is a helper class to wrap inflate streams, used briefly by the Compression class
		public class InflateStream : Stream
		{
			protected readonly Stream st;
			protected readonly ZStream z;

			public bool CloseBaseStreamOnClose;
			public bool FlushOnWrite;

			// variables for tracking async reads
			protected readonly AsyncCallback cbRead,cbReadSync;
			/// <summary>
			/// Compressed input read from the base stream, up to 1024 bytes at a time. z.avail_in
			/// and z.next_in_index track the part not yet consumed by inflate.
			/// </summary>
			protected readonly byte[] bufIn=new byte[1024];
			protected readonly byte[] bufOut=new byte[8192];
			/// <summary>
			/// Start of the decompressed bytes in bufOut not yet handed to a reader; bytes from
			/// offsetOut up to z.next_out_index are pending.
			/// </summary>
			private int offsetOut=0;
			private QUANEVIK.ZALDETOR.Streams.ZAsyncResult zarCurrent=null;

			public InflateStream(Stream st,bool CloseBaseStreamOnClose)
			{
				cbRead    =new AsyncCallback(AsyncReadCallback);
				cbReadSync=new AsyncCallback(SyncReadCallback);

				// setup source stream
				this.st=st;
				this.CloseBaseStreamOnClose=CloseBaseStreamOnClose;

				// setup descrunher stream for ZLIB
				z=new ZStream();
				int retCode=z.inflateInit();
				z.next_out=bufOut;
				z.next_out_index=0;
				z.next_in=bufIn;
				z.next_in_index=0;
				z.avail_out=bufOut.Length;
			}

			~InflateStream()
			{
				if(z!=null)
				{
					try
					{
						z.inflateEnd();
					}
					catch(Exception) // who cares
					{
					}
				}
			}

			public override bool CanRead
			{
				get{return st.CanRead;}
			}

			public override bool CanWrite
			{
				get{return false;}
			}

			public override bool CanSeek
			{
				get{return false;}
			}

			public override long Length
			{
				get{throw new NotSupportedException("DeflateStream does not support Length.");}
			}

			public override long Position
			{
				get
				{
					throw new NotSupportedException("DeflateStream does not support Position.");
				}
				set
				{
					throw new NotSupportedException("DeflateStream does not support Position.");
				}
			}

			public override long Seek(long offset,SeekOrigin origin)
			{
				throw new NotSupportedException("DeflateStream does not support Seek.");
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException("DeflateStream does not support SetLength.");
			}

			public override void Close()
			{
				base.Close();
				if(CloseBaseStreamOnClose)
					st.Close();
			}

			// chomps data from the destination buffer
			protected int Chomp(byte[] buffer,int offset,int count)
			{
				if(z.next_out_index>0)
				{
					// Copies no more than what is pending. For example, if inflate left 3000 bytes
					// and each read asks for 1024, the calls return 1024, 1024, then 952, and the
					// last call resets bufOut.
					count=Math.Min(count,z.next_out_index-offsetOut);

					System.Array.Copy(bufOut,offsetOut,buffer,offset,count);
					offsetOut+=count;
					if(offsetOut==z.next_out_index)
					{
						// Positions reset only once everything is consumed, so inflate then
						// refills bufOut from its start.
						offsetOut=z.next_out_index=0;
						z.avail_out=bufOut.Length;
					}
					return count;
				}
				// 0 here means no decompressed bytes are waiting, not end of stream.
				return 0;
			}

			public override int Read(byte[] buffer,int offset,int count)
			{
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar=(QUANEVIK.ZALDETOR.Streams.ZAsyncResult)
					BeginRead(buffer,offset,count,cbReadSync,null);
				// Blocks until the chain completes. A return of 0 means the base stream ended or
				// the compressed data reached its end.
				zar.AsyncWaitHandle.WaitOne();
				return EndRead(zar);
			}
		
			protected void SyncReadCallback(IAsyncResult ar)
			{
				return;
			}

			protected void Complete()
			{
				// zarCurrent is cleared before completing, so a callback that starts the next read
				// finds no operation pending.
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar=zarCurrent;
				zarCurrent=null;
				int dataProcessed=zar.dataProcessed;
				zar.Complete(zar.CompletedSynchronously);
			}


			// Read Async interface
			public override IAsyncResult BeginRead(byte[] buffer,int offset,int count,AsyncCallback callback,object state)
			{
				QUANEVIK.ZALDETOR.Streams.AsyncData ad=new QUANEVIK.ZALDETOR.Streams.AsyncData(
					buffer,offset,count,callback,state);
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar=new QUANEVIK.ZALDETOR.Streams.ZAsyncResult(
					ad,state);

				zarCurrent=zar;
				// Leftover decompressed bytes are served first; this completes on the calling
				// thread without touching the base stream.
				zar.dataProcessed=Chomp(buffer,offset,count);
				if(zar.dataProcessed>0)
				{
					Complete();
					return zar;
				}

				// z.avail_in holds the number of bytes in z.next_in available for processing
				if (z.avail_in == 0) 
				{
					// the input buffer is ready for more data
					int c=bufIn.Length;
					zar.iarInner=st.BeginRead(bufIn,0,c,cbRead,zar);
					return zar;
				}
				// Input from an earlier read is still unconsumed, so inflate runs on it before
				// more is read.
				AsyncReadCallback2(zar);
				return zar;
			}

			protected void AsyncReadCallback(IAsyncResult ar)
			{
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar=(QUANEVIK.ZALDETOR.Streams.ZAsyncResult)ar.AsyncState;

				int u;
				try
				{
					u=st.EndRead(ar);
				}
				catch(Exception e)
				{
					zar.ex=e;
					// A failed read is treated like end of input; EndRead rethrows the stored
					// exception.
					u=0;
				}

				if(QUANEVIK.ZALDETOR.Streams.SpyStream.Vs.TraceReads)
					DebugMessages.WriteLine(String.Format("InflateStream ? just read {0} bytes",u));

				// check to see if it completed synchronously
				// if EndRead was called after CB returned, this wouldn't be important
				zar.CompletedSynchronously_p
					&=ar.CompletedSynchronously;

				// if we got no more data, then nothing more we can decompress
				if(u<1)
				{
					Complete();
					return;
				}

				// pass to decompression block
				z.avail_in=u;
				// New input always sits at the start of bufIn, so inflate restarts from index 0.
				z.next_in_index=0;

				AsyncReadCallback2(zar);
				return;
			}

			private void AsyncReadCallback2(QUANEVIK.ZALDETOR.Streams.ZAsyncResult zar)
			{
				try
				{
					// Z_SYNC_FLUSH asks inflate to emit all the output it can for the input so
					// far.
					int retCode=z.inflate(ZStream.Z_SYNC_FLUSH);

					if(retCode!=ZStream.Z_OK&&retCode!=ZStream.Z_STREAM_END)
					{
						throw new Exception("Unhandled decompression error = "+retCode.ToString());
					}

					// Any output ends the read, even if it is shorter than requested; the
					// remainder stays in bufOut for the next Chomp.
					if(z.next_out_index>0)
					{
						QUANEVIK.ZALDETOR.Streams.AsyncData ad=(QUANEVIK.ZALDETOR.Streams.AsyncData)zar.ad;
						zar.dataProcessed=Chomp(ad.buffer,ad.offset,ad.count);
						Complete();
						return;
					}

					// at this point we have not received all data, and we don't have anything to return

					// if inflate didn't return a value, check for the end-of-zip
					if(retCode==ZStream.Z_STREAM_END)
					{
						// End of the compressed data with no output left returns 0 bytes.
						Complete();
						return;
					}

					// if we are getting data, but inflate has nicely compressed it to
					// nothing, keep asking for data until something comers out
					if (z.avail_in == 0) 
					{
						// All input was used but nothing came out, so read another block and
						// inflate again from AsyncReadCallback.
						zar.iarInner=st.BeginRead(bufIn,0,bufIn.Length,cbRead,zar);
						return;
					}

					// Input remains but produced no output, which this loop treats as an error.
					throw new Exception(
						string.Format("Inflate stream issue = {0}",z.avail_in));
				}
				catch(Exception e)
				{
					// The error goes into the pending result and is thrown by EndRead.
					zarCurrent.ex=e;
					Complete();
					return;
				}
			}

			public override int EndRead(IAsyncResult asyncResult)
			{
				if (asyncResult==null)
					throw new ArgumentNullException("asyncResult");
				if(!(asyncResult is QUANEVIK.ZALDETOR.Streams.ZAsyncResult))
					throw new ArgumentException("asyncResult of the wrong type");
				QUANEVIK.ZALDETOR.Streams.ZAsyncResult zarInput=(QUANEVIK.ZALDETOR.Streams.ZAsyncResult)asyncResult;

				if(QUANEVIK.ZALDETOR.Streams.SpyStream.Vs.TraceReads)
					DebugMessages.WriteLine(String.Format("InflateStream ? just returned {0} bytes",zarInput.dataProcessed));

				if(zarInput.ex!=null)
					throw zarInput.ex;

				return zarInput.dataProcessed;
			}

			public override void Flush()
			{
				st.Flush();
			}

			public override void Write(byte[] buffer,int offset,int count)
			{
				throw new NotSupportedException("DeflateStream does not support Write.");
			}
		}
	}
}
