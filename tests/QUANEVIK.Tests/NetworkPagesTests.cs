using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using QUANEVIK.Servent;
using QUANEVIK.Servent.Extensions;
using QUANEVIK.Servent.TransferStuff;
using QUANEVIK.Servent.VendorMessages;
using QUANEVIK.Swapper;
using QUANEVIK.ZALDETOR;
using Xunit;
using static QUANEVIK.Tests.PageParts;

namespace QUANEVIK.Tests
{
	/// <summary>
	/// Two instances on 127.0.0.1: the servent of the one App, started as App.Initialize2 and 3
	/// start it (GUESS on, so TCP and UDP share its port), and a peer built as WebserverFixture
	/// builds its servents, an ultrapeer sharing one file. Neither connects on its own; both are
	/// started once for the process.
	/// </summary>
	static class TwoInstances
	{
		public static WebserverFixture.Servents peer;

		static bool started;

		public static void Start(AppFixture f)
		{
			if (started)
				return;
			started = true;
			f.StartServent();
			ExtensionDataGuess.Vs.On = true;

			string cwd = Environment.CurrentDirectory;
			string dir = Path.Combine(Path.GetTempPath(), "NetworkPeer" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "files"));
			File.WriteAllBytes(Path.Combine(dir, "files", "song one.mp3"), new byte[30000]);
			WebserverFixture.Servents s;
			try
			{
				s = WebserverFixture.Build(dir, "QUANEVIK peer", true, Path.Combine(dir, "files"), p => p.sg.ultraPeerAffinity = AlwaysNeverAutomatic.Always);
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
				// TransferList.Instance() is the newest list; the App's spans keep using the App's.
				typeof(TransferList).GetField("Instance_p", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, f.app.serventDownloads.transfers);
			}
			WebserverFixture.WaitFor(() => 1 == s.sm.fs.NumSharedFiles, "the peer's file indexed");
			// The transfer loader aborts browse-host transfers 3 s after Run.
			System.Threading.Thread.Sleep(4000);
			peer = s;
		}

		public static ushort PeerPort { get { return (ushort)peer.sm.LocalServerPortActual; } }

		/// <summary>The App's active link to the peer, or null.</summary>
		public static ConnectionGnutellaGnet Link(App app)
		{
			foreach (ConnectionGnutellaGnet c in app.serventManager.GetConnections(typeof(ConnectionGnutellaGnet)))
				if (c.ActiveConnection && PeerPort == c.RemoteHost.Port)
					return c;
			return null;
		}

		/// <summary>The peer's end of that link.</summary>
		public static ConnectionGnutellaGnet PeerEnd(App app)
		{
			foreach (ConnectionGnutellaGnet c in peer.sm.GetConnections(typeof(ConnectionGnutellaGnet)))
				if (c.ActiveConnection && app.serventManager.LocalServerPortActual == c.RemoteConnectablePort)
					return c;
			return null;
		}

