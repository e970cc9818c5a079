/*
 * Runs several protocol servents behind one shared front end: a file system, a banned-address
 * list, one TCP listener and UDP and multicast listeners. Run creates the listeners and then runs
 * every servent in `servents`, so that list must be filled before Run. Incoming TCP connections
 * matched by a handshake go through NewIncomingConnection to IncomingConnection, which offers them
 * to the servents in round-robin order. The public address comes either from a manual setting or
 * from counting the addresses that remote peers report for this host. Servents report descriptors
 * and local file hits back through the Notify methods, which raise this class's events.
 */
using System;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.MetaBase;
using RegexCommon = QUANEVIK.ZALDETOR.Stuff.RegexCommon;

namespace QUANEVIK.Servent
{

	public class ServentManager : ServentBase
	{
		new public class NewDescriptorEventArgs : EventArgs
		{
			public readonly DescriptorHeader dh;
			public readonly Payload p;
			public readonly bool Incoming;
			public readonly IList cs;
			public readonly IServent servent;
			public readonly EndPoint ep;
			public NewDescriptorEventArgs(IServent servent, EndPoint ep, IList cs, DescriptorHeader dh, Payload p, bool Incoming, Object Originator)
			{
				this.servent = servent;
				this.ep = ep;
				this.dh = dh;
				this.p = p;
				this.Incoming = Incoming;
				this.cs = cs;
			}
		}

		new public class InternalFileHitEventArgs : EventArgs
		{
			public DescriptorHeader dh;
			public Query q;
			public FileSystem.IItem[] hits;
			public InternalFileHitEventArgs(DescriptorHeader dh, Query q, FileSystem.IItem[] hits)
			{
				this.dh = dh;
				this.q = q;
				this.hits = hits;
			}
		}

		new public delegate void NewDescriptorEventHandler(object sender, NewDescriptorEventArgs e);

		new public delegate void InternalFileHitHandler(object sender, InternalFileHitEventArgs e);

		/// <summary>
		/// Built in the constructor over the Transfers/Partials and Shared folders of the current
		/// directory, for example "&lt;cwd&gt;/Transfers/Partials"; Run starts it and Save persists
		/// it.
		/// </summary>
		public readonly FileSystem fs;
		public IList servents = new ArrayList();
		public readonly Engine MBE = new Engine();
		public AuthenticationServices Auth = new AuthenticationServices();
		public AddressMask amBanned = new AddressMask();

		/// <summary>
		/// Stays empty until Run replaces any value that is not exactly 16 bytes with a fresh
		/// descriptor id.
		/// </summary>
		new public byte[] ServentId = new byte[0];
		public byte[] MachineId = new byte[0];
		public readonly string HostName = Dns.GetHostName();

		public string FriendlyName;
		public SocketServer serv;
		public SocketServerUdp servU;
		public SocketServerUdp servM;
		public AutomaticManual AddressSetting = AutomaticManual.Automatic;
		protected IPAddress ipAddrManual = new IPAddress(0);

		public ServentManager(ServentManager serventManager, Stats statsParent) : base(serventManager, statsParent, false)
		{
			// Both paths use the platform separator, so the same code yields "\" paths on Windows
			// and "/" paths elsewhere.
			fs = new FileSystem(MBE,
				string.Format("{0}{1}Transfers{1}Partials", Environment.CurrentDirectory, System.IO.Path.DirectorySeparatorChar),
				string.Format("{0}{1}Shared", Environment.CurrentDirectory, System.IO.Path.DirectorySeparatorChar));
			// The masks come from BannedMasks.csv. The resulting list is then shared with all
			// socket servers through SocketServerBase.Vs.
			string csv = Raw.Buf2String((byte[]) ServentBase.rGeneral.GetObject("BannedMasks.csv"));
			ICollection masks = AddressMask.Item.Load(csv);
			amBanned.Masks.AddRange(masks);
			SocketServerBase.Vs.amBanned = amBanned;
		}

