using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QUANEVIK.Servent;
using QUANEVIK.Servent.TransferStuff;
using QUANEVIK.ZALDETOR;
using Xunit;

namespace QUANEVIK.Tests
{
	/// <summary>
	/// Servents built the way App.InitializeServent builds them, each in its own folder, on
	/// 127.0.0.1 only: a server sharing three files, a server that accepts no incoming connections
	/// sharing the same files, and a downloading client (built last, as TransferList.Instance is the
	/// newest list).
	/// </summary>
	public class WebserverFixture : IDisposable
	{
		public const int Wait = 60000;
		public readonly string root;
		public readonly Servents server, serverFirewalled, client;
		public readonly string fileSmall, fileBig, filePushed;

		public class Servents
		{
			public ServentManager sm;
			public ServentWebserver ws;
			public ServentDownloads sd;
			public ServentGnutella sg;
		}

		public WebserverFixture()
		{
			string cwd = Environment.CurrentDirectory;
			root = Path.Combine(Path.GetTempPath(), "webserver-" + Path.GetRandomFileName());
			string shared = Path.Combine(root, "files");
			Directory.CreateDirectory(shared);
			Random rnd = new Random(7);
			byte[] small = new byte[150000];
			rnd.NextBytes(small);
			fileSmall = Path.Combine(shared, "song one.mp3");
			File.WriteAllBytes(fileSmall, small);
			byte[] big = new byte[4000000];
			rnd.NextBytes(big);
			fileBig = Path.Combine(shared, "movie.mpg");
			File.WriteAllBytes(fileBig, big);
			byte[] pushed = new byte[120000];
			rnd.NextBytes(pushed);
			filePushed = Path.Combine(shared, "clip.avi");
			File.WriteAllBytes(filePushed, pushed);

			ServentGnutella.Vs.MulticastGnutella = "127.0.0.1:" + FreePort();
			try
			{
				// One at a time: the first indexing fills MetaDataExtractor's shared field table
				// through WinForms, which two walker threads must not do at once.
				server = Build(Path.Combine(root, "server"), "QUANEVIK test", true, shared);
				WaitFor(() => Indexed(server), "files indexed");
				serverFirewalled = Build(Path.Combine(root, "firewalled"), "QUANEVIK test", false, shared);
				WaitFor(() => Indexed(serverFirewalled), "files indexed");
				client = Build(Path.Combine(root, "client"), "QUANEVIK test", true, null);
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
			}
			// The transfer loader aborts browse-host transfers 3 s after Run; let it pass.
			Thread.Sleep(4000);
		}

		/// <summary>
		/// A servent built as App.InitializeServent builds it, in the folder dir (the current
		/// directory from then on), started; beforeRun may set it up further before it runs.
		/// </summary>
		public static Servents Build(string dir, string userAgent, bool acceptIncoming, string shared, Action<Servents> beforeRun = null)
		{
			Environment.CurrentDirectory = Directory.CreateDirectory(dir).FullName;
			Servents s = new Servents();
			s.sm = new ServentManager(null, null);
			s.sm.UserAgent = userAgent;
			s.sm.AutoConnect = false;
			s.sm.LocalServerPortDesired = (ushort)FreePort();
			if (!acceptIncoming)
				s.sm.AcceptIncomingAffinity = AlwaysNever.Always;
			s.ws = new ServentWebserver(s.sm, s.sm.stats);
			s.sd = new ServentDownloads(s.sm, s.sm.stats);
			s.sg = new ServentGnutella(s.sm, s.ws, s.sd, s.sm.stats, null);
			s.sm.servents.Add(s.ws);
			s.sm.servents.Add(s.sd);
			s.sm.servents.Add(s.sg);
			if (null != shared)
				s.sm.fs.AddDirectory(shared, true);
			if (null != beforeRun)
				beforeRun(s);
			s.sm.Run();
			AppFixture.Whitelist(s.sm);
			return s;
		}

		static bool Indexed(Servents s)
		{
			ICollection items = s.sm.fs.AllItems;
			if (3 != items.Count)
				return false;
			foreach (FileSystem.IItem i in items)
				if (!i.IsReady)
					return false;
			return true;
		}

		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public static void WaitFor(Func<bool> done, string what)
		{
			int tcEnd = Environment.TickCount + Wait;
			while (!done())
			{
				if (Environment.TickCount - tcEnd > 0)
					throw new TimeoutException("timed out waiting for: " + what);
				Thread.Sleep(100);
			}
		}

