using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Asynchronous wrapper around one TCP socket. Connect, Read and Write report through a
	/// CompletionProc. Reads go through stIn and writes through stOut (both a NetworkStream on the
	/// socket by default); a caller may replace either with a stream that wraps it, such as a
	/// compressor. Bytes read beyond a request stay in a read-ahead buffer for the next Read, and
	/// writes queue in a MultiBuf so that pieces written while a send is in flight leave together.
	/// </summary>
	public class SocketSleeve
	{
		public class Vs
		{
			public static Stats stats = new Stats();
			public static DataRate datarateRead = new DataRate(10000, 10, true);
			public static DataRate datarateWrite = new DataRate(10000, 10, true);
			public static readonly IPEndPoint ipepEmpty = new IPEndPoint(IPAddress.Any, 0);
			/// <summary>
			/// Largest piece an ExtensionCord reads from one side before passing it on.
			/// </summary>
			public static int ExtensionCordChunk = 8192;
			/// <summary>
			/// Interval of the timer that checks read and connect timeouts.
			/// </summary>
			public static int TimeoutCheckSleep = 300;
		}

		/// <summary>
		/// Called once per Connect, Read or written piece.
		/// </summary>
		public delegate void CompletionProc(Return r);

		/// <summary>
		/// One Connect, Read or written piece, as handed back in Return.request.
		/// </summary>
		public class Request
		{
			public readonly SocketSleeve ss;
			internal readonly CompletionProc cp;
			internal readonly object UserData;
			internal int done = 0;
			internal int tcStart = Environment.TickCount;
			internal int tcLast = Environment.TickCount;
			internal int timeout1 = 0;
			internal int timeout2 = 0;
			// read: bytes gathered so far; write: the piece
			internal byte[] buf;
			internal int offset;
			internal int count;
			internal int maxCount;
			internal Regex stopAt;
			internal bool any;
			internal Stream st;
			internal long seq;
			internal Request(SocketSleeve ss, CompletionProc cp, object UserData)
			{
				this.ss = ss;
				this.cp = cp;
				this.UserData = UserData;
			}
		}

		/// <summary>
		/// Outcome of a Request. For a read, Buf holds every byte read, the passed prefix included.
		/// </summary>
		public class Return
		{
			public bool Success;
			public byte[] Buf;
			public object UserData;
			public Request request;
			public Return(bool success, byte[] buf, object userData)
			{
				Success = success;
				Buf = buf;
				UserData = userData;
			}
		}

		/// <summary>
		/// Write coalescer: the pieces waiting for stOut, gathered into one buffer per send.
		/// </summary>
		public class MultiBuf
		{
			public class Vs
			{
				public static long PiecesTotal = 0;
				public static long SendsTotal = 0;
				public static long BytesTotal = 0;
			}
			private ArrayList pieces = new ArrayList();
			public int Count => pieces.Count;
			internal void Add(Request piece)
			{
				pieces.Add(piece);
			}
			internal ArrayList TakeAll()
			{
				ArrayList al = pieces;
				pieces = new ArrayList();
				return al;
			}
			/// <summary>
			/// Takes the pieces from the front up to sequence number seqMax.
			/// </summary>
			internal ArrayList TakeUpTo(long seqMax)
			{
				int n = 0;
				while (n < pieces.Count && ((Request)pieces[n]).seq <= seqMax)
				{
					n++;
				}
				ArrayList al = new ArrayList(pieces.GetRange(0, n));
				pieces.RemoveRange(0, n);
				return al;
			}
			/// <summary>
			/// One piece is sent from its own buffer; several are copied into one in queue order.
			/// </summary>
			internal static void Gather(ArrayList batch, out byte[] buf, out int offset, out int count)
			{
				Request first = (Request)batch[0];
				if (1 == batch.Count)
				{
					buf = first.buf;
					offset = first.offset;
					count = first.count;
				}
				else
				{
					count = 0;
					foreach (Request piece in batch)
					{
						count += piece.count;
					}
					buf = new byte[count];
					offset = 0;
					int i = 0;
					foreach (Request piece in batch)
					{
						Buffer.BlockCopy(piece.buf, piece.offset, buf, i, piece.count);
						i += piece.count;
					}
				}
				Interlocked.Add(ref Vs.PiecesTotal, batch.Count);
				Interlocked.Increment(ref Vs.SendsTotal);
				Interlocked.Add(ref Vs.BytesTotal, count);
			}
		}

		/// <summary>
		/// Relay between two sleeves: what one side reads is passed through the transformer and
		/// written to the other. Either side failing or closing closes both.
		/// </summary>
		public class ExtensionCord
		{
			/// <summary>
			/// toA is true for bytes read from b on their way to a. Returns the bytes to pass on.
			/// </summary>
			public delegate byte[] Transformer(bool toA, byte[] buf);
			public Transformer transformer = null;
			private readonly SocketSleeve a, b;
			private int hungUp = 0;
			private readonly CompletionProc cpRead, cpWrite;
			private class Leg
			{
				public SocketSleeve from, to;
				public bool toA;
			}
			public ExtensionCord(SocketSleeve a, SocketSleeve b)
			{
				this.a = a;
				this.b = b;
				cpRead = new CompletionProc(ReadComplete);
				cpWrite = new CompletionProc(WriteComplete);
			}
			/// <summary>
			/// Starts relaying in both directions.
			/// </summary>
			public void ChitChat()
			{
				Leg ab = new Leg();
				ab.from = a;
				ab.to = b;
				ab.toA = false;
				Leg ba = new Leg();
				ba.from = b;
				ba.to = a;
				ba.toA = true;
				a.ReadAny(cpRead, ab, Vs.ExtensionCordChunk);
				b.ReadAny(cpRead, ba, Vs.ExtensionCordChunk);
			}
			private void ReadComplete(Return r)
			{
				Leg leg = (Leg)r.UserData;
				if (!r.Success)
				{
					HangUp();
					return;
				}
				byte[] buf = r.Buf;
				if (null != transformer)
				{
					buf = transformer(leg.toA, buf);
				}
				// The next read on this side waits for the write to finish, so a slow receiver
				// holds back its sender.
				if (null == buf || 0 == buf.Length)
				{
					leg.from.ReadAny(cpRead, leg, Vs.ExtensionCordChunk);
				}
				else
				{
					leg.to.Write(cpWrite, leg, buf, 0, buf.Length, true);
				}
			}
			private void WriteComplete(Return r)
			{
				Leg leg = (Leg)r.UserData;
				if (r.Success)
				{
					leg.from.ReadAny(cpRead, leg, Vs.ExtensionCordChunk);
				}
				else
				{
					HangUp();
				}
			}
			private void HangUp()
			{
				if (0 == Interlocked.Exchange(ref hungUp, 1))
				{
					a.Close();
					b.Close();
				}
			}
		}

		public string Name = "";
		public ITraceMini itrace;
		/// <summary>
		/// For the owner's use (a Connection adopts it as its own lock); the sleeve never takes it.
		/// </summary>
		public readonly DbgMutex m = new DbgMutex();
		public readonly DataRate datarateRead = new DataRate(10000, 10);
		public readonly DataRate datarateWrite = new DataRate(10000, 10);
		/// <summary>
		/// When false, the bytes moved by this sleeve stay out of Vs.datarateRead/Write and Vs.stats.
		/// </summary>
		public bool RecordGlobalDataRates { get; set; } = true;
		/// <summary>
		/// Extra bytes asked of stIn beyond what a Read needs; they wait for the next Read. A Read
		/// up to a Regex asks for one byte plus this, so with 0 it never reads past the match.
		/// </summary>
		public int ReadAheadPrefetch { get; set; } = 0;
		public Stream stIn { get; set; }
		public Stream stOut { get; set; }

		private readonly object lk = new object();
		private Socket s;
		private NetworkStream ns;
		private bool closed = false;
		private bool writeFailed = false;
		private IPEndPoint ipepLocal_p, ipepRemote_p;
		private Request rqRead, rqConnect;
		private byte[] rah = null;
		private int rahOffset = 0, rahCount = 0;
		private readonly MultiBuf mb = new MultiBuf();
		private bool sending = false;
		// Pieces up to seqReleased may be sent; those after it wait for Flush.
		private long seqQueued = 0, seqReleased = 0, seqWritten = 0;

		private static readonly AsyncCallback s_cbRead = new AsyncCallback(ReadCB);
		private static readonly AsyncCallback s_cbWrite = new AsyncCallback(WriteCB);
		private static readonly AsyncCallback s_cbConnect = new AsyncCallback(ConnectCB);
		private static readonly WaitCallback s_wcComplete = new WaitCallback(CallCompletion);
		/// <summary>
		/// Checks each read and connect that has a timeout, until it is over.
		/// </summary>
		private static readonly TimerThread s_ttTimeouts = new TimerThread(Vs.TimeoutCheckSleep);
		private static readonly TimerThread.TimerThreadCallback s_tcbTimeout = new TimerThread.TimerThreadCallback(CheckTimeout);

		/// <param name="s">a connected socket, or null for a sleeve that will Connect</param>
		public SocketSleeve(Socket s, ITraceMini itrace) : this(s, itrace, null, null) {}
		/// <param name="stIn">null for a NetworkStream on s</param>
		/// <param name="stOut">null for a NetworkStream on s</param>
		public SocketSleeve(Socket s, ITraceMini itrace, Stream stIn, Stream stOut)
		{
			this.itrace = itrace;
			this.s = s;
			if (null != s)
			{
				ns = new NetworkStream(s, false);
			}
			this.stIn = null != stIn ? stIn : ns;
			this.stOut = null != stOut ? stOut : ns;
			Vs.stats.Increment("Created");
		}

		#region Connect
		public void Connect(CompletionProc cp, object userData, IPEndPoint ep, int timeoutMs)
		{
			Request r = new Request(this, cp, userData);
			r.timeout1 = timeoutMs;
			Vs.stats.Increment("Connect Attempts");
			try
			{
				lock (lk)
				{
					if (null == s)
					{
						s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					}
					rqConnect = r;
				}
				WatchTimeout(r);
				s.BeginConnect(ep, s_cbConnect, r);
			}
			catch (Exception ex)
			{
				WriteException(ex, "Connect");
				Complete(r, false, null, false);
			}
		}
		private static void ConnectCB(IAsyncResult ar)
		{
			Request r = (Request)ar.AsyncState;
			r.ss.ConnectCB(r, ar);
		}
		private void ConnectCB(Request r, IAsyncResult ar)
		{
			bool success = false;
			try
			{
				lock (lk)
				{
					s.EndConnect(ar);
					if (0 == r.done)
					{
						ns = new NetworkStream(s, false);
						stIn = ns;
						stOut = ns;
						ipepRemote_p = (IPEndPoint)s.RemoteEndPoint;
						success = true;
					}
				}
			}
			catch (Exception ex)
			{
				if (0 == r.done)
				{
					WriteLine("Connect failed: " + ex.Message);
				}
			}
			Vs.stats.Increment(success ? "Connect Successes" : "Connect Failures");
			Complete(r, success, null, !ar.CompletedSynchronously);
		}
		#endregion

		#region Read
		public void Read(CompletionProc cp, object userData, int maxCount)
		{
			Read(cp, userData, maxCount, null, null, 0, 0);
		}
		public void Read(CompletionProc cp, object userData, int maxCount, byte[] prefix, Regex stopAt)
		{
			Read(cp, userData, maxCount, prefix, stopAt, 0, 0);
		}
		/// <summary>
		/// Without stopAt, completes when prefix plus the bytes read come to maxCount. With stopAt,
		/// completes when it matches the bytes gathered (prefix included), Buf ending at the end of
		/// the match; it fails once maxCount bytes hold no match. The read fails when
		/// timeout1 ms pass from the call, or timeout2 ms pass without a byte arriving (0 = no
		/// limit); a timed-out read closes the sleeve.
		/// </summary>
		public void Read(CompletionProc cp, object userData, int maxCount, byte[] prefix, Regex stopAt, int timeout1, int timeout2)
		{
			Request r = new Request(this, cp, userData);
			r.maxCount = maxCount;
			r.stopAt = stopAt;
			r.timeout1 = timeout1;
			r.timeout2 = timeout2;
			int cbPrefix = null == prefix ? 0 : prefix.Length;
			r.buf = new byte[Math.Max(maxCount, cbPrefix)];
			if (cbPrefix > 0)
			{
				Buffer.BlockCopy(prefix, 0, r.buf, 0, cbPrefix);
			}
			r.count = cbPrefix;
			StartRead(r);
		}
		/// <summary>
		/// Completes with whatever arrives first, at most maxCount bytes.
		/// </summary>
		private void ReadAny(CompletionProc cp, object userData, int maxCount)
		{
			Request r = new Request(this, cp, userData);
			r.maxCount = maxCount;
			r.any = true;
			r.buf = new byte[maxCount];
			StartRead(r);
		}
		private void StartRead(Request r)
		{
			lock (lk)
			{
				rqRead = r;
			}
			WatchTimeout(r);
			PumpRead(r, false);
		}
		/// <summary>
		/// Feeds the request from the read-ahead buffer and reads stIn until it is done. Streams
		/// that complete synchronously are looped here rather than recursed.
		/// </summary>
		private void PumpRead(Request r, bool inline)
		{
			while (true)
			{
				byte[] bufRead;
				int n;
				Stream st;
				int result;
				lock (lk)
				{
					if (0 != r.done)
					{
						return;
					}
					result = TakeReadAhead(r);
					st = stIn;
					if (0 == result && (closed || null == st))
					{
						result = -1;
					}
					if (0 != result)
					{
						rqRead = null;
						bufRead = null;
						n = 0;
					}
					else
					{
						n = (null == r.stopAt ? r.maxCount - r.count : 1);
						if (!r.any)
						{
							n += ReadAheadPrefetch;
						}
						bufRead = new byte[n];
						r.st = st;
					}
				}
				if (0 != result)
				{
					FinishRead(r, result > 0, inline);
					return;
				}
				IAsyncResult ar;
				try
				{
					ar = st.BeginRead(bufRead, 0, n, s_cbRead, new object[] { r, bufRead });
				}
				catch (Exception ex)
				{
					ReadFailed(r, ex, inline);
					return;
				}
				if (!(ar.IsCompleted && ar.CompletedSynchronously))
				{
					return;
				}
				if (!EndRead(r, ar, bufRead, inline))
				{
					return;
				}
			}
		}
		private static void ReadCB(IAsyncResult ar)
		{
			if (ar.CompletedSynchronously)
			{
				return;
			}
			object[] state = (object[])ar.AsyncState;
			Request r = (Request)state[0];
			if (r.ss.EndRead(r, ar, (byte[])state[1], true))
			{
				r.ss.PumpRead(r, true);
			}
		}
		/// <summary>
		/// Moves what stIn returned into the read-ahead buffer. False when the request failed.
		/// </summary>
		private bool EndRead(Request r, IAsyncResult ar, byte[] bufRead, bool inline)
		{
			int n;
			try
			{
				n = r.st.EndRead(ar);
			}
			catch (Exception ex)
			{
				ReadFailed(r, ex, inline);
				return false;
			}
			if (n <= 0)
			{
				ReadFailed(r, null, inline);
				return false;
			}
			datarateRead.Sample(n);
			if (RecordGlobalDataRates)
			{
				Vs.datarateRead.Sample(n);
				Vs.stats.Increment("Bytes Received", n);
			}
			lock (lk)
			{
				r.tcLast = Environment.TickCount;
				if (0 == rahCount)
				{
					rah = bufRead;
					rahOffset = 0;
					rahCount = n;
				}
				else
				{
					byte[] b = new byte[rahCount + n];
					Buffer.BlockCopy(rah, rahOffset, b, 0, rahCount);
					Buffer.BlockCopy(bufRead, 0, b, rahCount, n);
					rah = b;
					rahOffset = 0;
					rahCount = b.Length;
				}
			}
			return true;
		}
		private void ReadFailed(Request r, Exception ex, bool inline)
		{
			if (0 == r.done && null != ex && !closed)
			{
				WriteLine("Read failed: " + ex.Message);
			}
			lock (lk)
			{
				if (rqRead == r)
				{
					rqRead = null;
				}
			}
			FinishRead(r, false, inline);
		}
		/// <summary>
		/// Called under lk. Moves read-ahead bytes into r: 1 when r is satisfied, -1 when it can no
		/// longer be, 0 when it needs more.
		/// </summary>
		private int TakeReadAhead(Request r)
		{
			int take = Math.Min(rahCount, r.maxCount - r.count);
			if (take > 0)
			{
				Buffer.BlockCopy(rah, rahOffset, r.buf, r.count, take);
				r.count += take;
				rahOffset += take;
				rahCount -= take;
			}
			if (r.any)
			{
				return r.count > 0 ? 1 : 0;
			}
			if (null == r.stopAt)
			{
				return r.count >= r.maxCount ? 1 : 0;
			}
			Match match = r.stopAt.Match(Encoding.ASCII.GetString(r.buf, 0, r.count));
			if (match.Success)
			{
				// Bytes past the match go back in front of the read-ahead buffer.
				int end = match.Index + match.Length;
				int extra = r.count - end;
				if (extra > 0)
				{
					byte[] b = new byte[extra + rahCount];
					Buffer.BlockCopy(r.buf, end, b, 0, extra);
					Buffer.BlockCopy(rah, rahOffset, b, extra, rahCount);
					rah = b;
					rahOffset = 0;
					rahCount = b.Length;
					r.count = end;
				}
				return 1;
			}
			return r.count >= r.maxCount ? -1 : 0;
		}
		private bool FinishRead(Request r, bool success, bool inline)
		{
			byte[] b;
			lock (lk)
			{
				b = r.buf;
				if (r.count != b.Length)
				{
					b = new byte[r.count];
					Buffer.BlockCopy(r.buf, 0, b, 0, r.count);
				}
			}
			return Complete(r, success, b, inline);
		}
		#endregion

		#region Write
		public void Write(CompletionProc cp, object userData, byte[] buf, int count)
		{
			Write(cp, userData, buf, 0, count, false);
		}
		/// <summary>
		/// Queues a copy of the piece, so the caller may reuse its buffer at once (ServentGnutella
		/// builds every packet of a thread in one buffer). With send true the queue starts out at
		/// once; otherwise it waits for Flush or the next Write with send true. Pieces queued
		/// while a send is in flight go out together in the next one. cp is called once the piece
		/// is written (or has failed).
		/// </summary>
		public void Write(CompletionProc cp, object userData, byte[] buf, int offset, int count, bool send)
		{
			Request piece = new Request(this, cp, userData);
			piece.buf = new byte[count];
			Buffer.BlockCopy(buf, offset, piece.buf, 0, count);
			piece.count = count;
			bool fail;
			lock (lk)
			{
				fail = closed || writeFailed || null == stOut;
				if (!fail)
				{
					piece.seq = ++seqQueued;
					mb.Add(piece);
					if (send)
					{
						seqReleased = piece.seq;
					}
				}
			}
			if (fail)
			{
				Complete(piece, false, null, false);
				return;
			}
			if (send)
			{
				PumpWrite(false);
			}
		}
		/// <summary>
		/// Sends the queued pieces. With wait true, returns once everything queued before the call
		/// is written, or the sleeve has failed or closed.
		/// </summary>
		public void Flush(bool wait)
		{
			long target;
			lock (lk)
			{
				target = seqQueued;
				seqReleased = seqQueued;
			}
			PumpWrite(false);
			if (wait)
			{
				lock (lk)
				{
					while (seqWritten < target && !closed && !writeFailed)
					{
						Monitor.Wait(lk);
					}
				}
			}
		}
		/// <summary>
		/// Pieces waiting behind the send in flight (or for Flush).
		/// </summary>
		public int WriteQueueLen
		{
			get
			{
				lock (lk)
				{
					return mb.Count;
				}
			}
		}
		private class Send
		{
			public SocketSleeve ss;
			public ArrayList batch;
			public Stream st;
			public int count;
		}
		private void PumpWrite(bool inline)
		{
			while (true)
			{
				Send send = new Send();
				send.ss = this;
				byte[] buf;
				int offset;
				lock (lk)
				{
					send.batch = (sending || closed || writeFailed) ? null : mb.TakeUpTo(seqReleased);
					if (null == send.batch || 0 == send.batch.Count)
					{
						return;
					}
					sending = true;
					send.st = stOut;
				}
				MultiBuf.Gather(send.batch, out buf, out offset, out send.count);
				IAsyncResult ar;
				try
				{
					ar = send.st.BeginWrite(buf, offset, send.count, s_cbWrite, send);
				}
				catch (Exception ex)
				{
					WriteFailed(send, ex, inline);
					return;
				}
				if (!(ar.IsCompleted && ar.CompletedSynchronously))
				{
					return;
				}
				if (!EndWrite(send, ar, inline))
				{
					return;
				}
				ReportWritten(send, false);
			}
		}
		private static void WriteCB(IAsyncResult ar)
		{
			if (ar.CompletedSynchronously)
			{
				return;
			}
			Send send = (Send)ar.AsyncState;
			if (send.ss.EndWrite(send, ar, true))
			{
				// The next send starts before the completion procs run.
				send.ss.PumpWrite(true);
				send.ss.ReportWritten(send, true);
			}
		}
		/// <summary>
		/// Finishes a send and wakes Flush. False when the send failed.
		/// </summary>
		private bool EndWrite(Send send, IAsyncResult ar, bool inline)
		{
			try
			{
				send.st.EndWrite(ar);
			}
			catch (Exception ex)
			{
				WriteFailed(send, ex, inline);
				return false;
			}
			datarateWrite.Sample(send.count);
			if (RecordGlobalDataRates)
			{
				Vs.datarateWrite.Sample(send.count);
				Vs.stats.Increment("Bytes Sent", send.count);
			}
			lock (lk)
			{
				sending = false;
				seqWritten = ((Request)send.batch[send.batch.Count - 1]).seq;
				Monitor.PulseAll(lk);
			}
			return true;
		}
		private void ReportWritten(Send send, bool inline)
		{
			foreach (Request piece in send.batch)
			{
				Complete(piece, true, null, inline);
			}
		}
		private void WriteFailed(Send send, Exception ex, bool inline)
		{
			ArrayList rest;
			lock (lk)
			{
				if (!closed)
				{
					WriteLine("Write failed: " + ex.Message);
				}
				writeFailed = true;
				sending = false;
				rest = mb.TakeAll();
				Monitor.PulseAll(lk);
			}
			foreach (Request piece in send.batch)
			{
				Complete(piece, false, null, inline);
			}
			foreach (Request piece in rest)
			{
				Complete(piece, false, null, inline);
			}
		}
		#endregion

		#region Timeouts
		private void WatchTimeout(Request r)
		{
			if (r.timeout1 <= 0 && r.timeout2 <= 0)
			{
				return;
			}
			s_ttTimeouts.Add(s_tcbTimeout, r);
		}
		/// <summary>
		/// Keeps r watched until it is over.
		/// </summary>
		private static bool CheckTimeout(int tc, object state)
		{
			Request r = (Request)state;
			return !r.ss.TimedOut(r, tc);
		}
		/// <summary>
		/// True when r is over (done, or failed here for passing its timeout).
		/// </summary>
		private bool TimedOut(Request r, int tc)
		{
			if (0 != r.done)
			{
				return true;
			}
			if ((r.timeout1 > 0 && tc - r.tcStart > r.timeout1) || (r.timeout2 > 0 && tc - r.tcLast > r.timeout2))
			{
				// Failed before closing, so the aborted operation cannot report first.
				if (null != r.buf ? FinishRead(r, false, false) : Complete(r, false, null, false))
				{
					Vs.stats.Increment("Timeouts");
					WriteLine(null == r.buf ? "Connect timed out" : "Read timed out");
					Close();
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Checks the pending read and connect against their timeouts.
		/// </summary>
		public void Maintenance(int tcNow)
		{
			Request r = rqRead;
			if (null != r)
			{
				TimedOut(r, tcNow);
			}
			r = rqConnect;
			if (null != r)
			{
				TimedOut(r, tcNow);
			}
		}
		#endregion

		/// <summary>
		/// Reports r once; false when it was already reported. Inline calls cp on this thread;
		/// otherwise it goes to the thread pool, so a caller of Read or Write never sees its own cp
		/// run inside the call.
		/// </summary>
		private bool Complete(Request r, bool success, byte[] buf, bool inline)
		{
			if (0 != Interlocked.Exchange(ref r.done, 1))
			{
				return false;
			}
			if (r == rqConnect)
			{
				rqConnect = null;
			}
			if (null == r.cp)
			{
				return true;
			}
			Return ret = new Return(success, buf, r.UserData);
			ret.request = r;
			if (inline)
			{
				CallCompletion(ret);
			}
			else
			{
				ThreadPool.QueueUserWorkItem(s_wcComplete, ret);
			}
			return true;
		}
		private static void CallCompletion(object state)
		{
			Return ret = (Return)state;
			try
			{
				ret.request.cp(ret);
			}
			catch (Exception ex)
			{
				ret.request.ss.WriteException(ex, "CompletionProc");
			}
		}

		/// <summary>
		/// Detaches the socket without closing it; the sleeve is left without streams, and bytes
		/// read ahead that no Read took are dropped.
		/// </summary>
		public Socket ReleaseSocket()
		{
			lock (lk)
			{
				Socket sRet = s;
				s = null;
				if (null != ns)
				{
					ns.Close();
					ns = null;
				}
				stIn = null;
				stOut = null;
				closed = true;
				Monitor.PulseAll(lk);
				return sRet;
			}
		}

		/// <summary>
		/// Closes the socket; a pending read and queued writes fail.
		/// </summary>
		public void Close()
		{
			Request r;
			ArrayList rest;
			Socket sClose;
			lock (lk)
			{
				if (closed)
				{
					return;
				}
				closed = true;
				r = rqRead;
				rqRead = null;
				rest = mb.TakeAll();
				sClose = s;
				Monitor.PulseAll(lk);
			}
			Vs.stats.Increment("Closed");
			if (null != sClose)
			{
				try
				{
					sClose.Shutdown(SocketShutdown.Both);
				}
				catch (Exception)
				{
				}
				sClose.Close();
			}
			if (null != r)
			{
				FinishRead(r, false, false);
			}
			foreach (Request piece in rest)
			{
				Complete(piece, false, null, false);
			}
		}

		/// <summary>
		/// s.LocalEndPoint, or null when the socket cannot say.
		/// </summary>
		public static EndPoint LocalEndPoint(Socket s)
		{
			try
			{
				return s.LocalEndPoint;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The socket's addresses, kept from the last time they could be read; throws when they
		/// never could.
		/// </summary>
		public IPEndPoint LocalHost
		{
			get
			{
				Socket sNow = s;
				if (null != sNow)
				{
					IPEndPoint ep = LocalEndPoint(sNow) as IPEndPoint;
					if (null != ep)
					{
						ipepLocal_p = ep;
					}
				}
				if (null == ipepLocal_p)
				{
					throw new InvalidOperationException("SocketSleeve has no local end point");
				}
				return ipepLocal_p;
			}
		}
		public IPEndPoint RemoteHost
		{
			get
			{
				Socket sNow = s;
				if (null != sNow)
				{
					try
					{
						IPEndPoint ep = (IPEndPoint)sNow.RemoteEndPoint;
						if (null != ep)
						{
							ipepRemote_p = ep;
						}
					}
					catch (Exception)
					{
					}
				}
				if (null == ipepRemote_p)
				{
					throw new InvalidOperationException("SocketSleeve has no remote end point");
				}
				return ipepRemote_p;
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<SocketSleeve");
			sb.AppendFormat(" {0}=\"{1}\"", "Name", Name);
			sb.AppendFormat(" {0}=\"{1}\"", "Local", ipepLocal_p);
			sb.AppendFormat(" {0}=\"{1}\"", "Remote", ipepRemote_p);
			sb.AppendFormat(" {0}=\"{1}\"", "ReadRate", datarateRead.Rate);
			sb.AppendFormat(" {0}=\"{1}\"", "WriteRate", datarateWrite.Rate);
			sb.AppendFormat(" {0}=\"{1}\"", "ReadAhead", rahCount);
			sb.AppendFormat(" {0}=\"{1}\"", "WriteQueueLen", mb.Count);
			sb.AppendFormat(" {0}=\"{1}\"", "Closed", closed);
			sb.Append("/>");
			return sb.ToString();
		}

		private void WriteLine(string str)
		{
			if (null != itrace)
			{
				itrace.WriteLine("SocketSleeve " + Name + ": " + str);
			}
		}
		private void WriteException(Exception ex, string str)
		{
			if (null != itrace)
			{
				itrace.WriteException(ex, "SocketSleeve " + Name + ": " + str);
			}
			else
			{
				DebugMessages.WriteException(ex, "SocketSleeve " + Name + ": " + str);
			}
		}
	}
}