		/// <summary>Closes the App's links to the peer, so a test starts with an outgoing one of its own.</summary>
		public static void Unlink(App app)
		{
			for (ConnectionGnutellaGnet c = Link(app); null != c; c = Link(app))
				c.Close("Test starts unlinked");
			WebserverFixture.WaitFor(() => null == PeerEnd(app), "the peer sees the link closed");
		}
	}

	[Collection("App")]
	public class NetworkPagesTests : IDisposable
	{
		readonly AppFixture f;

		public NetworkPagesTests(AppFixture f)
		{
			this.f = f;
			Environment.CurrentDirectory = f.dir;
			TwoInstances.Start(f);
			ExtensionDataGuess.Vs.On = true;
		}

		/// <summary>GUESS is a process-wide switch; other tests run with it off, as by default.</summary>
		public void Dispose()
		{
			ExtensionDataGuess.Vs.On = false;
		}

		/// <summary>The text of the newest TextPopup the App owns with this title; the popup is closed.</summary>
		string Popup(string title)
		{
			Form[] owned = f.app.OwnedForms;
			for (int i = owned.Length - 1; i >= 0; i--)
				if (owned[i] is QUANEVIK.ZALDETOR.Forms.TextPopup && title == owned[i].Text)
				{
					string text = Field<TextBox>(owned[i], "textBox1").Text;
					owned[i].Close();
					return text;
				}
			return null;
		}

		[Fact]
		public void ConnectToHostRefusesAMalformedEntryAndTheNewConnectionIsListedWithItsInfoUntilDisconnected()
		{
			TwoInstances.Unlink(f.app);
			ConnectionTabPage page = f.app.PageConnections;
			ListView lv = List(page);

			page.GUIHost = "127.0.0.1:port";
			Call(page, "buttonConnect_Click", null, EventArgs.Empty);
			Assert.Equal("", page.GUIHost);

			page.GUIHost = "127.0.0.1:" + TwoInstances.PeerPort;
			Call(page, "buttonConnect_Click", null, EventArgs.Empty);
			WebserverFixture.WaitFor(() => null != TwoInstances.Link(f.app), "the connection to the peer");
			ConnectionGnutellaGnet c = TwoInstances.Link(f.app);

			page.Populate();
			ListViewItem row = Row(lv, r => ((QUANEVIK.ZALDETOR.Forms.ListViewContainer.Item)r).UserData == c);
			Assert.NotNull(row);
			Assert.Equal("Active", Cell(row, "State"));
			Assert.Equal("Gnutella/Out", Cell(row, "Type"));
			Assert.Equal("QUANEVIK peer", Cell(row, "Agent"));
			Assert.DoesNotContain(":", Cell(row, "Host"));

			Select(lv, row);
			Call(page, "buttonInfo_Click", null, EventArgs.Empty);
			string info = Popup("Connection Info");
			Assert.Contains(string.Format("ID=\"{0}\"", c.ID), info);
			Assert.Contains("statureRemote=\"UltraPeer\"", info);

			Select(lv, row);
			Call(page, "buttonDisconnect_Click", null, EventArgs.Empty);
			WebserverFixture.WaitFor(() => null == TwoInstances.PeerEnd(f.app), "the peer sees the Bye");
			page.Populate();
			Assert.Null(Row(lv, r => ((QUANEVIK.ZALDETOR.Forms.ListViewContainer.Item)r).UserData == c));
			Assert.True(TwoInstances.peer.sm.stats.GetVal("Closed> State:Active Msg:Bye Incoming:201:EndUser Request") > 0);
		}

		[Fact]
		public void ContextMenuAutoConnectTogglesTheSetting()
		{
			ConnectionTabPage page = f.app.PageConnections;
			ListView lv = List(page);
			Assert.False(f.app.serventManager.AutoConnect);
			try
			{
				foreach (bool expected in new bool[] { true, false })
				{
					Call(page, "contextMenu_Popup", lv.ContextMenu, EventArgs.Empty);
					MenuItem mi = null;
					foreach (MenuItem item in lv.ContextMenu.MenuItems)
						if ("Auto Connect" == item.Text)
							mi = item;
					Assert.Equal(!expected, mi.Checked);
					mi.PerformClick();
					Assert.Equal(expected, f.app.serventManager.AutoConnect);
				}
			}
			finally
			{
				// The instances here connect only when told to.
				f.app.serventManager.AutoConnect = false;
			}
		}

		[Fact]
		public void HostsPageListsAPongConnectsToItAndBrowseQueuesABrowseHostTransferThatCompletes()
		{
			TwoInstances.Unlink(f.app);
			DiscoveredHostsTabPage page = f.app.PageHosts;
			ListView lv = List(page);
			PongList pongs = f.app.serventGnutella.pongs;
			// The servent never keeps loopback pongs (the mask is meant for real networks); lifted
			// here so the page can list the peer on 127.0.0.1.
			ArrayList masks = new ArrayList(pongs.am.Masks);
			pongs.am.Masks.Clear();
			try
			{
				pongs.FindOrAdd(new Pong(IPAddress.Loopback, TwoInstances.PeerPort, 1, 29, null));
				Field<QUANEVIK.ZALDETOR.Forms.ListViewContainer>(page, "lvc").Populate();
			}
			finally
			{
				pongs.am.Masks.AddRange(masks);
			}
			ListViewItem row = Row(lv, r => "127.0.0.1:" + TwoInstances.PeerPort == Cell(r, "Host"));
			Assert.NotNull(row);
			Assert.Equal("1", Cell(row, "Shared Files"));
			// A host list with the servent's bans, as ServentGnutella gives its own, keeps an ordinary public peer.
			PongList kept = new PongList();
			kept.amBanned = f.app.serventManager.amBanned;
			kept.FindOrAdd(new Pong(IPAddress.Parse("212.58.244.20"), 6346, 1, 29, null));
			Assert.Equal(1, kept.Count);

			Select(lv, row);
			Call(page, "buttonConnect_Click", null, EventArgs.Empty);
			WebserverFixture.WaitFor(() => null != TwoInstances.Link(f.app), "the connection to the peer");

			Select(lv, row);
			int before = f.app.serventDownloads.transfers.Transfers.Count;
			Call(page, "buttonBrowse_Click", null, EventArgs.Empty);
			Transfer t = null;
			foreach (Transfer tr in f.app.serventDownloads.transfers.Transfers)
				if (Transfer.Purpose.BrowseHost == tr.purpose && tr.FileNameRemote == string.Format("DirectoryListing(127.0.0.1_{0}).html", TwoInstances.PeerPort))
					t = tr;
			Assert.Equal(before + 1, f.app.serventDownloads.transfers.Transfers.Count);
			Assert.NotNull(t);
			WebserverFixture.WaitFor(() => Transfer.State.Complete == t.state, "the listing downloaded");
			Assert.True(t.localFileID.Length > 0);
		}

		static ServentManager.NewDescriptorEventArgs Descriptor(Payload p, bool incoming)
		{
			return new ServentManager.NewDescriptorEventArgs(null, null, new ArrayList(), p.GenerateHeader(), p, incoming, null);
		}

		[Fact]
		public void MonitorTurnsDescriptorsIntoRowsHonouringItsTypeAndDirectionFiltersAndDecodesTheSelection()
		{
			// No live traffic mixes in.
			TwoInstances.Unlink(f.app);
			MonitorTabPage page = f.app.PageMonitor;
			ListView lv = List(page);
			CheckedListBox boxes = Field<CheckedListBox>(page, "checkedListBoxMonitor");
			Call(page, "buttonClear_Click", null, EventArgs.Empty);
			for (int i = 0; i < boxes.Items.Count; i++)
				boxes.SetItemChecked(i, "Incoming Query" == (string)boxes.Items[i] || "Outgoing Pong" == (string)boxes.Items[i]);
			page.Paused = false;

			Query q = new Query(0, "song", null);
			foreach (ServentManager.NewDescriptorEventArgs e in new ServentManager.NewDescriptorEventArgs[] {
				Descriptor(q, true),
				Descriptor(q, false),
				Descriptor(new Pong(IPAddress.Loopback, 6346, 3, 4, null), true),
				Descriptor(new Pong(IPAddress.Loopback, 6347, 5, 6, null), false),
				Descriptor(Ping.InstanceNoExtensions(), true) })
				Call(page, "NewDescriptor", null, e);
			page.PeriodicUpdate();

			WebserverFixture.WaitFor(() => 2 == lv.Items.Count, "two rows");
			ListViewItem query = Row(lv, r => "Query" == Cell(r, "Type"));
			ListViewItem pong = Row(lv, r => "Pong" == Cell(r, "Type"));
			Assert.Equal("In", Cell(query, "Dir"));
			Assert.StartsWith("song", Cell(query, "Data"));
			Assert.Equal("Out", Cell(pong, "Dir"));
			Assert.Equal("127.0.0.1:6347 - 5/6", Cell(pong, "Data"));

			Select(lv, query);
			Call(page, "dataGrid_SelectedIndexChanged", null, EventArgs.Empty);
			string detail = Field<MoreInfo>(page, "moreInfo").textBoxInfo.Text;
			Assert.Contains("Type=\"Query\"", detail);
			Assert.Contains("Criteria=\"song\"", detail);
			Assert.Contains(Raw.Buf2HexString(q.GetRawData()), detail);
			page.Paused = true;
		}

		/// <summary>A ping, then the query hit of a browse-host listing for "song one.mp3".</summary>
		const string PingAndQueryHit =
			"0102030405060708090A0B0C0D0E0F10 00 07 00 00000000\r\n" +
			"a4c52731360a38daffcf13b85d54c001 81 07 00 63000000\r\n" +
			"01e318c000020208000000b7f6b333400d0300736f6e67206f6e652e6d70330075726e3a736861313a594b594e35483747\r\n" +
			"41345a57524557325453574b51334c47424244445552344c00514e564b0420200000371e66f73536651fffc93b6f07018101";

		[Fact]
		public void DebugPageDecodesPastedHexPacketsAndShowsTheServentInfo()
		{
			DebugTabPage page = f.app.PageDebug;
			TextBox input = Field<TextBox>(page, "textBoxInput");

			input.Text = PingAndQueryHit;
			Call(page, "buttonGo_Click", null, EventArgs.Empty);
			string decoded = Popup("Debug Info");
			Assert.Contains("<DescriptorHeader Type=\"Ping\"", decoded);
			Assert.Contains("<DescriptorHeader Type=\"QueryHit\"", decoded);
			Assert.Contains("song one.mp3", decoded);
			Assert.DoesNotContain("Exception", decoded);

			input.Text = PingAndQueryHit.Substring(0, PingAndQueryHit.Length - 20);
			Call(page, "buttonGo_Click", null, EventArgs.Empty);
			Assert.Contains("Not enough data for payload.  Missing 10 bytes", Popup("Debug Info"));

			Call(page, "buttonServentInfo_Click", null, EventArgs.Empty);
			Assert.Contains("<PongList", Popup("Servent Info"));
		}

		[Fact]
		public void StatsPageListsTheCountersOfEachSource()
		{
			StatsTabPage page = f.app.PageStats;
			ListView lv = List(page);
			f.app.serventManager.stats.Increment("NetworkPagesTests counter", 7L);
			page.ServentBreakdown = true;
			UiThread.Run(delegate
			{
				// The page fills as it does while seen.
				ShowPage(f.app, page);
				try
				{
					Field<QUANEVIK.ZALDETOR.Forms.ListViewContainer>(page, "lvc").Populate();
				}
				finally
				{
					page.ServentBreakdown = false;
					f.app.Hide();
				}
			});
			ListViewItem row = Row(lv, r => "NetworkPagesTests counter" == Cell(r, "Name"));
			Assert.Equal("Totals", Cell(row, "Source"));
			Assert.Equal("7", Cell(row, "Value"));
			foreach (string source in new string[] { "Generic", "SocketServer All", f.app.serventGnutella.Name })
				Assert.NotNull(Row(lv, r => source == Cell(r, "Source")));
		}

		[Fact]
		public void TracePageAppendsTraceLinesUnlessPaused()
		{
			TraceTabPage page = f.app.PageTrace;
			TextBox box = Field<TextBox>(page, "textBoxTrace");
			string shown = "NetworkPagesTests shown " + Guid.NewGuid();
			string paused = "NetworkPagesTests paused " + Guid.NewGuid();

			Trace.WriteLine(shown);
			page.GUIPaused = true;
			Trace.WriteLine(paused);
			page.GUIPaused = false;

			Assert.Contains(shown, box.Text);
			Assert.DoesNotContain(paused, box.Text);
		}

		[Fact]
		public void HandshakeVendorMessagesAreAnsweredOverTcpAndUdp()
		{
			TwoInstances.Unlink(f.app);
			ArrayList datagrams = ArrayList.Synchronized(new ArrayList());
			SocketServerUdp.IncomingData onUdp = delegate (object sender, EndPoint ep, BufferOffset bo)
			{
				if (TwoInstances.PeerPort == ((IPEndPoint)ep).Port)
					datagrams.Add(bo.size);
			};
			ArrayList incoming = ArrayList.Synchronized(new ArrayList());
			ServentManager.NewDescriptorEventHandler onDescriptor = delegate (object sender, ServentManager.NewDescriptorEventArgs e)
			{
				if (e.Incoming)
					incoming.Add(e.p);
			};
			f.app.serventManager.servU.OnIncomingData += onUdp;
			f.app.serventManager.NewDescriptor += onDescriptor;
			try
			{
				f.app.serventGnutella.CreateAndAppendPong("127.0.0.1", TwoInstances.PeerPort, true);
				WebserverFixture.WaitFor(() => null != TwoInstances.Link(f.app) && null != TwoInstances.PeerEnd(f.app), "the link");
				ConnectionGnutellaGnet link = TwoInstances.Link(f.app), peerEnd = TwoInstances.PeerEnd(f.app);

				// Supported both ways, and the peer phones home over UDP, then over TCP when asked
				// again (the first TCP connect-back mixes with the App's own firewall check).
				WebserverFixture.WaitFor(() => null != link.MessagesSupported && null != peerEnd.MessagesSupported, "Supported both ways");
				WebserverFixture.WaitFor(() => datagrams.Count > 0, "the UDP connect-back");
				long connectbacks = f.app.serventManager.serv.ConnectionsReceived;
				ConnectbackTCP cb = new ConnectbackTCP(f.app.serventManager.serv.PortActual);
				link.SendData(cb.GenerateHeader(null), cb);
				WebserverFixture.WaitFor(() => f.app.serventManager.serv.ConnectionsReceived > connectbacks, "the TCP connect-back");

				// A leaf that cannot share asks its ultrapeer for no more queries.
				f.app.serventWebserver.ShareFilesAllowed = false;
				f.app.serventGnutella.WatermarkTickle();
				WebserverFixture.WaitFor(() => 0 == peerEnd.MaxHopsQueryRemote, "HopsFlow 0 applied");
				f.app.serventWebserver.ShareFilesAllowed = true;
				f.app.serventGnutella.WatermarkTickle();
				WebserverFixture.WaitFor(() => 255 == peerEnd.MaxHopsQueryRemote, "HopsFlow 255 applied");

				ServicePing sp = new ServicePing();
				link.SendData(sp.GenerateHeader(null), sp);
				WebserverFixture.WaitFor(() => Array.Exists(incoming.ToArray(), p => p is ServicePong), "a ServicePong over TCP");

				using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				{
					GnutellaPacketProcessor.Packet ping = new GnutellaPacketProcessor.Packet(sp.GenerateHeader(null), sp);
					byte[] buf = ping.ToArray();
					udp.Send(buf, buf.Length, new IPEndPoint(IPAddress.Loopback, TwoInstances.PeerPort));
					Assert.True(udp.Client.Poll(WebserverFixture.Wait * 1000, SelectMode.SelectRead), "a ServicePong over UDP");
					IPEndPoint from = null;
					IList reply = GnutellaPacketProcessor.Parse(new BufferOffset(udp.Receive(ref from)));
					Assert.IsType<ServicePong>(((GnutellaPacketProcessor.Packet)reply[0]).p);
					Assert.Equal((int)TwoInstances.PeerPort, ((ServicePong)((GnutellaPacketProcessor.Packet)reply[0]).p).PortGnutella);
				}
			}
			finally
			{
				f.app.serventWebserver.ShareFilesAllowed = true;
				f.app.serventManager.servU.OnIncomingData -= onUdp;
				f.app.serventManager.NewDescriptor -= onDescriptor;
			}
		}

		[Fact]
		public void WithGuessOnTheSearchAlsoReachesThePeerOverUdpAndTheMonitorShowsIt()
		{
			if (null == TwoInstances.Link(f.app))
			{
				f.app.serventGnutella.CreateAndAppendPong("127.0.0.1", TwoInstances.PeerPort, true);
				WebserverFixture.WaitFor(() => null != TwoInstances.Link(f.app), "the link");
			}
			ConnectionGnutellaGuess guess = f.app.serventGnutella.connectionGnutellaGuess;
			ConnectionGnutellaGuess peerGuess = TwoInstances.peer.sg.connectionGnutellaGuess;
			Assert.True(f.app.serventGnutella.IsGuessClient);
			Assert.True(TwoInstances.peer.sg.IsGuessServer);
			// The peer's pong (with its GUESS extension) makes it a GUESS host to ask.
			Ping ping = Ping.InstanceNoExtensions();
			TwoInstances.Link(f.app).SendData(ping.GenerateHeader(null), ping);

			MonitorTabPage page = f.app.PageMonitor;
			ListView lv = List(page);
			Call(page, "buttonClear_Click", null, EventArgs.Empty);
			Call(page, "buttonAll_Click", null, EventArgs.Empty);
			ArrayList atPeer = ArrayList.Synchronized(new ArrayList());
			ServentManager.NewDescriptorEventHandler onPeer = delegate (object sender, ServentManager.NewDescriptorEventArgs e)
			{
				if (e.Incoming && e.p is Query && e.cs.Contains(peerGuess))
					atPeer.Add(e.p);
			};
			TwoInstances.peer.sm.NewDescriptor += onPeer;
			try
			{
				string criteria = "guess" + Environment.TickCount;
				WebserverFixture.WaitFor(() =>
				{
					f.app.serventManager.Search(0, criteria, null);
					System.Threading.Thread.Sleep(500);
					return atPeer.Count > 0;
				}, "the query over UDP at the peer");
				page.PeriodicUpdate();
				WebserverFixture.WaitFor(() => null != Row(lv, r => "Out" == Cell(r, "Dir") && "Query" == Cell(r, "Type") && guess.ID.ToString() == Cell(r, "C#") && Cell(r, "Data").StartsWith(criteria)), "the UDP query in the Monitor");
			}
			finally
			{
				TwoInstances.peer.sm.NewDescriptor -= onPeer;
				page.Paused = true;
			}
		}
	}
}