		public string ipAddrManualString
		{
			get { return ipAddrManual.ToString(); }
			// An unparsable value is logged and ignored, so the previous manual address stays in
			// force.
			set
			{
				try
				{
					ipAddrManual = IPAddress.Parse(value);
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e, "ipAddrManualString_set(" + value + ")");
				}
			}
		}
		/// <summary>
		/// Guards statsRemoteClaimedLocalAddr, which is written by RemoteClaimedLocalAddrAdd and
		/// read by ipAddrAutomatic and ToStringChildNodes.
		/// </summary>
		ReaderWriterLock rwlRemoteClaimed = new ReaderWriterLock();
		protected Stats statsRemoteClaimedLocalAddr = new Stats(null, "RemoteClaimedLocalAddr");
		/// <summary>
		/// Counts how often peers have reported ipaddr as this host's address; only the first
		/// report of an address, where the count becomes 1, opens the TCP probe to that address.
		/// </summary>
		public void RemoteClaimedLocalAddrAdd(IPAddress ipaddr)
		{
			rwlRemoteClaimed.AcquireWriterLock(-1);
			long l = statsRemoteClaimedLocalAddr.Increment(ipaddr.Address, 1L);
			rwlRemoteClaimed.ReleaseWriterLock();
			if (1L == l)
			{
				/// fresh address, start a Firewall check to LocalServerPortActual
				Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					// LocalServerPortActual is 0 when no listener exists or incoming connections
					// are off, so the probe then targets port 0.
					s.BeginConnect(new IPEndPoint(ipaddr, LocalServerPortActual), new AsyncCallback(FirewallCheckCB), s);
				}
				catch (Exception) { }
			}
		}
		/// <summary>
		/// Completes and always closes the probe socket; connect failures are swallowed, and no
		/// result is recorded here.
		/// </summary>
		void FirewallCheckCB(IAsyncResult iar)
		{
			Socket s = (Socket) iar.AsyncState;
			try
			{
				s.EndConnect(iar);
			}
			catch (Exception) { }
			try
			{
				s.Close();
			}
			catch (Exception) { }
		}

		public IPAddress ServentAddress
		{
			get
			{
				// Only Automatic uses the peer-derived address; every other AddressSetting value
				// falls through to the manual address.
				switch ((int) AddressSetting)
				{
					case (int) AutomaticManual.Automatic: return ipAddrAutomatic;
					default: return ipAddrManual;
				}
			}
		}
		public IPAddress ServentAddressForMulticast
		{
			get
			{
				// Prefers the locally detected interface address and falls back to ServentAddress
				// only when detection found nothing.
				if (ipAddrInternal != IPAddress.None)
				{
					return ipAddrInternal;
				}
				return ServentAddress;
			}
		}
		public string ipAddrStringInternal
		{
			get
			{
				return ipAddrInternal.ToString();
			}
		}
		private IPAddress ipAddrInternal_p = IPAddress.None;
		/// <summary>
		/// Detected lazily on the first read and then cached; the lock is the same monitor used by
		/// the synchronized event accessors.
		/// </summary>
		protected IPAddress ipAddrInternal
		{
			get
			{
				if (ipAddrInternal_p == IPAddress.None)
				{
					lock (this)
					{
						/// get local address
						/// http://support.microsoft.com/default.aspx?scid=kb;en-us;157776
						/// services/servername/parameters/tcpip
						if (PlatformID.Win32NT == Environment.OSVersion.Platform)
						{
							try
							{
								Microsoft.Win32.RegistryKey rkBase = Microsoft.Win32.Registry.LocalMachine;
								Microsoft.Win32.RegistryKey rkLocal;
								/// SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkCards
								rkLocal = rkBase.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkCards");
								String[] SubKeys = rkLocal.GetSubKeyNames();
								rkLocal.Close();
								foreach (String SubKey in SubKeys)
								{
									try
									{
										rkLocal = rkBase.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkCards\" + SubKey);
										Object o;
										o = rkLocal.GetValue("ServiceName");
										String ServiceName = (String) o;
										rkLocal.Close();
										rkLocal = rkBase.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName + @"\Parameters\Tcpip");
										o = rkLocal.GetValue("LeaseTerminatesTime");
										// An adapter is chosen only if its lease time is not
										// int.MaxValue and it has at least one DHCP gateway; its
										// DhcpIPAddress is then used and the scan stops.
										if (int.MaxValue != (int) o)
										{
											o = rkLocal.GetValue("DhcpDefaultGateway");
											if (0 < ((String[]) o).Length)
											{
												o = rkLocal.GetValue("DhcpIPAddress");
												ipAddrInternal_p = IPAddress.Parse((String) o);
												break;
											}
										}
									}
									catch (Exception) { }
									finally
									{
										rkLocal.Close();
									}
								}
							}
							catch (Exception e)
							{
								DebugMessages.WriteException(e);
							}
						} /// Win32 registry code
						// Used on non-Windows platforms or when no adapter qualified: the first
						// address DNS returns for the host name is taken.
						if (ipAddrInternal_p == IPAddress.None)
						{
							string h = Dns.GetHostName();
							foreach (IPAddress ip in Dns.GetHostByName(h).AddressList)
							{
								ipAddrInternal_p = ip;
								break;
							}
						} /// not Win32
					} /// lock
				}
				return ipAddrInternal_p;
			}
		}

		protected int tcAddrAutomatic = 0;
		private IPAddress ipAddrAutomatic_p = new IPAddress(0);
		/// <summary>
		/// Picks the address with the highest claim count, as long as that count reaches
		/// AddrAutomaticMinGood; otherwise 0.0.0.0. For example, with claims {A:3, B:1} and a
		/// minimum of 1 the result is A, and with no claims it is 0.0.0.0.
		/// </summary>
		protected IPAddress ipAddrAutomatic
		{
			get
			{
				IPAddress ip = ipAddrAutomatic_p;
				// The stored value is recomputed only once the tick count is more than 3000 ms
				// past tcAddrAutomatic; otherwise the previous value is returned.
				if (tcAddrAutomatic + 3000 < Environment.TickCount)
				{
					rwlRemoteClaimed.AcquireReaderLock(-1);
					Stats.Stat s = statsRemoteClaimedLocalAddr.FindMax();
					rwlRemoteClaimed.ReleaseReaderLock();
					if (null != s && s.Val >= AddrAutomaticMinGood)
					{
						ip = new IPAddress((long) s.Key);
					}
					else
					{
						ip = new IPAddress(0);
					}
					ipAddrAutomatic_p = ip;
				}
				return ip;
			}
		}
		public string ipAddrAutomaticString
		{
			get
			{
				return ipAddrAutomatic.ToString();
			}
		}
		/// <summary>
		/// Minimum number of peer claims an address needs before ipAddrAutomatic will use it.
		/// </summary>
		public long AddrAutomaticMinGood = 1;

		private bool AcceptIncoming_p = true;
		/// <summary>
		/// Before Run creates the listener this returns the stored preference, which Run passes to
		/// the SocketServer constructor; after that the listener's own flag is authoritative.
		/// </summary>
		public bool AcceptIncoming
		{
			get
			{
				if (null != serv)
				{
					return serv.AcceptIncoming;
				}
				return AcceptIncoming_p;
			}
		}
		private AlwaysNever AcceptIncomingAffinity_p = AlwaysNever.Never;
		public AlwaysNever AcceptIncomingAffinity
		{
			get
			{
				return AcceptIncomingAffinity_p;
			}
			set
			{
				// Never turns accepting on and any other value turns it off; with a live listener
				// the stored copy is read back from it.
				bool b = AlwaysNever.Never == value;
				if (null == serv)
				{
					AcceptIncoming_p = b;
				}
				else
				{
					serv.AcceptIncoming = b;
					AcceptIncoming_p = serv.AcceptIncoming;
				}
				AcceptIncomingAffinity_p = value;
			}
		}

		public bool HasAcceptedIncomingConnections
		{
			get
			{
				// True only when accepting is on, a listener exists and it has received at least
				// one connection.
				return AcceptIncoming && null != serv && 0 < serv.ConnectionsReceived;
			}
		}

		public ushort LocalServerPortDesired = 6346;
		public readonly ushort LocalServerPortActualSSL = 0;
		public ushort LocalServerPortActual
		{
			get
			{
				if (null != serv && AcceptIncoming)
				{
					return (ushort) serv.PortActual;
				}
				return 0;
			}
		}

		/// <summary>
		/// Keyed by the numeric form of each local address that an incoming connection arrived on.
		/// </summary>
		internal Hashtable htLocalAddr = new Hashtable(8);
		public void LocalAddrAdd(IPAddress ipaddr)
		{
			Stuff.HashTableAdd(htLocalAddr, ipaddr.Address, true);
		}

		private int lastacceptingindex = 0;
		/// <summary>
		/// Tries each servent once, starting after the one that last accepted. For example, with a
		/// last index of 1 and three servents the order is 2, 0, 1. With check set, acceptance is
		/// only tested and the rotation point is not moved.
		/// </summary>
		public override bool IncomingConnection(bool check, Socket s, byte[] buf)
		{
			try
			{
				IPEndPoint ep = (IPEndPoint) SocketSleeve.LocalEndPoint(s);
				// Failure to read the local endpoint is ignored; the connection is still
				// dispatched.
				LocalAddrAdd(ep.Address);
			}
			catch (Exception) { }
			int i = lastacceptingindex;
			do
			{
				++i;
				if (i == servents.Count)
				{
					i = 0;
				}
				IServent servent = (IServent) servents[i];
				if (servent.IncomingConnection(check, s, buf))
				{
					if (!check)
					{
						lastacceptingindex = i;
					}
					return true;
				}
			} while (i != lastacceptingindex);
			return false;
		}
		/// <summary>
		/// Handshake callback; UserData is the handshake name such as "GET". A connection that no
		/// servent takes is counted and closed here.
		/// </summary>
		private void NewIncomingConnection(Socket s, Object UserData, byte[] buf)
		{
			stats.Increment("Incoming Connections " + UserData.ToString());
			if (ServentBase.Vs.tsNetwork.TraceVerbose)
			{
				WriteBlock("Incoming Connection " + UserData.ToString(), Raw.Buf2String(buf));
			}
			if (false == IncomingConnection(false, s, buf))
			{
				stats.Increment("Incoming Connection Rejected");
				s.Close();
				s = null;
			}
		}

		public override void Run()
		{
			try
			{
				if (null == ServentId || 16 != ServentId.Length)
				{
					// FirstRun is set only when the id had to be created because it was missing or
					// malformed.
					FirstRun = true;
					ServentId = (new DescriptorId(true)).GetRawData();
				}
				base.Run();
			}
			catch (Exception e)
			{
				// A failure in base.Run still leaves a fresh id, even replacing a valid one, and
				// the listeners are still created.
				ServentId = (new DescriptorId(true)).GetRawData();
				WriteException(e);
			}
			// Stored speeds shrink on every run, for example 100 becomes 90, so estimates that are
			// not refreshed decay over sessions.
			SpeedDownload_p = (int) (SpeedDownload_p * SpeedSessionMultiplier);
			SpeedUpload_p = (int) (SpeedUpload_p * SpeedSessionMultiplier);
			SocketServer.Handshake.Callback ncic = new SocketServer.Handshake.Callback(NewIncomingConnection);
			// Each handshake matches a request prefix and waits up to 10000 for its header
			// terminator; GIV uses a bare double newline and GNUTELLA accepts either form.
			SocketServer.Handshake[] handshakes =
			{
				new SocketServer.Handshake(ncic, "GET", false, "GET ", 10000, RegexCommon.RNRN),
				new SocketServer.Handshake(ncic, "POST", false, "POST ", 10000, RegexCommon.RNRN),
				new SocketServer.Handshake(ncic, "PUT", false, "PUT ", 10000, RegexCommon.RNRN),
				new SocketServer.Handshake(ncic, "HEAD", false, "HEAD ", 10000, RegexCommon.RNRN),
				new SocketServer.Handshake(ncic, "GIV", false, "GIV ", 10000, RegexCommon.NN),
				new SocketServer.Handshake(ncic, "GNUTELLA", false, "GNUTELLA ", 10000, RegexCommon.RNRNorNN),
			};
			serv = new SocketServer(LocalServerPortDesired, handshakes, 3000, AcceptIncoming);
			serv.DOS = new SocketServerBase.DenialOfService();
			// UDP shares the TCP port when the TCP listener bound one; otherwise it tries the
			// desired port.
			servU = new SocketServerUdp(serv.PortActual > 0 ? serv.PortActual : LocalServerPortDesired, true);
			servU.DOS = new SocketServerBase.DenialOfService();
			servU.OnIncomingData += new SocketServerUdp.IncomingData(IncomingData);
			// When the UDP port already equals the first multicast endpoint's port, that one
			// socket also serves as the multicast listener.
			if (servU.PortActual == ServentGnutella.Vs.MulticastGnutellaEndPoints[0].Port)
			{
				servM = servU;
			}
			else
			{
				servM = new SocketServerUdp(ServentGnutella.Vs.MulticastGnutellaEndPoints[0].Port, true);
				// A separate multicast socket is kept only if it got exactly the multicast port;
				// it then shares the UDP listener's denial-of-service state and handler.
				if (servM.PortActual == ServentGnutella.Vs.MulticastGnutellaEndPoints[0].Port)
				{
					servM.DOS = servU.DOS;
					servM.OnIncomingData += new SocketServerUdp.IncomingData(IncomingData);
				}
				else
				{
					DebugMessages.WriteFormat("Could not create SocketServerM on port {0}", ServentGnutella.Vs.MulticastGnutellaEndPoints[0].Port);
					servM.Dispose();
					servM = null;
				}
			}
			if (null != servM)
			{
				try
				{
					foreach (IPEndPoint ep in ServentGnutella.Vs.MulticastGnutellaEndPoints)
					{
						// Joins every multicast group; a failure on any group leaves multicast
						// disabled.
						servM.TheSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(ep.Address));
					}
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e, "MULTICAST Not available in current mode!");
					servM = null;
				}
			}
			// Servents are started only after the listeners exist, then the connection list and
			// the file system.
			foreach (IServent servent in servents)
			{
				servent.Run();
			}
			ConnectionList.Run();
			fs.Run();
		}
		protected void IncomingData(Object sender, EndPoint ep, BufferOffset boData)
		{
			// UDP data is only sampled for the read-rate statistics here.
			SocketSleeve.Vs.datarateRead.Sample(boData.size);
		}

		private int SpeedUpload_p = 0;
		public int SpeedUpload
		{
			get
			{
				// Reports the larger of the stored value and the highest observed write rate in
				// KB; for example, a stored 50 and a RateMax of 81920 give 80.
				return (int) Math.Max(SpeedUpload_p, SocketSleeve.Vs.datarateWrite.RateMax / 1024);
			}
			set
			{
				SpeedUpload_p = value;
			} /// timed since the network monitor samples periodically and reports a max observed
		}
		private int SpeedDownload_p = 0;
		public int SpeedDownload
		{
			get
			{
				return (int) Math.Max(SpeedDownload_p, SocketSleeve.Vs.datarateRead.RateMax / 1024);
			}
			set
			{
				SpeedDownload_p = value;
			} /// timed since the network monitor samples periodically and reports a max observed
		}
		public double SpeedSessionMultiplier = 0.9;

		public bool AutoConnect = true;

		/// <summary>
		/// Concatenates every servent's results in list order, with no merging of duplicates.
		/// </summary>
		public override IList Search(int MinSpeed, string Criteria, ICollection Extensions)
		{
			ArrayList l = new ArrayList();
			foreach (IServent servent in servents)
			{
				l.AddRange(servent.Search(MinSpeed, Criteria, Extensions));
			}
			return l;
		}
		/// <summary>
		/// Only ServentGnutella instances can push; other servent types are skipped.
		/// </summary>
		new public void Push(TransferStuff.Hit hit)
		{
			foreach (Object o in servents)
			{
				if (o is ServentGnutella)
				{
					ServentGnutella sg = (ServentGnutella) o;
					sg.PushToActivePeers(hit);
				}
			}
		}
        public override IList GetDiscoveredHosts()
        {
            ArrayList l = new ArrayList();
            foreach (IServent servent in servents)
            {
                l.AddRange(servent.GetDiscoveredHosts());
            }
            return l;
        }

		/// <summary>
		/// One servent's failure is logged and the others still save; a failure in fs.Save is not
		/// caught here.
		/// </summary>
		public override void Save(bool full)
		{
			foreach (IServent servent in servents)
			{
				try
				{
					servent.Save(full);
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e);
				} /// attempt to save additional servents even if exception
			}
			fs.Save();
		}

		/// <summary>
		/// Saves everything, then closes all connections, sending a shutdown Bye to Gnet
		/// connections. Any exception stops the remaining closes and is swallowed.
		/// </summary>
		virtual public void AppExit()
		{
			try
			{
				Save(true);
				foreach (Connection connection in GetConnections(null))
				{
					if (connection is ConnectionGnutellaGnet)
					{
						((ConnectionGnutellaGnet) (object) connection).CloseBye(new Bye(Bye.Codes.AppShutdown, "App Exit"));
					}
					else
					{
						connection.Close("App Exit");
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Connections from every servent, followed by those held by the base class.
		/// </summary>
		public override IList GetConnections(Type type)
		{
			ArrayList l = new ArrayList();
			foreach (IServent servent in servents)
			{
				l.AddRange(servent.GetConnections(type));
			}
			l.AddRange(base.GetConnections(type));
			return l;
		}
		/// <summary>
		/// Matches the exact runtime type, not subclasses, and returns the first match or null.
		/// </summary>
		public IServent GetServent(Type type)
		{
			foreach (IServent servent in servents)
			{
				if (servent.GetType() == type)
				{
					return servent;
				}
			}
			return null;
		}

		public override String ToStringChildNodes(bool verbose)
		{
			String s = base.ToStringChildNodes(verbose);
			if (verbose)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("<servents>");
				foreach (IServent servent in servents)
				{
					sb.Append("\n");
					sb.Append(Format.Indent(servent.ToString(verbose)));
				}
				sb.Append("\n</servents>\n");
				sb.Append(fs.CurrentRouteTable.ToString(verbose));
				sb.Append("\n");
				// Read under the claim lock so a concurrent RemoteClaimedLocalAddrAdd cannot
				// change the stats while they are formatted.
				rwlRemoteClaimed.AcquireReaderLock(-1);
				sb.Append(statsRemoteClaimedLocalAddr);
				rwlRemoteClaimed.ReleaseReaderLock();
				s += sb.ToString();
			}
			return s;
		}


        NewDescriptorEventHandler newDescriptorHandlers;
		public event NewDescriptorEventHandler NewDescriptor
		{
			// Synchronized accessors lock this instance, so adding or removing handlers is
			// serialized.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				newDescriptorHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				newDescriptorHandlers -= value;
			}
		}

		NewDescriptorEventHandler newIncomingDescriptorHandlers;
		public event NewDescriptorEventHandler NewIncomingDescriptor
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				newIncomingDescriptorHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				newIncomingDescriptorHandlers -= value;
			}
		}
		NewDescriptorEventHandler newOutgoingDescriptorHandlers;
		public event NewDescriptorEventHandler NewOutgoingDescriptor
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				newOutgoingDescriptorHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				newOutgoingDescriptorHandlers -= value;
			}
		}
		/// inner servent calls us, we throw to the public
		internal void NotifyNewDescriptor(IServent servent, EndPoint ep, IList cs, DescriptorHeader dh, Payload p, bool Incoming, Object Originator)
		{
			// Incoming query hits always reach the query filters, even when no event is raised.
			if (Incoming && p is QueryHit)
			{
				queryFilters.NewQueryHit(dh, (QueryHit) (object) p);
			}
			// Events fire only when cs is non-empty and at least one handler list is set.
			if (0 < cs.Count)
			{
				if (null != newDescriptorHandlers || null != newIncomingDescriptorHandlers || null != newOutgoingDescriptorHandlers)
				{
					// Handlers receive an array copy of cs, so later changes to the caller's list
					// do not reach them.
					Object[] cs2 = new Object[cs.Count];
					cs.CopyTo(cs2, 0);
					NewDescriptorEventArgs e = new NewDescriptorEventArgs(servent, ep, cs2, dh, p, Incoming, Originator);
					try
					{
						// The general event fires for both directions, followed by the
						// incoming-only or outgoing-only event. An exception stops the later calls
						// and is only logged.
						if (null != newDescriptorHandlers)
						{
							newDescriptorHandlers(this, e);
						}
						if (null != newIncomingDescriptorHandlers)
						{
							if (Incoming)
							{
								newIncomingDescriptorHandlers(this, e);
							}
						}
						if (null != newOutgoingDescriptorHandlers)
						{
							if (false == Incoming)
							{
								newOutgoingDescriptorHandlers(this, e);
							}
						}
					}
					catch (Exception e2)
					{
						DebugMessages.WriteException(e2);
					}
				}
			}
		}

		InternalFileHitHandler internalFileHitHandlers;
		public event InternalFileHitHandler OnInternalFileHitHandler
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				internalFileHitHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				internalFileHitHandlers -= value;
			}
		}
		internal void NotifyInternalFileHit(DescriptorHeader dh, Query q, FileSystem.IItem[] hits)
		{
			// Unlike NotifyNewDescriptor this has no try, so a handler's exception reaches the
			// calling servent.
			if (null != internalFileHitHandlers)
			{
				internalFileHitHandlers(this, new InternalFileHitEventArgs(dh, q, hits));
			}
		}
		public void NewLog(LogMessage log)
		{
			LogEvent.NotifySimpleEvent(this, log);
		}
		public SimpleEvent LogEvent = new SimpleEvent();
		public QueryFilterList queryFilters = new QueryFilterList();
		public DownloadProxy downloadProxy = new DownloadProxy();

		/// <summary>
		/// Set by Run when it had to create a new ServentId.
		/// </summary>
		public bool FirstRun = false;
	}
}
