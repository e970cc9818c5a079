/*
 * Exercises SocketServer's handshake dispatch and SocketSleeve's writes, relaying and read timeout
 * over real loopback TCP connections. Pair, FreePort and ReceiveExactly supply the sockets and the
 * exact-length reads the tests assert on. Every test releases its sockets, sleeves and server in a
 * finally block.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QUANEVIK.ZALDETOR;
using Xunit;

namespace QUANEVIK.Tests
{
	public class SocketSleeveTests
	{
		/// <summary>
		/// Milliseconds used as the receive timeout and as the limit on every wait, so a stalled
		/// peer fails the test instead of hanging it.
		/// </summary>
		const int Wait = 10000;

		/// <summary>
		/// A connected pair on 127.0.0.1: [0] the client end, [1] the accepted end.
		/// </summary>
		static Socket[] Pair()
		{
			// Port 0 lets the system pick a free port; the connect below succeeds before
			// AcceptSocket because the listener queues the pending connection.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			try
			{
				Socket c = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				c.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port));
				Socket a = l.AcceptSocket();
				c.ReceiveTimeout = Wait;
				a.ReceiveTimeout = Wait;
				return new Socket[] { c, a };
			}
			finally
			{
				// Stopping the listener only ends accepting; the accepted socket returned above
				// stays connected.
				l.Stop();
			}
		}

		/// <summary>
		/// The port is released before returning, so it is only likely, not certain, to still be
		/// free when the server binds it.
		/// </summary>
		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static byte[] ReceiveExactly(Socket s, int count)
		{
			byte[] b = new byte[count];
			int have = 0;
			while (have < count)
			{
				// Receive may hand back fewer bytes than asked for; for example, 23 bytes arriving
				// as 10 and 13 take two passes, each filling from offset have.
				int n = s.Receive(b, have, count - have, SocketFlags.None);
				// Zero means the peer closed, so the loop throws with how far it got.
				if (n <= 0)
				{
					throw new IOException($"closed after {have} of {count} bytes");
				}
				have += n;
			}
			return b;
		}

		static string ReceiveString(Socket s, int count)
		{
			return Encoding.ASCII.GetString(ReceiveExactly(s, count));
		}

		/// <summary>
		/// Records one handshake callback's arguments for the assertions.
		/// </summary>
		class Handed
		{
			public object UserData;
			public byte[] buf;
			public Socket s;
		}

		[Fact]
		public void SocketServerHandsHeadersToTheHandshakeMatchingTheFirstBytes()
		{
			// Synchronized because the callback runs on a server thread while the test thread
			// reads the list.
			ArrayList handed = ArrayList.Synchronized(new ArrayList());
			AutoResetEvent arrived = new AutoResetEvent(false);
			SocketServer.Handshake.Callback cb = delegate(Socket s, object UserData, byte[] buf)
			{
				Handed h = new Handed();
				h.UserData = UserData;
				h.buf = buf;
				h.s = s;
				handed.Add(h);
				arrived.Set();
			};
			SocketServer.Handshake[] handshakes =
			{
				new SocketServer.Handshake(cb, "GET", true, "GET ", 10000, Stuff.RegexCommon.RNRN),
				new SocketServer.Handshake(cb, "GNUTELLA", true, "GNUTELLA ", 10000, Stuff.RegexCommon.RNRNorNN),
			};
			SocketServer serv = new SocketServer(FreePort(), handshakes, 5000, true);
			Socket c = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				c.ReceiveTimeout = Wait;
				c.Connect(new IPEndPoint(IPAddress.Loopback, serv.PortActual));
				// The prefix arrives in two parts, so the server must read past its shortest
				// prefix ("GET ") before it can tell GNUTELLA apart.
				string headers = "GNUTELLA CONNECT/0.6\r\nUser-Agent: test\r\n\r\n";
				// Four bytes match the length of "GET " but not its content, and the pause keeps
				// them a separate arrival.
				c.Send(Encoding.ASCII.GetBytes("GNUT"));
				Thread.Sleep(200);
				c.Send(Encoding.ASCII.GetBytes(headers.Substring(4)));

				Assert.True(arrived.WaitOne(Wait), "no handshake callback");
				Assert.Single(handed);
				Handed h = (Handed)handed[0];
				Assert.Equal("GNUTELLA", h.UserData);
				Assert.Equal(headers, Encoding.ASCII.GetString(h.buf));

				// The socket handed over is the live connection.
				h.s.Send(Encoding.ASCII.GetBytes("GNUTELLA/0.6 200 OK\r\n\r\n"));
				// 23 is the byte length of the reply sent just above.
				Assert.Equal("GNUTELLA/0.6 200 OK\r\n\r\n", ReceiveString(c, 23));
				h.s.Close();
			}
			finally
			{
				c.Close();
				serv.Dispose();
			}
		}

		[Fact]
		public void WrittenPiecesArriveIntactAndInOrder()
		{
			Socket[] p = Pair();
			SocketSleeve ss = new SocketSleeve(p[1], null);
			try
			{
				int failures = 0, completions = 0;
				// Starts at 1 so the count cannot reach zero before every piece's AddCount; the
				// matching Signal comes after both bursts.
				CountdownEvent done = new CountdownEvent(1);
				SocketSleeve.CompletionProc cp = delegate(SocketSleeve.Return r)
				{
					if (!r.Success)
					{
						Interlocked.Increment(ref failures);
					}
					Interlocked.Increment(ref completions);
					done.Signal();
				};
				MemoryStream expected = new MemoryStream();
				Random rnd = new Random(5);
				int pieces = 0;
				// Many pieces in a burst, so later ones queue behind a send in flight, each built in
				// the same buffer as ServentGnutella builds its packets.
				byte[] b = new byte[701];
				for (int i = 0; i < 300; i++)
				{
					rnd.NextBytes(b);
					// off falls in 0..700 and count in 1..701-off, so every piece is nonempty and
					// inside b; off 700 gives count 1.
					int off = rnd.Next(b.Length);
					int count = 1 + rnd.Next(b.Length - off);
					expected.Write(b, off, count);
					done.AddCount();
					pieces++;
					// b is refilled on the next pass, so the bytes received matching expected
					// shows each piece was taken intact when written.
					ss.Write(cp, i, b, off, count, true);
				}
				Assert.Equal(expected.ToArray(), ReceiveExactly(p[0], (int)expected.Length));

				// Pieces written without send wait for Flush.
				expected.SetLength(0);
				for (int i = 0; i < 3; i++)
				{
					b = Encoding.ASCII.GetBytes("held" + i);
					expected.Write(b, 0, b.Length);
					done.AddCount();
					pieces++;
					ss.Write(cp, "held", b, b.Length);
				}
				// Poll waits 300000 microseconds (0.3 s) and must find nothing to read while the
				// three pieces are held.
				Assert.False(p[0].Poll(300000, SelectMode.SelectRead));
				// The three held writes are still queued, none sent.
				Assert.Equal(3, ss.WriteQueueLen);
				ss.Flush(true);
				Assert.Equal(0, ss.WriteQueueLen);
				Assert.Equal(expected.ToArray(), ReceiveExactly(p[0], (int)expected.Length));

				// Drops the initial count, leaving only the pieces' completions to wait for.
				done.Signal();
				Assert.True(done.Wait(Wait), "completion procs missing");
				Assert.Equal(pieces, completions);
				Assert.Equal(0, failures);
			}
			finally
			{
				ss.Close();
				p[0].Close();
			}
		}

		[Fact]
		public void ExtensionCordRelaysBothWaysThroughItsTransformer()
		{
			Socket[] pa = Pair();
			Socket[] pb = Pair();
			SocketSleeve a = new SocketSleeve(pa[1], null);
			SocketSleeve b = new SocketSleeve(pb[1], null, null, null);
			try
			{
				SocketSleeve.ExtensionCord ec = new SocketSleeve.ExtensionCord(a, b);
				ec.transformer = delegate(bool toA, byte[] buf)
				{
					string s = Encoding.ASCII.GetString(buf);
					return Encoding.ASCII.GetBytes(toA ? "<" + s + ">" : s.ToUpperInvariant());
				};
				ec.ChitChat();

				pa[0].Send(Encoding.ASCII.GetBytes("hello"));
				Assert.Equal("HELLO", ReceiveString(pb[0], 5));
				pb[0].Send(Encoding.ASCII.GetBytes("world"));
				Assert.Equal("<world>", ReceiveString(pa[0], 7));
				pa[0].Send(Encoding.ASCII.GetBytes("again"));
				Assert.Equal("AGAIN", ReceiveString(pb[0], 5));

				// One side hanging up closes the other.
				pb[0].Close();
				// A receive of 0 bytes means the relay closed this side after the other side hung
				// up.
				Assert.Equal(0, pa[0].Receive(new byte[16]));
			}
			finally
			{
				a.Close();
				b.Close();
				pa[0].Close();
				pb[0].Close();
			}
		}

		[Fact]
		public void ReadThatGetsNothingTimesOutThroughItsCompletionProc()
		{
			Socket[] p = Pair();
			SocketSleeve ss = new SocketSleeve(p[1], null);
			try
			{
				SocketSleeve.Return got = null;
				ManualResetEvent done = new ManualResetEvent(false);
				object ud = new object();
				int tcStart = Environment.TickCount;
				ss.Read(delegate(SocketSleeve.Return r)
				{
					got = r;
					done.Set();
				}, ud, 10, null, null, 400, 400);

				Assert.True(done.WaitOne(Wait), "the read never completed");
				// The completion cannot come before the 400 ms timeout passed to Read.
				Assert.True(Environment.TickCount - tcStart >= 400);
				Assert.False(got.Success);
				Assert.Same(ud, got.UserData);
				// The Return links back to the sleeve that issued the request.
				Assert.Same(ss, got.request.ss);
				Assert.Empty(got.Buf);
				// The timed-out sleeve closed its socket.
				Assert.Equal(0, p[0].Receive(new byte[16]));
			}
			finally
			{
				ss.Close();
				p[0].Close();
			}
		}
	}
}
