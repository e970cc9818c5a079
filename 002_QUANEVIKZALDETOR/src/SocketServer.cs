using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Classes for building TCP/IP and UDP servers.  "SocketServerBase" encompasses functionality that's independent of protocol.  For a TCP/IP server, 
	/// you have to inform the SocketServer what to recognize to handshake successfully, and in the handshake callback you should pull the socket out of a 
	/// SocketSleeve with ReleaseSocket.  For a UDP server, simply override IncomingConnection and take it from there.
	/// </summary>
	public abstract class SocketServerBase : IDisposable, ITraceMini
	{
		private static int s_ID = 0;
		public class Vs
		{
			/// <summary>
			/// Each new server copies this reference at construction; reassigning Vs.amBanned later
			/// does not change existing servers.
			/// </summary>
			static public AddressMask amBanned = null;
			static public Stats stats = new Stats();
		}
		public int ID;
		protected readonly string TracePrefix;
		public AddressMask amBanned = Vs.amBanned;
		public Stats stats = new Stats(Vs.stats);
		protected Socket sAccept; // accept incoming connections socket
		protected IAsyncResult arAccept;
		/// <summary>
		/// True if we're somehow canceling AcceptIncoming.  Need this for a useless magic cookie to unblock
		/// any pending begin accepts.
		/// </summary>
		protected bool AcceptIncomingCancelling = false;
		protected bool ClosingResources = false;
		protected abstract void AccepterBound();
		protected abstract void CancelAcceptIncomingThump();
		protected abstract Socket CreateAndPrepAcceptingSocket(int Port);
		protected int PortDesired;
		protected int PortActual_p;
		/// <summary>
		/// Hits are counted in fixed windows, not a sliding one: the whole table clears once Period
		/// has passed since the last reset. With the defaults, a 16th hit within one 90 s window
		/// blacks the address out for 600 s.
		/// </summary>
		public class DenialOfService
		{
			public readonly Stats stats = new Stats();
			/// <summary>
			/// If there are more than TimesPerPeriod hits over the last Period milliseconds, 
			/// deny connections from that IP for Blackout milliseconds.
			/// </summary>
			public int Period = 90000;
			public int TimesPerPeriod = 15;
			public int Blackout = 600000;
			public readonly Hashtable Blacklist = new Hashtable();
			public readonly Hashtable Whitelist = new Hashtable();
			/// <summary>
			/// Time (in milliseconds)
			/// </summary>
			protected int LastReset = 0;
			/// <summary>
			/// Call this at your discretion to allow an address access no matter what.  tcExpireAt is the
			/// Environment.TickCount value at which the entry expires; a value that isn't positive has no effect.
			/// </summary>
			public void AddToWhitelist(IPAddress ipaddr, int tcExpireAt)
			{
				Stuff.HashTableAdd(Whitelist, ipaddr.Address, tcExpireAt);
			}
			/// <summary>
			/// Returns true to let that address through.  Addresses with more than TimesPerPeriod hits
			/// within Period are blacklisted for Blackout milliseconds.
			/// </summary>
			/// <returns>true if this one's free and clear for the time being, or if it was whitelisted with AddToWhitelist</returns>
			public bool Check(IPAddress ipaddr)
			{
				// IPAddress.Address is defined only for IPv4, so entries are kept per IPv4 address
				// value.
				long ip4ulc = ipaddr.Address;
				int tcNow = Environment.TickCount;

				int expiration = (int)Stuff.HashTableFind(Whitelist, ip4ulc, 0);
				// A value of 0 means not whitelisted; an expired entry is dropped and the address
				// goes through the normal checks.
				if (0 < expiration)
				{
					if (expiration < Environment.TickCount)
					{
						Stuff.HashTableRemove(Whitelist, ip4ulc);
					}
					else
					{
						return true;
					}
				}

				expiration = (int)Stuff.HashTableFind(Blacklist, ip4ulc, 0);
				// Still blacked out; this hit is not counted.
				if (expiration > tcNow)
				{
					return false;
				}
				if (expiration > 0)
				{
					Stuff.HashTableRemove(Blacklist, ip4ulc);
				}

				// old business / erase
				if (tcNow > LastReset + Period)
				{
					stats.Clear();
					LastReset = tcNow;
				}
				// current business / maintain/calculate
				if (stats.Increment(ip4ulc) > TimesPerPeriod)
				{
					Stuff.HashTableAdd(Blacklist, ip4ulc, Environment.TickCount + Blackout);
					return false;
				}
				return true;
			}
		}
		public DenialOfService DOS = null;

		protected bool TestIncoming(EndPoint epr, EndPoint epl)
		{
			try
			{
				// Returns false when not accepting or when any check throws.
				if (AcceptIncoming)
				{
					IPEndPoint ip = (IPEndPoint) epr;
					stats.Increment("Incoming Attempts");
					// Bans are checked before the DOS counter, so banned addresses never add to
					// it.
					if (null != amBanned && null != amBanned.IsHit(ip.Address))
					{
						WriteLine(String.Format("Rejected IPAddress {0} because it was banned", ip.Address));
						stats.Increment("Incoming IPAddress Rejected - Banned");
						return false;
					}
					if (null != DOS && !DOS.Check(ip.Address))
					{
						WriteLine(String.Format("Rejected IPAddress {0} for DOS violations", ip.Address));
						stats.Increment("Incoming IPAddress Rejected - DOS");
						return false;
					}
					WriteLine(String.Format("Incoming connection from {0} to {1}", 
						Format.Host(ip), null!=epl?Format.Host((IPEndPoint)epl):String.Format("0:{0}", PortActual)));
					stats.Increment("Connections Received");
					return true;
				}
			}
			catch(Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
			return false;
		}
		public Socket TheSocket => AcceptIncoming?sAccept:null;
		public int PortActual => PortActual_p;
		public virtual bool AcceptIncoming
		{
			get => null != sAccept;
			set
			{
				if (value == AcceptIncoming)
				{
					return;
				}
				if (value)
				{
					if (ClosingResources)
					{
						throw new ObjectDisposedException("SocketServer");
					}
					Socket sa = null;
					// Rebinding reuses the last bound port, so switching AcceptIncoming off and on
					// keeps the same port.
					int attemptPort = PortActual != 0 ? PortActual : PortDesired;
					while (true)
					{
						try
						{
							sa = CreateAndPrepAcceptingSocket(attemptPort); // it tries the next port up if need be
							break;
						}
						catch (SocketException ex)
						{
							// 10048 is the Winsock address-in-use code and is not logged. Every
							// failure moves on to the next port; the loop ends only once a socket
							// is created.
							if (10048 != ex.ErrorCode)
							{
								WriteException(ex);
							}
						}
						catch (Exception ex)
						{
							WriteException(ex);
						}
						attemptPort++;
					}
					PortActual_p = attemptPort;
					sAccept = sa;
					AccepterBound();
					WriteLine(String.Format("Currently accepting connections on port {0}", PortActual));
				}
				else
				{
					WriteLine("About to close the door.");
					// A second call while a cancel is still in progress returns at once.
					if (AcceptIncomingCancelling)
					{
						return;
					}
					AcceptIncomingCancelling = true;
					try
					{
						// The thump completes the pending accept or receive; its callback sees
						// AcceptIncomingCancelling, clears it and drops that connection or
						// datagram instead of passing it on.
						CancelAcceptIncomingThump();
					}
					catch (Exception ex)
					{
						WriteException(ex);
					}
					System.Threading.Thread.Sleep(0);
					int i = 0;
					// Waits at most 16 x 10 ms = 160 ms for the callback to clear the flag, then
					// closes the socket anyway.
					while (AcceptIncomingCancelling && i++ < 16)
					{
						System.Threading.Thread.Sleep(10);
					}
					try
					{
						sAccept.Close();
					}
					catch (Exception)
					{ }
					sAccept = null;
					arAccept = null;
					WriteLine(String.Format("No longer accepting connections on port {0}", PortActual));
				}
			}
		}

		public long ConnectionsReceived => stats.GetVal("Connections Received");
		public override string ToString() => TracePrefix;
		public SocketServerBase(int PortDesired, bool AcceptIncomingInitial)
		{
			ID = System.Threading.Interlocked.Increment(ref s_ID);
			// GetType gives the derived type, so trace lines name the concrete server.
			TracePrefix = $"{GetType()}#{ID:G5} ";
			SocketServerBase.Vs.stats.Increment("Created");
			this.PortDesired = PortDesired;
			// This calls the virtual setter, and through it the derived overrides, before the
			// derived constructor body runs.
			AcceptIncoming = AcceptIncomingInitial;
		}
		~SocketServerBase()
		{
			SocketServerBase.Vs.stats.Increment("Destructed");
			Dispose();
		}
		public virtual void Dispose()
		{
			// Only the first call does any work; the finalizer also calls this.
			if (!ClosingResources)
			{
				stats.Increment("CloseResources");
				if (AcceptIncoming)
				{
					AcceptIncoming = false;
				}
				ClosingResources = true;
			}
		}
		public void WriteBlock(string title, string s)
		{
			DebugMessages.WriteBlock(TracePrefix + title, s);
		}
		public void WriteLine(string s)
		{
			DebugMessages.WriteLine(TracePrefix + s);
		}
		public void WriteException(Exception ex, string s)
		{
			DebugMessages.WriteException(ex, TracePrefix + "\n" + s);
		}
		public void WriteException(Exception ex)
		{
			DebugMessages.WriteException(ex, TracePrefix);
		}
	}
	/// <summary>
	/// Deriviative class for accepting TCP/IP and doing handshakes.
	/// </summary>
	public class SocketServer : SocketServerBase
	{
		protected override Socket CreateAndPrepAcceptingSocket(int Port)
		{
			Socket sa = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			IPEndPoint ipepr = new IPEndPoint(IPAddress.Any, Port);
			sa.Bind(ipepr);
			// Backlog of 8 pending connections.
			sa.Listen(8);
			return sa;
		}
		protected override void CancelAcceptIncomingThump()
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			s.Connect(new IPEndPoint(Stuff.Ks.addrLocalHost, PortActual));
			System.Threading.Thread.Sleep(0);
			s.Close();
		}
		protected override void AccepterBound()
		{
			// cbAccept is built lazily so this works when reached from the base constructor,
			// before this class's constructor body has run.
			arAccept = sAccept.BeginAccept(cbAccept, null);
		}
		/// <summary>
		/// Handshake stuff
		/// </summary>
		public class Handshake
		{
			/// <summary>
			/// This is invoked to tell you that a handshake with your socket has occured.
			/// </summary>
			public delegate void Callback(Socket s, object UserData, byte[] buf);
			public byte[] bPrefix;
			public Callback cb;
			public object UserData;
			public int maxlen = 0;
			public Regex r = null;
			public bool callbackOnSeparateThread;
			/// <summary>
			/// With maxlen 0 this handshake takes every connection without reading anything.
			/// </summary>
			public Handshake(Callback cb, object UserData, bool callbackOnSeparateThread) : this(cb, UserData, callbackOnSeparateThread, Stuff.Ks.byteArrayEmpty, 0, null){}
			public Handshake(Callback cb, object UserData, bool callbackOnSeparateThread, string Prefix, int maxlen, Regex r) : this(cb,UserData, callbackOnSeparateThread, Raw.String2Buf(Prefix), maxlen, r){}
			public Handshake(Callback cb, object UserData, bool callbackOnSeparateThread, byte[] Prefix, int maxlen, Regex r)
			{
				this.callbackOnSeparateThread = callbackOnSeparateThread;
				this.bPrefix = Prefix;
				this.cb = cb;
				this.UserData = UserData;
				this.maxlen = maxlen;
				this.r = r;
			}
			/// <summary>
			/// The callback runs on a new dedicated thread or on the shared iqac queue; its
			/// exceptions are logged, not rethrown.
			/// </summary>
			public void PassControlToUser(Socket s, byte[] buf)
			{
				CallbackPackage cbp = new CallbackPackage(s, this, buf);
				if (callbackOnSeparateThread)
				{
					new System.Threading.Thread(cbp.CallUser).Start();
				}
				else
				{
					iqac.QueueUserWorkItem(s_wc, cbp, true);
				}
			}
			private class CallbackPackage
			{
				private Handshake handshake;
				private Socket s;
				private byte[] buf;
				public CallbackPackage(Socket s, Handshake handshake, byte[] buf)
				{
					this.s = s;
					this.handshake = handshake;
					this.buf = buf;
				}
				public void CallUser()
				{
					try
					{
						handshake.cb(s, handshake.UserData, buf);
					}
					catch (Exception ex)
					{
						DebugMessages.WriteException(ex);
					}
				}
			}
			private static void WaitCallbackProc(object state)
			{
				CallbackPackage cbp = (CallbackPackage) state;
				cbp.CallUser();
			}
			private static System.Threading.WaitCallback s_wc = new System.Threading.WaitCallback(WaitCallbackProc);
		}

		private int handshakeTimeout;
		public SocketServer(int PortDesired, Handshake[] handshakes, int handshakeTimeout, bool acceptIncomingInitial) : base(PortDesired, acceptIncomingInitial)
		{
			ShakeHands2CP = new SocketSleeve.CompletionProc(ShakeHands2);
			ShakeHandsCP = new SocketSleeve.CompletionProc(ShakeHands);
			this.handshakeTimeout = handshakeTimeout;
			if (null!=handshakes)
			{
				this.handshakes.AddRange(handshakes);
			}
		}
		/// <summary>
		/// Easier (but more restricted) construction.  Just give us a port number, and the parameters to the usual handshake callback.
		/// </summary>
		public SocketServer(ushort PortDesired, object UserData, Handshake.Callback cb, bool CallbackOnSeparateThread, int handshakeTimeout, bool acceptIncomingInitial) : this(PortDesired, new SocketServer.Handshake[]{new SocketServer.Handshake(cb, UserData, CallbackOnSeparateThread)}, handshakeTimeout, acceptIncomingInitial){}

		private SocketSleeve.CompletionProc ShakeHandsCP;
		private SocketSleeve.CompletionProc ShakeHands2CP;
		/// <summary>
		/// Holds each sleeve while its reads are pending; removed when the socket is handed over or
		/// closed.
		/// </summary>
		protected readonly System.Collections.ArrayList GCPrevention = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList());
		/// <summary>
		/// Tried in list order; the first handshake whose prefix matches takes the connection.
		/// </summary>
		private ArrayList handshakes = ArrayList.Synchronized(new ArrayList());
		private System.AsyncCallback cbAccept_p = null; // accept callback
		private System.AsyncCallback cbAccept
		{
			get
			{
				if (null == cbAccept_p)
				{
					cbAccept_p = new System.AsyncCallback(AcceptCB);
				}
				return cbAccept_p;
			}
		}
		private void ShakeHands(Socket s)
		{
			int shortestHandshakeMatch = int.MaxValue;
			foreach (Handshake h in handshakes)
			{
				// A maxlen-0 handshake takes the connection without reading, even if handshakes
				// listed before it have prefixes.
				if (0==h.maxlen)	// then we skip reading the handshake and cut to the chase.
				{
					stats.Increment("User Callbacks");
					h.PassControlToUser(s, Stuff.Ks.byteArrayEmpty);
					return;
				}
				shortestHandshakeMatch = Math.Min(shortestHandshakeMatch, h.bPrefix.Length);
			}
			SocketSleeve ss = new SocketSleeve(s, null);
			// Example: a shortest prefix of 4 gives 1020; 600 gives 600.
			ss.ReadAheadPrefetch = Math.Max(shortestHandshakeMatch, 1024-shortestHandshakeMatch);
			GCPrevention.Add(ss);
			// The first read only needs enough bytes to test the shortest prefix.
			ss.Read(ShakeHandsCP, null, shortestHandshakeMatch, null, null, handshakeTimeout, handshakeTimeout);
		}
		private void ShakeHands(SocketSleeve.Return ssr)
		{
			SocketSleeve ss = ssr.request.ss;
			if (ssr.Success)
			{
				byte[] buf = ssr.Buf;
				int Available = null == buf ? 0 : buf.Length;
				int shortestHandshakeMatch = int.MaxValue;
				foreach (Handshake h in handshakes)
				{
					// Prefixes longer than what has arrived cannot be tested yet; the shortest of
					// them sets the next read length.
					if (Available < h.bPrefix.Length)
					{
						shortestHandshakeMatch = Math.Min(shortestHandshakeMatch, h.bPrefix.Length);
					}
					else if (null != buf && Raw.ArrayCmp(buf, h.bPrefix, h.bPrefix.Length))
					{
						// read the rest
						ss.Read(ShakeHands2CP, h, h.maxlen, buf, h.r, handshakeTimeout, handshakeTimeout);
						return;
					}
				}
				// next read
				if (shortestHandshakeMatch < int.MaxValue)
				{
					ss.Read(ShakeHandsCP, null, shortestHandshakeMatch, buf, null, handshakeTimeout, handshakeTimeout);
				}
				else
				{
					Close(ss, "ReceiveHandshakeComplete failed.  No matching handshake.");
				}
			}
			else
			{
				Close(ss, "ReceiveHandshakeComplete failed");
			}
		}
		private void ShakeHands2(SocketSleeve.Return ssr)
		{
			SocketSleeve ss = ssr.request.ss;
			if (ssr.Success)
			{
				// Callback to the user
				Handshake h = (Handshake)(ssr.UserData);
				stats.Increment("User Callbacks");
				ss.ReadAheadPrefetch = 0;	// no read-ahead once the user owns the socket.
				h.PassControlToUser( ss.ReleaseSocket(), ssr.Buf);
				// Removed only after ReleaseSocket, so the sleeve stays referenced through the
				// hand-over.
				GCPrevention.Remove(ss);
			}
			else
			{
				Close(ss, "ShakeHands2 failed");
			}
		}
		private void Close(SocketSleeve ss, string closemsg)
		{
			GCPrevention.Remove(ss);
			ss.Close();
			stats.Increment(closemsg);
		}
		/// <summary>
		/// Override this function for different conversational behavior, passing control to the user afterwards, or suitable error handling, closing s, etc.
		/// </summary>
		/// <param name="s">the accepted socket</param>
		protected virtual void IncomingConnection(Socket s)
		{
			// With no handshakes configured, or a rejected address, the socket is closed.
			if (handshakes.Count>0)
			{
				if (TestIncoming(s.RemoteEndPoint, null==s.LocalEndPoint?SocketSleeve.LocalEndPoint(s):s.LocalEndPoint))
				{
					ShakeHands(s);
					return;
				}
			}
			if (null!=s)
			{
				s.Close();
			}
		}
		
		private void AcceptCB(System.IAsyncResult ar)
		{
			arAccept = null;
			try
			{
				Socket s = sAccept.EndAccept(ar);
				if (AcceptIncomingCancelling)
				{
					AcceptIncomingCancelling = false;
					s.Close();
					return;
				}
				IncomingConnection(s);
			}
			catch (SocketException ex)
			{
				// 10004 is the Winsock interrupted-call code and is not logged.
				if (10004 != ex.ErrorCode)
				{
					WriteException(ex, "Accept Failed");
				}
			}
			catch (Exception ex)
			{
				WriteException(ex);
			}
			// Accepting is re-armed after every completion, failures included, until disposed or
			// switched off.
			if (!ClosingResources && AcceptIncoming)
			{
				arAccept = sAccept.BeginAccept(cbAccept, null);
			}
		}
		/// <summary>
		/// Shared by all servers for callbacks not given their own thread.
		/// </summary>
		static protected InvokeQueueAsyncCall iqac = new InvokeQueueAsyncCall(2);
	}
	/// <summary>
	/// Server for incoming UDP datagrams.
	/// </summary>
	public class SocketServerUdp : SocketServerBase
	{
		public delegate void IncomingData(object sender, EndPoint ep, BufferOffset boData);
		private IncomingData incomingData;
		public event IncomingData OnIncomingData
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				incomingData += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				incomingData -= value;
			}
		}
		/// <summary>
		/// Field initializers run before the base constructor, so sClose and MaxIncomingPacketSize
		/// exist when the base constructor starts receiving.
		/// </summary>
		Socket sClose = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp); // used to unblock a pending receive when closing
		public uint MaxIncomingPacketSize = 4096;

		public SocketServerUdp(int PortDesired, bool acceptIncomingInitial) : base(PortDesired, acceptIncomingInitial)
		{
		}

		protected override Socket CreateAndPrepAcceptingSocket(int Port)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			IPEndPoint ipepr = new IPEndPoint(IPAddress.Any, Port);
			s.Bind(ipepr);
			s.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket,System.Net.Sockets.SocketOptionName.Broadcast,1);
			return s;
		}
		protected override void CancelAcceptIncomingThump()
		{
			// A zero-length datagram to our own port completes the pending receive.
			sClose.SendTo(new byte[]{}, new IPEndPoint(Stuff.Ks.addrLocalHost, PortActual));
		}
		~SocketServerUdp()
		{
			sClose.Close();
		}
		protected override void AccepterBound()
		{
			// A new buffer per receive travels as AsyncState, so the BufferOffset handed to
			// subscribers is not overwritten by the next datagram.
			byte[] buf = new byte[MaxIncomingPacketSize];
			if (null == cbAccept)
			{
				cbAccept = new System.AsyncCallback(AcceptCB);
			}
			int i = 0;
			// To solve infrequently occuring (like yearly) "An exception occurred in the Begin operation.  404:No such host is known."
			while (true)
			{
				EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
				try
				{
					arAccept = sAccept.BeginReceiveFrom(buf, 0, buf.Length, SocketFlags.None, ref ep, cbAccept, buf);
				}
				catch (Exception ex)
				{
					// Retries every 50 ms until it succeeds; logs at 14, 29, 44 and so on
					// consecutive failures.
					if (++i % 15 == 14)
					{
						DebugMessages.WriteException(ex, $"{i} Consecutive exceptions during SocketServerUdp::AccepterBound::BeginReceiveFrom");
					}
					System.Threading.Thread.Sleep(50);
					continue;
				}
				break;
			}
		}

		private AsyncCallback cbAccept = null; // accept callback
		private void AcceptCB(IAsyncResult ar)
		{
			arAccept = null;
			try
			{
				EndPoint ep = new IPEndPoint(0, 0);
				int readBytes = sAccept.EndReceiveFrom(ar, ref ep);
				if (AcceptIncomingCancelling)
				{
					AcceptIncomingCancelling = false;
					return;
				}
				IncomingConnection(ep, new BufferOffset((byte[]) ar.AsyncState, 0, readBytes));
			}
			catch (SocketException ex)
			{
				if (10004 != ex.ErrorCode)
				{
					WriteException(ex, "Accept Failed");
				}
			}
			catch (Exception ex)
			{
				WriteException(ex); // "Accept" poorly chosen terminology in this case
			}
			if (!ClosingResources && AcceptIncoming)
			{
				AccepterBound();
			}
		}

		/// <summary>
		/// Override this function for different handling of incoming datagrams.
		/// </summary>
		protected virtual void IncomingConnection(EndPoint epr, BufferOffset bo)
		{
			// TestIncoming runs only when someone is subscribed, so without subscribers datagrams
			// are neither counted nor checked. Subscriber exceptions are swallowed.
			if (null != incomingData && TestIncoming(epr, null))
			{
				try
				{
					incomingData(this, epr, bo);
				}
				catch (Exception)
				{}
			}
		}
	}
}