		public FileSystem.IItem Item(Servents s, string path)
		{
			foreach (FileSystem.IItem i in s.sm.fs.AllItems)
				if (Path.GetFileName(path) == i.Name)
					return i;
			return null;
		}

		/// <summary>
		/// The push for the hit as it reaches the firewalled server, which connects out to the
		/// client with its GIV.
		/// </summary>
		public bool PushToFirewalled(Hit hit)
		{
			Push p = new Push();
			p.FileIndex = hit.FileIndex;
			p.Addr = IPAddress.Loopback;
			p.Port = client.sm.LocalServerPortActual;
			p.ServentId = (byte[])hit.ServentID.Clone();
			return serverFirewalled.ws.ConnectToGiv(p.ep, p);
		}

		public void Dispose()
		{
			foreach (Servents s in new Servents[] { client, serverFirewalled, server })
			{
				if (null == s)
					continue;
				try
				{
					foreach (Connection c in s.sm.GetConnections(null))
						c.Close("Test over");
					s.sm.serv.Dispose();
					if (null != s.sm.servU)
						s.sm.servU.Dispose();
					// A walker left with files to index after its folder is gone logs an error each second.
					WaitFor(() => 0 == s.sm.fs.LeftToBeIndexed, "files indexed");
				}
				catch (Exception)
				{
				}
			}
			try
			{
				Directory.Delete(root, true);
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>
	/// The servents change the current directory while they are built and use WinForms from their
	/// file system walkers, so their tests run apart from the others.
	/// </summary>
	[CollectionDefinition("Servents", DisableParallelization = true)]
	public class ServentsCollection : ICollectionFixture<WebserverFixture>
	{
	}

	[Collection("Servents")]
	public class WebserverTests
	{
		readonly WebserverFixture f;

		public WebserverTests(WebserverFixture f)
		{
			this.f = f;
		}

		Transfer Download(Hit hit, Action<Transfer> before)
		{
			// Held back until the test has set the transfer up.
			hit.tcEarliestPossibleRetryAttempt = int.MaxValue;
			Transfer t = f.client.sd.transfers.Add(hit);
			if (null != before)
				before(t);
			hit.tcEarliestPossibleRetryAttempt = 0;
			f.client.sd.WatermarkTickle();
			return t;
		}

		static string[] UploadLog(WebserverFixture.Servents s)
		{
			ArrayList lines = new ArrayList();
			foreach (string file in s.ws.log.GetFileNames())
				using (StreamReader sr = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
					lines.AddRange(sr.ReadToEnd().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
			return (string[])lines.ToArray(typeof(string));
		}

		[Fact]
		public void DownloadOfSharedFileYieldsIdenticalBytes()
		{
			FileSystem.IItem item = f.Item(f.server, f.fileSmall);
			Uri uri = ServentGnutella.CreateUri(null, IPAddress.Loopback, f.server.sm.LocalServerPortActual, item.FileIndex, item.Name);
			Transfer t = Download(new Hit(uri, item.Name, item.Length), null);

			WebserverFixture.WaitFor(() => Transfer.State.Complete == t.state, "download complete");
			Assert.Equal(File.ReadAllBytes(f.fileSmall), File.ReadAllBytes(t.localFileID.FullName));
			// The servent's own stats feed the "have uploaded" flag of its query hits.
			Assert.True(f.server.sm.stats.Get(ConnectionWebserver.Strings.UploadBegun).Val > 0);
			Assert.Contains(UploadLog(f.server), l => l.Contains(item.Name));
			Assert.True(item.Requests > 0);

			// A request started through the shared queue hands its caller's state back.
			object state = null;
			ManualResetEvent answered = new ManualResetEvent(false);
			WebRequest req = WebRequest.Create(uri);
			new BeginGetResponse(req, delegate (IAsyncResult ar)
			{
				state = ar.AsyncState;
				req.EndGetResponse(ar).Close();
				answered.Set();
			}, "BeginGetResponse", "mine").Begin();
			Assert.True(answered.WaitOne(WebserverFixture.Wait), "no answer");
			Assert.Equal("mine", state);
		}

		[Fact]
		public void PartialFileResumesWithRange()
		{
			FileSystem.IItem item = f.Item(f.server, f.fileBig);
			byte[] source = File.ReadAllBytes(f.fileBig);
			const int have = 1500000;
			Uri uri = ServentGnutella.CreateUri(null, "127.0.0.1", f.server.sm.LocalServerPortActual, (string)item.URNs[0]);
			Transfer t = Download(new Hit(uri, item.Name, item.Length), delegate (Transfer tr)
			{
				// The first part is already on disk, as a stopped download leaves it.
				Hit h = (Hit)tr.HitList[0];
				Span s = tr.CreateSpan(h, true);
				s.bytesDesired = have;
				s.Write(source, 0, have);
				s.Close();
			});

			WebserverFixture.WaitFor(() => Transfer.State.Complete == t.state, "resumed download complete");
			Assert.Equal(source, File.ReadAllBytes(t.localFileID.FullName));
			// The server was asked for the rest only.
			Assert.Contains(UploadLog(f.server), l => l.Contains(item.Name) && l.Split(',')[5] == have.ToString());
		}

		[Fact]
		public void PartialFileThatCannotBeOpenedFailsTheWrite()
		{
			Hit hit = new Hit(new Uri(string.Format("http://127.0.0.1:{0}/get/1/blocked.bin", WebserverFixture.FreePort())), "blocked.bin", 1000);
			hit.tcEarliestPossibleRetryAttempt = int.MaxValue;
			Transfer t = f.client.sd.transfers.Add(hit);
			Span s = t.CreateSpan((Hit)t.HitList[0], true);
			// A folder holds the partial file's name.
			s.FileNameLocal = "blocked.bin";
			string folder = Directory.CreateDirectory(Path.Combine(f.client.sm.fs.PathPartials, s.FileNameLocal)).FullName;
			try
			{
				Assert.ThrowsAny<Exception>(() => s.Write(new byte[100], 0, 100));
				Assert.Equal(0L, s.bytesProcessed);
			}
			finally
			{
				s.Close();
				t.Abort();
				Directory.Delete(folder);
			}
		}

		[Fact]
		public void TwoSourcesStartingAtOnceAskForDifferentRegions()
		{
			Uri uri = new Uri(string.Format("http://127.0.0.1:{0}/get/1/two%20sources.bin", WebserverFixture.FreePort()));
			Hit hit = new Hit(uri, "two sources.bin", 100000);
			// Held back: the spans are asked for here, as two connections ask before either has data.
			hit.tcEarliestPossibleRetryAttempt = int.MaxValue;
			Transfer t = f.client.sd.transfers.Add(hit);
			hit = (Hit)t.HitList[0];
			Span first = t.CreateSpan(hit, true);
			Span second = t.CreateSpan(hit, true);
			try
			{
				Assert.Equal(first.offsetRemoteStart + first.bytesDesired, second.offsetRemoteStart);
			}
			finally
			{
				first.Close();
				second.Close();
				t.Abort();
			}
		}

		[Fact]
		public void RequestPastTheUploadSlotsIsQueued()
		{
			int highWater = ServentWebserver.Limits.UploadHighWater;
			ServentWebserver.Limits.UploadHighWater = 1;
			Socket holder = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ArrayList logs = ArrayList.Synchronized(new ArrayList());
			SimpleEvent.SimpleEventHandler onLog = delegate (object sender, SimpleEvent.SimpleEventArgs e)
			{
				if (e.state is Connection.CLog)
					logs.Add(((Connection.CLog)e.state).Message);
			};
			f.client.sm.LogEvent.OnSimpleEventHandler += onLog;
			Transfer t = null;
			try
			{
				// Keep-alive sessions of earlier downloads would hold slots too.
				foreach (Connection c in f.server.sm.GetConnections(typeof(ConnectionWebserver)))
					c.Close("Test starts from an idle server");
				// Another downloader holds the only slot on a kept-alive connection.
				FileSystem.IItem big = f.Item(f.server, f.fileBig);
				holder.ReceiveTimeout = WebserverFixture.Wait;
				holder.Connect(IPAddress.Loopback, f.server.sm.LocalServerPortActual);
				holder.Send(Encoding.ASCII.GetBytes(string.Format("GET /uri-res/N2R?{0} HTTP/1.1\r\nHost: 127.0.0.1\r\nRange: bytes=0-99\r\n\r\n", big.URNs[0])));
				byte[] buf = new byte[16];
				Assert.Equal(16, holder.Receive(buf));
				Assert.StartsWith("HTTP/1.1 206", Encoding.ASCII.GetString(buf));

				long queuedBefore = f.server.sm.stats.GetVal(ConnectionWebserver.Strings.UploadQueued);
				FileSystem.IItem item = f.Item(f.server, f.fileSmall);
				Uri uri = ServentGnutella.CreateUri(null, IPAddress.Loopback, f.server.sm.LocalServerPortActual, item.FileIndex, item.Name);
				t = Download(new Hit(uri, "queued " + item.Name, item.Length), null);

				// The downloader read X-Queue from the 503 and waits for its next poll.
				WebserverFixture.WaitFor(() => Array.Exists(logs.ToArray(), m => ((string)m).StartsWith("DownloadQueue Sleeping")), "client queued");
				Assert.Equal(queuedBefore + 1, f.server.sm.stats.GetVal(ConnectionWebserver.Strings.UploadQueued));
				Assert.Equal(1, f.server.ws.DownloadQueue.Count);
				Assert.NotEqual(Transfer.State.Complete, t.state);
			}
			finally
			{
				f.client.sm.LogEvent.OnSimpleEventHandler -= onLog;
				ServentWebserver.Limits.UploadHighWater = highWater;
				holder.Close();
				if (null != t)
					t.Abort();
				// The queued downloader would otherwise keep its host busy until its next poll.
				foreach (Connection c in f.client.sm.GetConnections(typeof(ConnectionDownload)))
					c.Close("Test over");
				foreach (Connection c in f.server.sm.GetConnections(typeof(ConnectionWebserver)))
					c.Close("Test over");
			}
		}

		[Fact]
		public void PushedServentConnectsOutWithGivAndTheFileArrives()
		{
			Assert.False(f.serverFirewalled.sm.AcceptIncoming);
			FileSystem.IItem item = f.Item(f.serverFirewalled, f.filePushed);
			// A firewalled source's hit: no usable address, its servent id and file index.
			Hit hit = new Hit(ServentGnutella.CreateUri(null, IPAddress.Any, 0, item.FileIndex, item.Name), item.Name, item.Length);
			hit.Push = true;
			hit.FileIndex = item.FileIndex;
			hit.ServentID = (byte[])f.serverFirewalled.sm.ServentId.Clone();
			Transfer t = Download(hit, null);
			// The client asks for the push once its own attempt has failed and let go of its span;
			// a GIV before that would find the file taken and nothing to fetch.
			WebserverFixture.WaitFor(() => 0 < hit.Attempts && 0 == t.SpansActive, "the client's attempt over");

			// The push as ServentGnutella.PushToActivePeers builds it, handed on the way
			// ServentGnutella.ReceivedPush hands a push for this servent.
			Assert.True(f.PushToFirewalled(hit));

			WebserverFixture.WaitFor(() => Transfer.State.Complete == t.state, "pushed download complete");
			Assert.Equal(File.ReadAllBytes(f.filePushed), File.ReadAllBytes(t.localFileID.FullName));
			Assert.True(f.serverFirewalled.sm.stats.GetVal(ConnectionWebserver.Strings.GivSent) > 0);
		}

		[Fact]
		public void BrowseLeftPendingByTheLastRunIsAbortedAtStart()
		{
			string cwd = Environment.CurrentDirectory;
			string pending = Path.Combine(f.root, "restart", "Transfers", "Pending");
			try
			{
				WebserverFixture.Build(Path.Combine(f.root, "restart"), "QUANEVIK test", true, null, delegate (WebserverFixture.Servents p)
				{
					// As the last run left it: saved in Transfers/Pending, not in the list.
					Hit hit = new Hit(new UriBuilder("http", "127.0.0.1", 1).Uri, "listing.gp", -1);
					hit.tcEarliestPossibleRetryAttempt = int.MaxValue;
					Transfer t = p.sd.transfers.Add(hit);
					t.purpose = Transfer.Purpose.BrowseHost;
					t.Save(true);
					p.sd.transfers.Transfers.Remove(t);
				});
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
				typeof(TransferList).GetField("Instance_p", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, f.client.sd.transfers);
			}
			Assert.Single(Directory.GetFiles(pending));
			WebserverFixture.WaitFor(() => 0 == Directory.GetFiles(pending).Length, "the browse aborted");
		}

		[Fact]
		public void ProxiedHitDownloadsThroughTheProxysPushAndGiv()
		{
			// A download proxy sharing nothing, its address set by hand to 127.0.0.1, and a
			// firewalled source linked to it over Gnutella.
			string root = Path.Combine(f.root, "proxy");
			string shared = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
			byte[] body = new byte[90000];
			new Random(9).NextBytes(body);
			File.WriteAllBytes(Path.Combine(shared, "proxied.ogg"), body);
			string cwd = Environment.CurrentDirectory;
			WebserverFixture.Servents proxy, source;
			try
			{
				proxy = WebserverFixture.Build(Path.Combine(root, "proxy"), "QUANEVIK test", true, null, delegate (WebserverFixture.Servents p)
				{
					p.sg.ultraPeerAffinity = AlwaysNeverAutomatic.Always;
					p.sm.AddressSetting = AutomaticManual.Manual;
					p.sm.ipAddrManualString = "127.0.0.1";
				});
				source = WebserverFixture.Build(Path.Combine(root, "source"), "QUANEVIK test", false, shared);
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
				typeof(TransferList).GetField("Instance_p", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, f.client.sd.transfers);
			}
			WebserverFixture.WaitFor(() => 1 == source.sm.fs.NumSharedFiles, "the source's file indexed");
			source.sg.CreateAndAppendPong("127.0.0.1", (ushort)proxy.sm.LocalServerPortActual, true);
			ConnectionGnutellaGnet link = null;
			WebserverFixture.WaitFor(delegate
			{
				foreach (ConnectionGnutellaGnet c in proxy.sm.GetConnections(typeof(ConnectionGnutellaGnet)))
					if (c.ActiveConnection)
						link = c;
				return null != link;
			}, "the source's link");

			// The source's hit, turned into the proxy's own as ServentGnutella relays it.
			FileSystem.IItem item = f.Item(source, "proxied.ogg");
			QueryHit qh = new QueryHit(new FileSystem.IItem[] { item }, 0, 1, IPAddress.Loopback, 0, source.sm.ServentId, Stuff.Ks.bufferOffsetEmpty, null);
			source.sg.InitTrailer(qh);
			// As the program (App sets its vendor code) sends it: its hits are fetched by urn.
			qh.Trailer.VendorCode = "QNVK";
			QueryHit proxied = proxy.sm.downloadProxy.Transform(qh, link.ServentAddress, proxy.sm.LocalServerPortActual, link.ID, false);
			Hit hit = new Hit(proxied.GenerateHeader(), proxied, proxied.GetHits()[0]);
			Assert.Contains("/uri-res/N2R?", hit.uri_s);
			Transfer t = Download(hit, null);

			WebserverFixture.WaitFor(() => Transfer.State.Complete == t.state, "proxied download complete");
			Assert.Equal(body, File.ReadAllBytes(t.localFileID.FullName));
			Assert.True(source.sm.stats.GetVal(ConnectionWebserver.Strings.GivSent) > 0);

			// From a source that numbers its files in a row, a later hit's push carries its own index.
			QueryHit pair = new QueryHit(new FileSystem.IItem[] { item, f.Item(f.server, f.fileSmall) }, 0, 2, IPAddress.Loopback, 0, source.sm.ServentId, Stuff.Ks.bufferOffsetEmpty, null);
			source.sg.InitTrailer(pair);
			pair.GetHits()[0].FileIndex = 7;
			pair.GetHits()[1].FileIndex = 8;
			int indexRemote;
			proxy.sm.downloadProxy.Find(proxy.sm.downloadProxy.Transform(pair, link.ServentAddress, proxy.sm.LocalServerPortActual, link.ID, true).GetHits()[1].FileIndex, out indexRemote);
			Assert.Equal(8, indexRemote);
			link.Close("Test over");
		}
	}
}
