/*
 * Runs one Gnutella peer link over a socket. It performs the text handshake in either direction,
 * then loops reading fixed-size descriptor headers and their payloads, and hands each message type
 * to a handler that answers, relays or records it. Outgoing links start at ConnectAsPeer and pass
 * through ConnectAsPeerComplete, SendGnutellaConnectComplete_s and
 * ReceiveGnutellaConnectOKComplete. Incoming links start at IncomingGnutella and join the same OK
 * handler, and both paths end in HandshakeComplete, which starts the header-read loop. Outgoing
 * traffic goes through SendPacket, which filters it by overload, stature, hop limits and the
 * remote's route table, while Maintenance drives keepalive pings, timeouts and route-table sends.
 */
using System;
using System.Text.RegularExpressions;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
/// <summary>
/// Holds the state of one link: the stature of both ends, the headers the remote sent, the remote's
/// route table, compression flags and per-period message counters. Handshake callbacks, Close and
/// the state setter each wrap their work in m.WaitOne and m.ReleaseMutex.
/// </summary>
public class ConnectionGnutellaGnet : ConnectionSocketSleeve, IConnectionGnutella
{
#region Finals
        /// <summary>
        /// Static, so every connection of this class shares one instance. The state setter waits on
        /// it before counting active connections and releases it only after it has stored Active or
        /// decided to refuse the link.
        /// </summary>
        protected readonly static DbgMutex sm = new DbgMutex();
        #region Vs
        /// <summary>
        /// Tunable static limits. The Pongs values set how many cached pongs ReceivedPing sends
        /// back, and the two Ping values throttle ping relaying. Each MaxIncoming pair feeds
        /// MaxMessagesPerPeriod: a count above the Ignore value drops the message, and a count
        /// above the Drop value closes the connection.
        /// </summary>
        public class 			Vs
		{
			/// <summary>
			/// ReceivePayload closes the link with a Bye when a payload is longer than this many
			/// bytes.
			/// </summary>
			public static int	PayloadLengthMax										        	    = 32768;
			public static readonly int HTTPHeaderLengthMax									    	= 4096;
			/// <summary>
			/// The number of cached pongs sent back for a ping; the next value replaces it for
			/// pings that have travelled more than 2 hops.
			/// </summary>
			public static int	PongsToReturnOnPing												    = 10;
			public static int	PongsToReturnOnPingWithHops										    = 5;
			public static int   MaxIncomingPongsPerPeriodBeforeIgnore                               = 128;
            public static int   MaxIncomingPongsPerPeriodBeforeConnectionDrop                       = 1024;
			/// <summary>
			/// The minimum gap, in ms, between extension-less pings that ReceivedPing handles
			/// beyond sending its own pong.
			/// </summary>
			public static int	PingObservationFrequency						        	        = 2000;
			/// <summary>
			/// The chance, drawn once per ping, that a ping is relayed even though the pong cache
			/// already holds enough entries.
			/// </summary>
			public static double	PingRelayRatio											        	= 0.05;
            public static int   MaxIncomingPingsPerPeriodBeforeIgnore                               = 256;
            public static int   MaxIncomingPingsPerPeriodBeforeConnectionDrop                       = 1024;
            public static int   MaxIncomingQueryPerPeriodBeforeIgnore                               = 1024;
            public static int   MaxIncomingQueryPerPeriodBeforeConnectionDrop                       = 4096;
            public static int   MaxIncomingQueryHitPerPeriodBeforeIgnore                            = 1024;
            public static int   MaxIncomingQueryHitPerPeriodBeforeConnectionDrop                    = 4096;
            public static int   MaxIncomingPushPerPeriodBeforeIgnore                                = 128;
            public static int   MaxIncomingPushPerPeriodBeforeConnectionDrop                        = 1024;
            /// <summary>
            /// With both Route limits at 16, the 17th route message in a period closes the
            /// connection, so there is no band where route messages are only ignored.
            /// </summary>
            public static int   MaxIncomingRoutePerPeriodBeforeIgnore                               = 16;
            public static int   MaxIncomingRoutePerPeriodBeforeConnectionDrop                       = 16;
            public static int   MaxIncomingVendorMessagePerPeriodBeforeIgnore                       = 128;
            /// <summary>
            /// This drop limit of 16 is below the ignore limit of 128, and MaxMessagesPerPeriod
            /// tests the drop limit first, so the 17th vendor message in a period closes the link.
            /// </summary>
            public static int   MaxIncomingVendorMessagePerPeriodBeforeConnectionDrop               = 16;
        }
        #endregion
        #region Timeouts
		/// <summary>
		/// Thresholds in milliseconds, compared with differences of Environment.TickCount. Connect
		/// and Negotiating bound the time spent in those states. BoringNeverSeen and BoringSeen
		/// feed IsBoring, NoResponse and Overloaded feed Maintenance, and the last two limit how
		/// long an Active link to a hostcache or temp node may last.
		/// </summary>
		public class Timeouts
		{
			public static int Connect       = 15000;
			public static int Negotiating   = 10000;
			public static int BoringNeverSeen    = 60000;
			public static int BoringSeen    = 180000;
			public static int NoResponse    = 20000;
			public static int Overloaded    = 30000;
            public static int HostcacheTimeout    = 7000;
            public static int TempNodeTimeout = 10000;
        }
        #endregion
        #region Stature
        /// <summary>
        /// The role of a peer. statureThis is our role on this link and statureRemote is the
        /// remote's role; together they select the high-water limit in the state setter and the
        /// traffic that SendPacket and the receive path allow.
        /// </summary>
        public enum Stature { NormalNode, UltraPeer, ShieldedNode, HostCache, TempNode }
        #endregion
#endregion
    /// <summary>
    /// Starts as NormalNode. The constructor sets it for hostcache pongs, and HandshakeComplete
    /// sets it from the remote's Ultrapeer header.
    /// </summary>
    public Stature      statureRemote               = Stature.NormalNode;
    /// <summary>
    /// The constructor overwrites it from serventGnutella.ShieldedNode. It becomes ShieldedNode
    /// later if the remote says it needs no ultrapeers and we are not an ultrapeer.
    /// </summary>
    public Stature      statureThis                 = Stature.NormalNode;
	/// <summary>
	/// A static counter of logged hosts, shared by all connections. ResolveRemoteHostCb2 uses it to
	/// flush the host log once every ten entries.
	/// </summary>
	private static int		ResolveRemoteHostCb_p	= 0;
    /// <summary>
    /// The pong this connection was created from. ConnectAsPeer reads its endpoint and updates its
    /// attempt counters, so outgoing connections need it to be non-null.
    /// </summary>
    private readonly Pong   pong                    = null;
    /// <summary>
    /// A query routing table built from Route messages the remote sends at zero hops. SendPacket
    /// asks it whether a query with given words may go to this peer.
    /// </summary>
    public RouteTable       routeTableRemote        = null;
    /// <summary>
    /// The local table SendRouteTable last sent. Null means nothing has been sent yet, which makes
    /// the next send start with a reset.
    /// </summary>
    public RouteTable       routeTableLocalLastSent = null;
    /// <summary>
    /// The handshake version. ConnectAsPeer sets it on outgoing links, and the remote's CONNECT
    /// line sets it on incoming ones; it is then lowered to the version the remote answers with.
    /// </summary>
    public double       ProtocolVersion             = 0;
    protected readonly ServentGnutella   serventGnutella;
    /// <summary>
    /// The remote's identifier. It is taken from a 32-character handshake header or, while still
    /// null, from the first zero-hop QueryHit, and HandshakeComplete compares it with our own to
    /// detect a link to ourselves.
    /// </summary>
    public  byte[]          ServentId                   = null;
    /// <summary>
    /// The headers the remote sent during the handshake. Later header blocks are merged in with
    /// HTTPHeaders.Combine, and most capability properties below read from it.
    /// </summary>
    public System.Collections.Specialized.NameValueCollection  nvHeadersRemote = new System.Collections.Specialized.NameValueCollection();
    /// <summary>
    /// Passed to every RelayHeader call and to the servent's query and push handlers. It stays -1
    /// unless HandshakeComplete sets it to 0 for a shielded remote while ActAsProxyForShieldedNodes
    /// is on.
    /// </summary>
    private int            RelayHeaderDelta            = -1;
    private Pong            pongMe_p                    = null;
    /// <summary>
    /// Builds our own Pong on first use and caches it in pongMe_p until FlushTask clears it, so the
    /// file counts and extensions are rebuilt at most once per flush. The extensions always include
    /// a VC block. An UP block with free leaf and ultrapeer slots is added when that extension is
    /// on and we act as an ultrapeer, and a Guess block is added when the servent is a Guess
    /// server.
    /// </summary>
    protected Pong		pongMe
        {
        get
            {
            Pong p = pongMe_p;

            if (null == p)
                {
                // pongMeExtensions is a field, so it is cleared first and blocks from an earlier
                // build do not carry over into this one.
                pongMeExtensions.Clear();
                Extensions.ExtensionDataVC vc = new Extensions.ExtensionDataVC();
                pongMeExtensions.Add(Extensions.ExtensionGGEP.Create(vc, "Pong"));
                if (Extensions.ExtensionDataUP.Vs.On && Stature.UltraPeer == statureThis)
                    {
                    int cSps, cUPs, cStd, cLocal, cTemp, cSingleIP;
                    serventGnutella.CountActive(RemoteMachineID, out cSps, out cUPs, out cStd, out cLocal, out cTemp, out cSingleIP);
                    Extensions.ExtensionDataUP up = new Extensions.ExtensionDataUP();
                    up.VersionNum = 0.1f;
                    // Free slots are the high-water mark minus the active count, capped at 255 to
                    // fit a byte; for example, a mark of 300 with 20 leaves gives min(255, 280) =
                    // 255.
                    up.SlotsFreeLeaf = (byte)Math.Min(255, ServentGnutella.Limits.ShieldedHighWater - cSps);
                    up.SlotsFreeUP = (byte)Math.Min(255, ServentGnutella.Limits.UltraHighWater - cUPs);
                    pongMeExtensions.Add(Extensions.ExtensionGGEP.Create(up, "Pong"));
                    }
                if (serventGnutella.IsGuessServer)
                    pongMeExtensions.Add(Extensions.ExtensionGGEP.Create(new Extensions.ExtensionDataGuess(), "Pong"));
                BufferOffset boExtensionsPong = Extensions.ExtensionBase.WriteMany(pongMeExtensions, "Pong");
                // Shared bytes are reported in kilobytes (divided by 1024). The address comes from
                // ServentAddress, which may be the address the remote reported for us.
                p = new Pong(ServentAddress, serventGnutella.LocalServerPortActual, serventManager.fs.NumSharedFiles, (int)(serventManager.fs.NumSharedBytes/1024), boExtensionsPong);
                pongMe_p = p;
                }
            return p;
            }
        }
    /// <summary>
    /// The tick at which the current run of overload began; 0 means not overloaded. Maintenance
    /// closes the link once the run lasts longer than Timeouts.Overloaded.
    /// </summary>
    private int             tcOverloaded                = 0;
    /// <summary>
    /// The tick of the last keepalive ping Maintenance sent. Maintenance compares against the later
    /// of this and tcAnyIn, so it does not send a new ping on every call while it waits for input.
    /// </summary>
    private int             tcAnybodyThere              = 0;
    /// <summary>
    /// Per-period counts of incoming messages by type. MaxMessagesPerPeriod raises them and
    /// FlushTask sets them back to zero.
    /// </summary>
    private int             tpPing                      = 0;
    private int             tpPong                      = 0;
    private int             tpQuery                     = 0;
    private int             tpQueryHit                  = 0;
    private int             tpPush                      = 0;
    private int             tpRoute                     = 0;
    private int             tpVendorMessage             = 0;
    /// <summary>
    /// Our own address as the remote reported it in its RemoteIP header; ServentAddress reads it.
    /// </summary>
    private System.Net.IPAddress  AddrFromRemote            = null;
    /// <summary>
    /// The highest query TTL the remote accepts. A shielded remote may lower it with a HopsFlow
    /// vendor message, and SendPacket drops queries whose TTL is above it.
    /// </summary>
    public byte            MaxHopsQueryRemote          = 255;
    /// <summary>
    /// ReceivePayloadComplete ignores incoming queries whose hop count is above this value or above
    /// DescriptorHeader.HopsRelayMax.
    /// </summary>
    public byte            MaxHopsQueryThis            = 255;
    /// <summary>
    /// A tri-state cache that the VendorMessageSupport getter fills while it holds Ternary.Maybe.
    /// </summary>
    private Ternary         VendorMessageSupport_p      = 0;
    /// <summary>
    /// True only when the remote declared GGEP version 0.5. Without it, SendPacket trims packets
    /// marked ggeppingpongpush, and a ping with a payload from this peer closes the link.
    /// </summary>
    public  bool           GGEPAble                    = false;
    /// <summary>
    /// The tick of the last route-table send; 0 means no send yet, which Maintenance uses to choose
    /// between the initial and the later delay.
    /// </summary>
    protected  int             SendRouteTableLast          = 0;
    /// <summary>
    /// A scratch list that pongMe refills each time it builds our Pong.
    /// </summary>
    private readonly System.Collections.ArrayList  pongMeExtensions            = new System.Collections.ArrayList();
    /// <summary>
    /// The tick of the last extension-less ping that ReceivedPing let past its throttle.
    /// </summary>
    private int             tcReceivedPingReal          = 0;
    public  VendorMessages.Supported       MessagesSupported           = null;
    /// <summary>
    /// The tick of the most recent incoming descriptor header; Maintenance measures silence from
    /// it.
    /// </summary>
    private int             tcAnyIn                     = 0;
    /// <summary>
    /// Set once our side has sent a 200 OK, so ReceiveGnutellaConnectOKComplete sends the third
    /// handshake reply only on outgoing links.
    /// </summary>
    private bool           handshakepart2              = false;
    /// <summary>
    /// Captures the version after CONNECT/ and accepts forms such as 0.6, 1 or .6.
    /// </summary>
    private Regex			rHandshakeVersion			= new Regex("CONNECT/(\\d+\\.?\\d*|\\.\\d+)", RegexOptions.Multiline | RegexOptions.Compiled);
	/// <summary>
	/// Matches a status line such as GNUTELLA/0.6 200 OK and captures the version and the rest of
	/// the line.
	/// </summary>
	private Regex			rHandshakeOK				= new Regex("^GNUTELLA/(\\d+\\.?\\d*|\\.\\d+) (.+)", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// HandshakeComplete sets these when deflate was negotiated in each direction; in this class,
    /// Message reports them.
    /// </summary>
    private bool           CompressionIn               = false;
    private bool           CompressionOut              = false;
    /// <summary>
    /// The delegate for ReceivePayloadComplete is built once in the constructor, and every payload
    /// read reuses it.
    /// </summary>
    private SocketSleeve.CompletionProc cpReceivePayloadComplete;
    /// <summary>
    /// Proxy services the remote announced in its headers. ProcessProxyServices fills it when the
    /// state leaves Negotiating, and it starts as the shared empty array.
    /// </summary>
    public Proxies.IPAProxy [] ProxyServices               = Proxies.ProxyAnnouncementSystem.Vs.ProxyArrayEmpty;

    /// <summary>
    /// Gives the connection its own Stats, built on the servent's stats. Our stature comes from the
    /// servent's shielded setting, and a pong marked HostCache makes the remote a HostCache, so the
    /// short hostcache timeout and the query block in SendPacket apply.
    /// </summary>
    public ConnectionGnutellaGnet(ServentGnutella serventGnutella, System.Net.Sockets.Socket s, Stats statsServent, Pong p)
        : base(serventGnutella, serventGnutella.connections, new Stats(statsServent), s)
        {
        type = Connection.Type.Gnutella;
        this.serventGnutella = serventGnutella;
        pong = p;
        routeTableRemote = new RouteTable(stats);
        statureThis = serventGnutella.ShieldedNode ? Stature.ShieldedNode : Stature.UltraPeer;
        if (null != p && p.HostCache)
            statureRemote = Stature.HostCache;
        cpReceivePayloadComplete = new SocketSleeve.CompletionProc(ReceivePayloadComplete);
        }

    /// <summary>
    /// Exposes the handshake headers through the base property, which ProcessProxyServices reads.
    /// </summary>
    public  override System.Collections.Specialized.NameValueCollection   HeadersRemote
		{
		get
			{
			return nvHeadersRemote;
			}
		}

    /// <summary>
    /// Setting the current state again does nothing, and a Closed connection never takes a new
    /// state.
    /// </summary>
    public override Connection.State  state
		{
		get
			{
			return base.state;
			}
		set
			{
			if (value == this.state) return;
			Connection.State s = state;
			m.WaitOne();
			try
				{
                if (Connection.State.Closed == state)
                    {
                    WriteLine("Someone attempted to revive connection from the graveyard!");
                    return;
                    }

				// Whenever the state leaves Negotiating, whatever the new state is, proxy
				// announcements are parsed from the remote's headers.
				if (Connection.State.Negotiating == state)
					ProcessProxyServices();

				// Every state other than Active is stored directly; Active must first pass the
				// connection limits below.
				if (Connection.State.Active != value) 
					base.state = value;
				else
					{
					Bye byei = null;
					sm.WaitOne();
					try
						{
                        int cUPs, cStd, cSps, cLocal, cTemp, cSingleIP;
                        serventGnutella.CountActive(RemoteMachineID, out cSps, out cUPs, out cStd, out cLocal, out cTemp, out cSingleIP);
						// First limit: too many links counted for this remote's machine id are
						// refused, whatever the stature.
						if (cSingleIP > ServentGnutella.Limits.PeerSingleAddress)					// per single address
							{
                            byei = new Bye(Bye.Codes.AccessForbidden, "Too many simultaneous connections from single address");
							return;
							}
						else
							{
							// Each stature has its own high-water mark, and a count already at the
							// mark refuses the new link; for example, with a NormalHighWater of 8
							// and 8 normal nodes active, the ninth is refused.
							bool CloseOnFail = true;

							switch (statureRemote)
								{
								case Stature.NormalNode:
									CloseOnFail = (cStd >= ServentGnutella.Limits.NormalHighWater);
									break;
								case Stature.ShieldedNode:
									CloseOnFail = (cSps >= ServentGnutella.Limits.ShieldedHighWater);
									break;
								case Stature.UltraPeer:
                                    CloseOnFail = (cUPs >= ServentGnutella.Limits.UltraHighWater);
									break;
								case Stature.HostCache:
                                    CloseOnFail = (cLocal >= ServentGnutella.Limits.HostCacheHighWater);
                                    break;
                                case Stature.TempNode:
                                    CloseOnFail = (cTemp >= ServentGnutella.Limits.TempNodeHighWater);
                                    break;
								}
							if (CloseOnFail)
								{
                                // Refused links are counted per user agent in the parent stats.
                                string UserAgent = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.UserAgent);
                                stats.Parent.Increment("User Agent Refused: " + UserAgent);
                                byei = new Bye(Bye.Codes.AccessForbidden, string.Format("Too many connections from this group = {0}", statureRemote));
                                return;
								}
							}
						}
					finally
						{
						// The return statements above still run this block. On success, Active is
						// stored while sm is still held; on refusal, sm is released first and then
						// the Bye is sent and the link closed.
						if (byei == null)
							{
							base.state = value;
							sm.ReleaseMutex();
							}
						else
							{
							sm.ReleaseMutex();
							CloseBye(byei);
							}
						}
					}
				}
            catch (Exception x)
                {
                DebugMessages.WriteException(x);
                }
            finally
				{
				m.ReleaseMutex();
				}
			}
		}
    /// <summary>
    /// Drops the cached pong, so the next pongMe read rebuilds it with current counts. It also
    /// zeroes the per-type message counters, so the rate-limit period is the interval between
    /// FlushTask calls.
    /// </summary>
    protected override void FlushTask()
        {
        base.FlushTask();
        pongMe_p = null;

        tpPing = tpPong = tpQuery = tpQueryHit = tpPush = tpRoute = tpVendorMessage = 0;
        }

	/// <summary>
	/// Called with a tick count. It times out stuck Connecting and Negotiating links, and for
	/// Active links it tracks overload, applies stature timeouts, sends keepalive pings, drops idle
	/// or silent links and sends route tables.
	/// </summary>
	public override void Maintenance(Connection.MaintenanceFlags flags, int tc)
        {
		base.Maintenance(flags, tc);

	    switch (state)
	        {
	        case Connection.State.Closed:
			    break;

	        case Connection.State.Connecting:
                if (tc-tcState > Timeouts.Connect)
                    Close("Stuck Connecting...");
                break;

	        case Connection.State.Negotiating:
                if (tc-tcState > Timeouts.Negotiating)
                    Close("Stuck Negotiating...");
                break;

	        case Connection.State.Active:
                // Only the first tick of an overload run is recorded; any call without overload
                // resets it.
                if (IsOverloaded)
                    {
                    if (0 == tcOverloaded)
                        tcOverloaded = tc;
                    }
                else
                    tcOverloaded = 0;

                // Hostcache and temp-node links are closed soon after becoming Active: after 7 s
                // and 10 s with the default values.
                if (Stature.HostCache == statureRemote && tc - tcState > Timeouts.HostcacheTimeout)
                    CloseBye(new Bye(Bye.Codes.TimeoutExpired, "Connection to hostcache timeout expired."));
                else if (Stature.TempNode == statureRemote && tc - tcState > Timeouts.TempNodeTimeout)
                    CloseBye(new Bye(Bye.Codes.TimeoutExpired, "Connection to tempnode timeout expired."));
                else if (tc - Math.Max(tcAnyIn, tcAnybodyThere) > (Timeouts.NoResponse * 2/3))
					{
					Ping ping = Ping.InstanceNoExtensions();
					SendData(ping.GenerateHeader(null), ping);
					tcAnybodyThere = tc;
					}
	        	else
	        		{
	        		// Reached only when no ping was due. Boring ultrapeer or normal peers are
	        		// dropped only while we are an ultrapeer. After that, an overload longer than
	        		// Timeouts.Overloaded, or more than NoResponse ms without input since the last
	        		// input or becoming Active, closes the link.
	        		if ((Stature.NormalNode == statureRemote || Stature.UltraPeer == statureRemote)
	        		    && Stature.UltraPeer == statureThis 
	        		    && IsBoring)
						CloseBye(new Bye(Bye.Codes.InactivityTimeout, "Boring..."));
					else if (0 != tcOverloaded && tc - tcOverloaded > Timeouts.Overloaded)
	        			CloseBye(new Bye(Bye.Codes.SendQueueFull, "Overloaded for too long."));
					else if (tc - Math.Max(tcAnyIn, tcState) > Timeouts.NoResponse)
	        			CloseBye(new Bye(Bye.Codes.NoPingResponse, "No ping response."));
					}
				// Both tests measure from tcState. The first send waits SendInitialRouteTableTicks
				// and later ones wait SendSubsequentRouteTableTicks, and SendRouteTable returns
				// early when the table is unchanged or the link does not qualify.
				if ( (0 == SendRouteTableLast && tc - tcState > ServentGnutella.Vs.SendInitialRouteTableTicks)
					|| (0 != SendRouteTableLast && tc - tcState > ServentGnutella.Vs.SendSubsequentRouteTableTicks)
					)  // Send route table contents after successful connection and periodically afterwards.
					SendRouteTable();
			    break;

	        case Connection.State.Active_Wait:
	      	    break;
	        }
		}
	/// <summary>
	/// True only for Active links that have carried no query for too long: 60 s since becoming
	/// Active if none was ever seen, or 180 s since the last one. A shielded node's link to an
	/// ultrapeer is never boring.
	/// </summary>
	private bool IsBoring
		{
		get
            {
            switch(state)
                {
                case Connection.State.Active:
                    {
                    if (Stature.ShieldedNode == statureThis && Stature.UltraPeer == statureRemote)
                        return false;	// We're not interested in an ultrapeer's traffic

                    int tcNow = Environment.TickCount;
                    // The last-modified tick of the incoming Query counter stands for the time of
                    // the last query, and the test below treats 0 as never seen.
                    int tcLastSawQuery = stats.Get(ServentBase.IOStrings.Create(DescriptorHeader.PayloadDescriptor.Query, true)).tcLastModified;

                    if (   (0 == tcLastSawQuery && (tcNow - tcState) > Timeouts.BoringNeverSeen)
                        || (0 != tcLastSawQuery && (tcNow - tcLastSawQuery) > Timeouts.BoringSeen)
                        )
                        return true;
                    }
                    break;
                }
            return false;
            }
		}

    /// <summary>
    /// Sends the Bye and flushes only while the link is active, so a link that never finished its
    /// handshake is just closed. The Bye message becomes the close reason.
    /// </summary>
    public void CloseBye(Bye b)
        {
        if (ActiveConnection)
            {
            SendData(b.GenerateHeader(null), b);
            ss.Flush(true);
            }
        // Byes with code 412 are also counted per user agent in the parent stats.
        if (412 == b.Code)
            {
            stats.Parent.Increment("User Agent with SV: " + UserAgent);
            }
        Close(b.Message);
        }

	/// <summary>
	/// Closes the base connection and then ss.Close, both between m.WaitOne and m.ReleaseMutex.
	/// </summary>
	public override bool Close(string dbgmsg)
		{
        m.WaitOne(); // Needed for now so state, ss dance matches stuff in ReceivedGnutellaConnectOKComplete
            try
                {
                bool ret = base.Close(dbgmsg);
                ss.Close();
                return ret;
                }
		    finally
			    {
			    m.ReleaseMutex();
			    }
		}

    /// <summary>
    /// For every remote except hostcaches, appends one CSV line of name, address, port and current
    /// time to the servent's host log. The static counter is post-incremented, so the flush runs on
    /// the 3rd, 13th, 23rd call and so on.
    /// </summary>
    protected override void ResolveRemoteHostCb2()
        {
        if (Stature.HostCache != statureRemote)
            {
            string str = CSV.FormatLine(new object[] { RemoteHostName, RemoteHost.Address, RemoteHost.Port, DateTime.Now });
            serventGnutella.logHosts.Append(str);
            if (2 == ResolveRemoteHostCb_p++ % 10)
                serventGnutella.logHosts.Flush();
            }
        }

	/// <summary>
	/// A short status text. During Connecting or Negotiating it gives only the handshake version;
	/// otherwise it gives Boring and Overloaded flags (or OK when neither applies), then the remote
	/// stature and the compression direction, for example "OK; UltraPeer; CompressionInOut; ".
	/// </summary>
	public override string Message
		{
		get 
			{
            string message = "";
            if (Connection.State.Negotiating == state || Connection.State.Connecting == state)
                message += string.Format("Handshake Version {0}; ", Format.Version(ProtocolVersion));
            else
                {
                if (IsBoring)
                    message += "Boring; ";
                if (IsOverloaded)
                    message += "Overloaded; ";
                if (0 == message.Length)
                    message += "OK; ";
                message += string.Format("{0}; ", statureRemote);
                if (CompressionIn && CompressionOut)
                    message += "CompressionInOut; ";
                else if (CompressionIn)
                    message += "CompressionIn; ";
                else if (CompressionOut)
                    message += "CompressionOut; ";
                }
            return message;
			}
		}

    /// <summary>
    /// Adds this class's fields as name="value" pairs after the base pairs; the servent id appears
    /// only once it is known.
    /// </summary>
    public override string ToStringAVPairs(bool verbose)
        {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(base.ToStringAVPairs(verbose));
        sb.AppendFormat(" ProtocolVersion=\"{0}\"", Format.Version(ProtocolVersion));
        sb.AppendFormat(" statureThis=\"{0}\"", statureThis);
        sb.AppendFormat(" statureRemote=\"{0}\"", statureRemote);
        sb.AppendFormat(" VendorMessageSupport=\"{0}\"", VendorMessageSupport);
        sb.AppendFormat(" MaxHopsQueryRemote=\"{0}\"", MaxHopsQueryRemote);
        sb.AppendFormat(" MaxHopsQueryThis=\"{0}\"", MaxHopsQueryThis);
        if (null != ServentId)
            sb.AppendFormat(" ServentId=\"{0}\"", Raw.Buf2HexString(ServentId));

        return sb.ToString();
        }
    /// <summary>
    /// The remote route table is printed only in verbose mode, and the Supported message list
    /// whenever one was received.
    /// </summary>
    public override string ToStringChildNodes(bool verbose)
        {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(base.ToStringChildNodes(verbose));
        if (verbose)
            sb.Append(Format.Indent(routeTableRemote.ToString(verbose)));
        if (null != MessagesSupported)
            sb.Append(Format.Indent(MessagesSupported.ToString()));
        return sb.ToString();
        }
    /// <summary>
    /// A shared completion for ordinary writes. UserData is the connection, and a failed write
    /// closes it.
    /// </summary>
    internal static SocketSleeve.CompletionProc sendDataCompleteCP            = new SocketSleeve.CompletionProc(SendDataComplete_s);
    private static void SendDataComplete_s(SocketSleeve.Return ssr)
        {
        Connection c = (Connection)ssr.UserData;

        if (!ssr.Success)
            c.Close("Arbitrary SendDataComplete Failed");
        }

    /// <summary>
    /// The completion for a last write before closing. UserData is a Pair of connection and reason,
    /// and the connection closes either way, with that reason only when the write succeeded.
    /// </summary>
    internal static SocketSleeve.CompletionProc sendDataCloseCompleteCP            = new SocketSleeve.CompletionProc(SendDataCloseComplete_s);
    private static void SendDataCloseComplete_s(SocketSleeve.Return ssr)
        {
        Stuff.Pair p = (Stuff.Pair)ssr.UserData;

        Connection c = (Connection)p.a;

        if (ssr.Success)
            c.Close((string)p.b);
        else
            c.Close("Arbitrary SendDataCloseComplete Failed");
        }

	public void Flush()
		{
        ss.Flush(true);
		}
	/// <summary>
	/// Filters one prepared packet for this peer and queues it, returning false when the packet is
	/// dropped. It drops every type except Push and Bye while overloaded, queries with a TTL above
	/// the remote's MaxHops, queries the remote route table rejects, queries to hostcaches, and
	/// relayed queries and pings from a shielded node to its ultrapeer.
	/// </summary>
	public bool SendPacket(SendPacketInfo spi)
		{

        bool Overloaded = IsOverloaded;

        if (Overloaded && DescriptorHeader.PayloadDescriptor.Push != spi.dht && DescriptorHeader.PayloadDescriptor.Bye != spi.dht)
			{
			stats.Increment("Packets Overloaded", 1, spi.tcCreated);
			return false;
			}

        byte [] ba = spi.bAll;
        int   cbCount = spi.bAllLength;

        // MaxHopsQueryRemote starts at 255, so this test matters only after a HopsFlow message has
        // lowered it; with MaxHops 3, for example, a query with TTL 4 is dropped.
        if (spi.dht == DescriptorHeader.PayloadDescriptor.Query && spi.dh.TTL > MaxHopsQueryRemote)
            {
            stats.Increment("Queries non sent due to MaxHops", 1);
            return false;
            }

		// Only packets that carry XORWords are checked against the remote's table, together with
		// their TTL.
		if (spi.XORWords != null && !routeTableRemote.ForwardQuery(spi.XORWords, spi.dh.TTL))
			return false;

        // For a peer without GGEP, the packet is cut to the header plus 14 payload bytes for a
        // Pong, or no payload bytes otherwise. The 32-bit value at offset 19 of the copy is then
        // rewritten with that number of kept payload bytes.
        if (spi.ggeppingpongpush && !GGEPAble)	// Yep, we could (should?) have been smarter about this
			{
			int offsetExtensions = (DescriptorHeader.PayloadDescriptor.Pong == spi.dht) ?  14 : 0;
			cbCount = offsetExtensions + DescriptorHeader.SpecLength;
			byte [] ba2 = new byte[cbCount];
			Array.Copy(ba, 0, ba2, 0, cbCount);
			Raw.WriteInt32ToBuf(ba2, 19, offsetExtensions);
			ba = ba2;
			}
		else if (Stature.HostCache == statureRemote && DescriptorHeader.PayloadDescriptor.Query == spi.dht)
			{
			return false;						// No queries on these pipes
			}
		else if (0 != spi.Hops && Stature.UltraPeer == statureRemote && Stature.ShieldedNode == statureThis)
			{
			if (    DescriptorHeader.PayloadDescriptor.Query            == spi.dht
				||  DescriptorHeader.PayloadDescriptor.Ping             == spi.dht
				)
				{
				return false;
				}
			}

        // Packets that pass the filters are still queued while overloaded, and are counted
        // separately.
        if (Overloaded)
            {
			stats.Increment("Overloaded Bytes Queued", cbCount, spi.tcCreated);
            stats.Increment("Overloaded Packets Queued", 1, spi.tcCreated);
            }

		stats.Increment(spi.sStat, 1, spi.tcCreated);
		// The connection is the UserData, so a failed write closes it through SendDataComplete_s.
		ss.Write(sendDataCompleteCP, this, ba, 0, cbCount, true);
		return true;
		}

    /// <summary>
    /// Hands the message to the servent's SendData, with this connection's csThis as the target.
    /// </summary>
    public void SendData(DescriptorHeader dh, Payload p)
        {
        serventGnutella.SendData(csThis, null, dh, p, false);
        }

    /// <summary>
    /// Overloaded means more than 4 writes queued, that is, five or more.
    /// </summary>
    public bool IsOverloaded
		{
		get
            {
            return ss.WriteQueueLen > 4;
            }
		}

    private void TraceTransmitingData(DescriptorHeader dh, Payload p, bool Outgoing, object Originator)
        {
        serventGnutella.TraceTransmitingData(RemoteHost, csThis, dh, p, Outgoing, Originator);
        }
	/// <summary>
	/// Prefers the address the remote saw for us, but only after the servent manager has accepted
	/// incoming connections; otherwise it uses the base address.
	/// </summary>
	public override System.Net.IPAddress  ServentAddress
		{
		get
			{
			if (null != AddrFromRemote && serventManager.HasAcceptedIncomingConnections)
				return AddrFromRemote;
			return base.ServentAddress;
			}
		}

	/// <summary>
	/// The query routing version the remote declared, or "0.0" when it sent none; SendRouteTable
	/// needs "0.1".
	/// </summary>
	public string QueryRoutingVersion
		{
		get
			{
			string qr = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.QueryRouting);
			if (null != qr)
				return qr;
			return "0.0";
			}
		}

	/// <summary>
	/// Worked out once from the headers and then cached. It is yes when the vendor-message header
	/// is "0.1" or the lowercased user agent contains a certain vendor name, and no otherwise.
	/// </summary>
	public bool VendorMessageSupport
		{
		get
			{
			if (Ternary.Maybe == VendorMessageSupport_p)
				{
				string s = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.VendorMessage);
				if ("0.1" == s || (null != UserAgent && -1 < UserAgent.ToLower().IndexOf("bearshare")))
					VendorMessageSupport_p = Ternary.Yes;
				else
					VendorMessageSupport_p = Ternary.No;
				}
			if (Ternary.Yes != VendorMessageSupport_p)
				return false;
			return true;
			}
		}

	/// <summary>
	/// The GGEP version the remote declared, or "0.0"; HandshakeComplete sets GGEPAble only for
	/// "0.5".
	/// </summary>
	public string GGEPVersion
		{
		get
			{
			string qr = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.GGEP);
			if (null != qr)
				return qr;
			return "0.0";
			}
		}

	/// <summary>
	/// The port the remote accepts connections on. For outgoing links it is the port we connected
	/// to; for incoming ones it is the port parsed from the first value HeaderGetValues returns for
	/// the Node, MyAddress and ListenIP headers, or 0 when there is none.
	/// </summary>
	public int RemoteConnectablePort
		{
		get
			{
			if (origin == Connection.Origin.Out)
				return RemoteHost.Port;

			string [] str = WebHelpers.HeaderGetValues(nvHeadersRemote, new string[] { ServentGnutella.HeaderStrings.Node, ServentGnutella.HeaderStrings.MyAddress, ServentGnutella.HeaderStrings.ListenIP });

			foreach (string s in str)
				{
				string h;
				ushort p;
				ServentGnutella.ParseHostPort(s, out h, out p);
				return p;
				}
			return 0;
			}
		}

    /// <summary>
    /// Sends our query route table only when we are shielded, the remote is an ultrapeer and it
    /// declared QRP 0.1. The first send emits a reset Route and compares against an all-infinity
    /// table; later sends compare against the table last sent. Nothing is sent when the table
    /// object is unchanged; otherwise the patches from the delta follow, and the table and tick are
    /// recorded.
    /// </summary>
    public void SendRouteTable()
		{
		if (    Stature.ShieldedNode == statureThis
			&&  Stature.UltraPeer == statureRemote
			&&  "0.1" == QueryRoutingVersion
			)
			{
			RouteTable rt = serventManager.fs.CurrentRouteTable;
			RouteTable rtInfinity = routeTableLocalLastSent;

			if (rt == routeTableLocalLastSent)
				return;
			if (null == routeTableLocalLastSent)
				{
				Route r = new Route(RouteTable.Vs.Infinity, RouteTable.Vs.TableLength);
				SendData(r.GenerateHeader(null), r);

				rtInfinity = RouteTable.GetInfiniteRouteTable(RouteTable.Vs.Infinity, RouteTable.Vs.TableLength);
				}

			RouteTable p = rt.Delta(rtInfinity);

			foreach (Route r in p.Patches())
				SendData(r.GenerateHeader(null), r);

			routeTableLocalLastSent = rt;
			SendRouteTableLast = Environment.TickCount;
			}
		}
    /// <summary>
    /// Always answers with our own pong first. Only pings with more than 0 hops or a TTL of at
    /// least 3 go further, and of those only ones with a TTL of 2 or more. For example, hops 0 TTL
    /// 1 gets only our pong, while hops 1 TTL 2 may be relayed and answered from the pong cache.
    /// </summary>
    private void ReceivedPing(DescriptorHeader dh, byte[] Buf, Connection Originator)
        {
        Ping ping = Ping.Create(Buf);
        TraceTransmitingData(dh, ping, false, Originator);

        // The pong header comes from the ping's header through GenerateReturnHeader, and is reused
        // below for cached pongs of the same length.
        DescriptorHeader dhPong = pongMe.GenerateReturnHeader(dh);
        SendData(dhPong, pongMe);
        if (dh.Hops > 0 || dh.TTL >= 3)
            {
            if (dh.TTL < 2)
                return;

            int cbExtensions = ping.Extensions.Count;

            if (0 == cbExtensions)     // resist the temptation to relay someone else's extensions on the network
                {
                // Extension-less pings that arrive less than 2000 ms after the last one let
                // through stop here, after our own pong. With pings at 0, 1500 and 2500 ms, for
                // example, the second stops and the third goes on.
                int tcPing = Environment.TickCount;
                if (tcPing - tcReceivedPingReal < ConnectionGnutellaGnet.Vs.PingObservationFrequency)
                    {
                    stats.Increment("Pings Not observed because too frequent", 1);
                    return;
                    }
                else
                    tcReceivedPingReal = tcPing;
                }

            int cbPingsRelayed = 0;
            // Relays when the pong cache holds fewer than PongsToReturnOnPing entries, on a 5%
            // random draw, or whenever the ping has extensions. The ping's id is first recorded in
            // DescriptorIdCache against this connection.
            if ( serventGnutella.pongs.Count < Vs.PongsToReturnOnPing || Stuff.random.NextDouble() < Vs.PingRelayRatio || cbExtensions > 0)
                {
                DescriptorHeader dhRelayed = dh.RelayHeader(RelayHeaderDelta);
                if (dhRelayed != null)
                    {
                    serventGnutella.DescriptorIdCache.Add(dh.DescriptorIDBasePtr, this);
                    cbPingsRelayed = serventGnutella.SendDataToActivePeers(dhRelayed, ping, this, false);
                    }
                }

            string sRelayed = (cbPingsRelayed > 0) ? "Pings Relayed" : "Pings Not Relayed";
            stats.Parent.Increment(sRelayed, 1);

            // Pings that have travelled more than 2 hops get 5 cached pongs; others get 10.
            int cbPongsToReturn = dh.Hops > 2 ?  Vs.PongsToReturnOnPingWithHops : Vs.PongsToReturnOnPing;
            if (cbPongsToReturn > 0)
                {
                System.Collections.IList pongs = serventGnutella.pongs.FindAnyN(cbPongsToReturn);
                foreach (Pong pong in pongs)
                    {
                    // Quickie sort of micro-optimization ... careful, this code does not take extensions into account
                    if (dhPong.PayloadLength == pong.GetRawData().Length)
                        SendData(dhPong, pong);
                    else
                        SendData(pong.GenerateHeader(dhPong.DescriptorIDBasePtr), pong);
                    }
                }
            }
        }
    /// <summary>
    /// A Bye from the remote closes the link, with its code and message as the reason.
    /// </summary>
    private void ReceivedBye(DescriptorHeader dh, byte[] Buf, Connection Originator)
        {
        Bye bye = new Bye(Buf);
        TraceTransmitingData(dh, bye, false, Originator);
        Close(string.Format("Bye Incoming:{0}:{1}", bye.Code, bye.Message));
        }
    /// <summary>
    /// Invalid pongs are only counted. Valid ones are sent on toward the requester when RelayHeader
    /// returns a header, and are added to the servent's pong cache.
    /// </summary>
    private void ReceivedPong(DescriptorHeader dh, byte[] Buf, Connection Originator)
        {
        Pong p = new Pong(Buf);
        TraceTransmitingData(dh, p, false, Originator);

        // A direct pong with address 0 is given the address this connection actually reached.
        if (0 == dh.Hops && 0 == p.AddrRaw)
            p.Addr = RemoteHost.Address;

        if (p.Validate())
            {
            // Extension counting sits inside an empty catch, so an exception there does not stop
            // the relay.
            if (ServentBase.Vs.LogManyStats)
                {
                try
                    {
                    foreach (Extensions.IExtension ix in p.Extensions)
                        stats.Increment(string.Format("Pong Stats GGEP: {0}", ix.ID.HumanName));
                    }
                catch (Exception)
                    {
                    }
                }
            // Routed back aged like every relayed descriptor, so a pong cannot circle forever.
            DescriptorHeader dhRelayed = dh.RelayHeader(RelayHeaderDelta);
            if (null != dhRelayed)
                serventGnutella.ReturnToRequester(dhRelayed, p);
            serventGnutella.pongs.FindOrAdd(p);
            return;
            }

        stats.Increment(ServentGnutella.Strings.InvalidPayload);
        }
    /// <summary>
    /// Only valid Route messages are handled, and only those at zero hops change the remote table;
    /// a rejected update closes the link.
    /// </summary>
    private void ReceivedRoute(DescriptorHeader dh, byte[] Buf, Connection Originator)
        {
        Route r = new Route(Buf);
        if (r.Validate())
            {
            TraceTransmitingData(dh, r, false, Originator);
            if (dh.Hops == 0 && !routeTableRemote.AddRoute(r))
                Close("RouteTable Error");
            return;
            }
        }
    /// <summary>
    /// The servent parses and handles the query; a non-null result is relayed to the other active
    /// peers unless we are shielded.
    /// </summary>
    private void ReceivedQuery(DescriptorHeader dh, byte[] Buf, Connection Originator)
        {
        Query q = serventGnutella.ReceivedQuery(this, dh, Buf, Originator, RelayHeaderDelta);

        if (null != q && Stature.ShieldedNode != statureThis)
			{
			DescriptorHeader dhRelayed = dh.RelayHeader(RelayHeaderDelta);
			if (null != dhRelayed)
				serventGnutella.SendDataToActivePeers(dhRelayed, q, this, false);
			}
        }
    /// <summary>
    /// The servent handles query hits, and the first direct hit supplies the remote's servent id
    /// when the handshake did not.
    /// </summary>
    private void ReceivedQueryHit(DescriptorHeader dh, byte[] Buf, Connection Originator)
        {
        QueryHit qh = serventGnutella.ReceivedQueryHit(this, dh, Buf, Originator, RelayHeaderDelta);
        if (null != qh)
            {
            if (null == ServentId && 0 == dh.Hops)
                ServentId = Raw.Xerox(qh.ServentId);
            }
        }
    /// <summary>
    /// Messages that Create cannot build (null) are ignored. HopsFlow lowers MaxHopsQueryRemote
    /// only for shielded remotes, and a second Supported message closes the link. Connect-back
    /// requests make us contact the remote's address by UDP or TCP, and a ServicePing is answered
    /// with a ServicePong.
    /// </summary>
    private void ReceivedVendorMessage(DescriptorHeader dh, byte[] Buf, Connection Originator)
        {
        VendorMessages.VendorMessage vm = VendorMessages.VendorMessage.Create(Buf);
        if (null != vm)
			{
			TraceTransmitingData(dh, vm, false, Originator);
			if (vm is VendorMessages.HopsFlow)
				{
				if (Stature.ShieldedNode == statureRemote)
                    MaxHopsQueryRemote = ((VendorMessages.HopsFlow)vm).MaxHops;
				}
			else if (vm is VendorMessages.Supported)
                {
                if (null == MessagesSupported)
                    MessagesSupported = (VendorMessages.Supported)vm;
                else
                    CloseBye(new Bye(Bye.Codes.ExcessiveMessages, "You've already sent a Supported message"));
                }
            else if (vm is VendorMessages.ConnectbackUDP)
                {
                VendorMessages.ConnectbackUDP cb = (VendorMessages.ConnectbackUDP)vm;
                cb.PhoneHome(serventManager.servU.TheSocket, RemoteHost.Address);
                }
            else if (vm is VendorMessages.ConnectbackTCP)
                {
                VendorMessages.ConnectbackTCP cb = (VendorMessages.ConnectbackTCP)vm;
                cb.PhoneHome(RemoteHost.Address);
                }
            else if (vm is VendorMessages.ServicePing)
                {
                VendorMessages.ServicePong sp = VendorMessages.ServicePong.Create(serventManager);
                SendData(sp.GenerateReturnHeader(dh), sp);
                }
			}
        }

    /// <summary>
    /// Counts one more message of a type and returns true when the caller should skip it. The drop
    /// limit is tested first: with ping limits of 256 and 1024, messages 257 to 1024 in a period
    /// are ignored and the 1025th sends a Bye and closes the link.
    /// </summary>
    private bool MaxMessagesPerPeriod(ref int currentThisPeriod, int MaxBeforeIgnore, int MaxBeforeDrop, DescriptorHeader.PayloadDescriptor Type)
        {
        currentThisPeriod++;
        if (currentThisPeriod > MaxBeforeDrop)
            {
            CloseBye(new Bye(Bye.Codes.ExcessiveMessages, string.Format("Received too many {0} from your host in this period", Type)));
            return true;
            }
        else if (currentThisPeriod > MaxBeforeIgnore)
            {
            stats.Increment(string.Format("Ignored {0} because we received too many this period", Type));
            return true;
            }
        return false;
        }

    /// <summary>
    /// Passes a finished payload read, whose UserData is its header, to the handler for its type,
    /// then starts the next header read if the link is still active. Pings, queries and pushes
    /// whose descriptor id is already in DescriptorIdCache are counted as duplicates and dropped,
    /// and every type except Bye goes through MaxMessagesPerPeriod.
    /// </summary>
    private void ReceivePayloadComplete(SocketSleeve.Return ssr)
        {
        if (ssr.Success)
            {
            try
                {
                DescriptorHeader dh = (DescriptorHeader)ssr.UserData;

                DescriptorId dhi = new DescriptorId(dh.DescriptorIDBasePtr);
                // Only when detailed stats are on, the descriptor id is classified for statistics.
                if (ServentBase.Vs.LogManyStats)
                    {
                    if (dhi.Modern)
                        stats.Increment("DescriptorId Modern");
                    else
                        stats.Increment("DescriptorId Antiquated");
                    }

                DescriptorHeader.PayloadDescriptor dht = dh.Type;
				Connection Originator = serventGnutella.DescriptorIdCache.FindOriginator(dh.DescriptorIDBasePtr);
                switch (dht)
                    {
                    case DescriptorHeader.PayloadDescriptor.Ping:
                        {
						if (null != Originator)
							{
							stats.Increment(ServentGnutella.Strings.DuplicateDescriptorId);
							break;
							}
                        if (MaxMessagesPerPeriod(ref tpPing, Vs.MaxIncomingPingsPerPeriodBeforeIgnore, Vs.MaxIncomingPingsPerPeriodBeforeConnectionDrop, dht))
                            break;
						ReceivedPing(dh, ssr.Buf, Originator);
                        break;
                        }
                    case DescriptorHeader.PayloadDescriptor.Bye:
                        ReceivedBye(dh, ssr.Buf, Originator);
                        break;
                    case DescriptorHeader.PayloadDescriptor.Pong:
                        if (MaxMessagesPerPeriod(ref tpPong, Vs.MaxIncomingPongsPerPeriodBeforeIgnore, Vs.MaxIncomingPongsPerPeriodBeforeConnectionDrop, dht))
                            break;
                        ReceivedPong(dh, ssr.Buf, Originator);
                        break;
                    case DescriptorHeader.PayloadDescriptor.Query:
						if (null != Originator)
							{
							stats.Increment(ServentGnutella.Strings.DuplicateDescriptorId);
							break;
							}
                        if (MaxMessagesPerPeriod(ref tpQuery, Vs.MaxIncomingQueryPerPeriodBeforeIgnore, Vs.MaxIncomingQueryPerPeriodBeforeConnectionDrop, dht))
                            break;
                        // Queries that have already travelled more hops than we accept are
                        // dropped; while MaxHopsQueryThis stays at 255, HopsRelayMax is the cap
                        // that applies.
                        if (dh.Hops > Math.Min(MaxHopsQueryThis, DescriptorHeader.HopsRelayMax))
                            {
                            stats.Increment(string.Format("Packets RIgnored Type/Hops Map: {0}-{1}/{2}", dh.Type, dh.Hops, dh.TTL));
                            break;
                            }
                        ReceivedQuery(dh, ssr.Buf, Originator);
                        break;
                    case DescriptorHeader.PayloadDescriptor.QueryHit:
                        if (MaxMessagesPerPeriod(ref tpQueryHit, Vs.MaxIncomingQueryHitPerPeriodBeforeIgnore, Vs.MaxIncomingQueryHitPerPeriodBeforeConnectionDrop, dht))
                            break;
                        ReceivedQueryHit(dh, ssr.Buf, Originator);
                        break;
                    case DescriptorHeader.PayloadDescriptor.Push:
						if (null != Originator)
							{
							stats.Increment(ServentGnutella.Strings.DuplicateDescriptorId);
							break;
							}
                        if (MaxMessagesPerPeriod(ref tpPush, Vs.MaxIncomingPushPerPeriodBeforeIgnore, Vs.MaxIncomingPushPerPeriodBeforeConnectionDrop, dht))
                            break;
						serventGnutella.ReceivedPush(this, dh, ssr.Buf, Originator, RelayHeaderDelta);
                        break;
                    case DescriptorHeader.PayloadDescriptor.Route:
                        if (MaxMessagesPerPeriod(ref tpRoute, Vs.MaxIncomingRoutePerPeriodBeforeIgnore, Vs.MaxIncomingRoutePerPeriodBeforeConnectionDrop, dht))
                            break;
                        ReceivedRoute(dh, ssr.Buf, Originator);
                        break;
                    case DescriptorHeader.PayloadDescriptor.VendorMessage:
                        if (!MaxMessagesPerPeriod(ref tpVendorMessage, Vs.MaxIncomingVendorMessagePerPeriodBeforeIgnore, Vs.MaxIncomingVendorMessagePerPeriodBeforeConnectionDrop, dht))
                            ReceivedVendorMessage(dh, ssr.Buf, Originator);
                        break;
                    }
                }
            catch (Exception x)
                {
                stats.Increment("Exception in ReceivePayloadComplete");
                WriteException(x);
                }
            }
        else
            {
            stats.Increment("Incoming DescriptorPayload Rejected");
            Close("Incoming DescriptorPayload Rejected");
            }
        // Starts the next header read; if it did not, no further messages would be read from this
        // link.
        if (ActiveConnection)
            ReceiveDescriptorHeader();

        }

    /// <summary>
    /// Rejects payload lengths above PayloadLengthMax (32768) or below 0 with a Bye, then reads
    /// exactly that many bytes. For payloads under 128 bytes, ReadAheadPrefetch is set to one
    /// header length and otherwise to 0; ReceiveDescriptorHeader sets it back to 0.
    /// </summary>
    private void ReceivePayload(DescriptorHeader dh)
        {
        int cb = dh.PayloadLength;

        if (cb > Vs.PayloadLengthMax)
			{
            CloseBye(new Bye(Bye.Codes.PayloadSize, ServentGnutella.Strings.PayloadTooLarge));
			return;
			}
        if (cb < 0)
			{
            CloseBye(new Bye(Bye.Codes.PayloadSize, ServentGnutella.Strings.PayloadNegative));
			return;
			}

        ss.ReadAheadPrefetch = (cb < 128 ? DescriptorHeader.SpecLength : 0);
        ss.Read(cpReceivePayloadComplete, dh, cb);
        }
    private static SocketSleeve.CompletionProc receiveDescriptorHeaderCompleteCP  = new SocketSleeve.CompletionProc(ReceiveDescriptorHeaderComplete_s);
    /// <summary>
    /// Static completion thunks like this one get the connection back from UserData and call its
    /// instance method, so one delegate serves every connection.
    /// </summary>
    private static void ReceiveDescriptorHeaderComplete_s(SocketSleeve.Return ssr)
        {
        ConnectionGnutellaGnet c = (ConnectionGnutellaGnet)ssr.UserData;
        c.ReceiveDescriptorHeaderComplete(ssr);
        }
    /// <summary>
    /// Validates the header and routes it by type, while invalid or incomplete headers close the
    /// link. tcAnyIn is updated for every complete header, valid or not.
    /// </summary>
    private void ReceiveDescriptorHeaderComplete(SocketSleeve.Return ssr)
        {
        string str = null;
        if (ssr.Success)
            {
            DescriptorHeader dh = new DescriptorHeader(ssr.Buf, false);
            stats.Increment(ServentBase.IOStrings.Create(dh.Type, true));
            tcAnyIn = Environment.TickCount;
            if (dh.Validate())
                {
                switch (dh.Type)
                    {
                    // A Ping with no payload skips the payload read and completes at once with a
                    // null buffer; a Ping with a payload is read only from GGEP-capable peers.
                    case DescriptorHeader.PayloadDescriptor.Ping:
                        if (0 == dh.PayloadLength)
                            ReceivePayloadComplete(new SocketSleeve.Return(true, null, dh));
                        else if (GGEPAble)
                            ReceivePayload(dh);
                        else
                            CloseBye(new Bye(Bye.Codes.UnknownMessages, "Payload Length for Ping Must be Zero or come from a GGEPable servent"));
                        break;
                    case DescriptorHeader.PayloadDescriptor.Query:
                    case DescriptorHeader.PayloadDescriptor.QueryHit:
                    case DescriptorHeader.PayloadDescriptor.Pong:
                    case DescriptorHeader.PayloadDescriptor.Bye:
                    case DescriptorHeader.PayloadDescriptor.Route:
                    case DescriptorHeader.PayloadDescriptor.VendorMessage:
                    case DescriptorHeader.PayloadDescriptor.Push:
						// A shielded remote may send only queries with Hops 0; any other query
						// closes the link.
						if (DescriptorHeader.PayloadDescriptor.Query == dh.Type && Stature.ShieldedNode == statureRemote && 0 != dh.Hops)
							{
							CloseBye(new Bye(Bye.Codes.SecurityViolation, "Packets of this type from shielded nodes MUST have Hops=0"));
							break;
							}
                        // Every type in this group must have a nonzero payload.
                        if (0 == dh.PayloadLength)
                            CloseBye(new Bye(Bye.Codes.UnknownMessages, "Payload Length for " + dh.Type.ToString() + " Must be non-Zero"));
                        else
                            ReceivePayload(dh);
                        break;
                    default:
                        CloseBye(new Bye(Bye.Codes.UnknownMessages, "Unknown PayloadDescriptor " + dh.Type));
                        break;
                    }
                }
            else
                str = ServentGnutella.Strings.DHValidationFailed;
            }
        else
            str = "Incoming DescriptorHeader incomplete";
        if (null != str)
            Close(str);
        }
    /// <summary>
    /// Asks for exactly one header of bytes. Its completion leads to the payload read, and the
    /// payload completion calls back here, which forms the receive loop.
    /// </summary>
    private void ReceiveDescriptorHeader()
        {
        int cb = DescriptorHeader.SpecLength;		
		ss.ReadAheadPrefetch = 0;
        ss.Read(receiveDescriptorHeaderCompleteCP, this, cb);
        }

    private static SocketSleeve.CompletionProc sendGnutellaConnect6OKCompleteCP    = new SocketSleeve.CompletionProc(SendGnutellaConnect6OKComplete_s);
    private static void SendGnutellaConnect6OKComplete_s(SocketSleeve.Return ssr)
        {
        ConnectionGnutellaGnet c = (ConnectionGnutellaGnet)ssr.UserData;
        c.SendGnutellaConnect6OKComplete(ssr);
        }
    /// <summary>
    /// Once our 200 OK to an incoming connect has been written, reads the remote's last header
    /// block up to the blank-line pattern.
    /// </summary>
    private void SendGnutellaConnect6OKComplete(SocketSleeve.Return ssr)
        {
        m.WaitOne();
        try
            {
            if (ssr.Success)
                ss.Read(receiveGnutellaConnectOKCompleteCP, this, 10000, null, Stuff.RegexCommon.RNRN);
            else
                Close("SendGnutellaConnect6OKComplete Failed");
            }
        finally
            {
            m.ReleaseMutex();
            }
        }
    /// <summary>
    /// Lists the endpoints of our outgoing Gnet connections in the reply headers: ultrapeers
    /// comma-joined under TryUltra and normal nodes under Try, so two outgoing ultrapeers give one
    /// TryUltra value with two entries. A header is added only when its list is not empty.
    /// </summary>
    protected void HandshakeIncorporateXTry(System.Collections.Specialized.NameValueCollection nvc)
        {
        string st_s = "";
        string st_ss = "";

        // Only outgoing links are listed; incoming ones are skipped.
        foreach (ConnectionGnutellaGnet c in connections.ToList(typeof(ConnectionGnutellaGnet)))
            {
            if (Connection.Origin.Out == c.origin)
                {
                if (Stature.UltraPeer == c.statureRemote)
                    {
                    if (0 != st_s.Length) st_s += ",";
                    st_s += Format.Host(c.ipepRemote);
                    }
                else if (Stature.NormalNode == c.statureRemote)
                    {
                    if (0 != st_ss.Length) st_ss += ",";
                    st_ss += Format.Host(c.ipepRemote);
                    }
                }
            }
        if (0 < st_ss.Length || 0 < st_s.Length)
            {
            if (0 < st_ss.Length)
                nvc.Add(ServentGnutella.HeaderStrings.Try, st_ss);
            if (0 < st_s.Length)
                nvc.Add(ServentGnutella.HeaderStrings.TryUltra, st_s);
            }
        }
    /// <summary>
    /// When compression is enabled, answers a remote that accepts deflate with a deflate
    /// Content-Encoding header.
    /// </summary>
    protected void HandshakeAnswerContentEncoding(System.Collections.Specialized.NameValueCollection nvcRemote, System.Collections.Specialized.NameValueCollection nvc)
        {
        if (ServentGnutella.Vs.UseCompression && nvHeadersRemote.Get("Accept-Encoding") == "deflate")
            nvc.Add("Content-Encoding", "deflate");
        }

    /// <summary>
    /// Handles the first block of an incoming handshake, which must contain exactly one CONNECT
    /// version. Versions below 0.6, including unparsable ones that stay at 0.0, close the link, and
    /// versions below HandshakeVersionIncomingMinimal get a 403 before closing. Otherwise the
    /// version is capped at HandshakeVersionMaximum and the headers are stored; a shielded servent
    /// then replies 503 and closes, and others reply 200 OK and wait for the remote's confirmation.
    /// </summary>
    public void IncomingGnutella(byte[] buf)
        {
        origin = Connection.Origin.In;
        string str = Raw.Buf2String(buf, null);
        string [] sa = Stuff.RegexMatches(str, rHandshakeVersion);
        if (1 == sa.Length)
            {
            double P = 0.0;
            try
                {
                P = Convert.ToDouble(sa[0], Stuff.cultureUS);
                }
            catch (Exception)
                {
                }
            if (P < .6)
                Close("Bad handshake: Invalid version # " + sa[0]);
            else
                {
                byte[] ba = null;
                if (P < ServentGnutella.Vs.HandshakeVersionIncomingMinimal)
                    {
                    string statusLine = string.Format("GNUTELLA/{0} 403 Handshake version not allowed", Format.Version(ProtocolVersion));
                    string s = HTTPHeaders.Print(statusLine, null, false);
                    ba = System.Text.Encoding.ASCII.GetBytes(s);
                    // The 403 is written with the close completion, so the link closes once the
                    // reply has been sent.
                    ss.Write(sendDataCloseCompleteCP, new Stuff.Pair(this, "Handshake version not allowed"), ba, ba.Length);
                    ss.Flush(true);
                    return;
                    }

                ProtocolVersion = Math.Min(ServentGnutella.Vs.HandshakeVersionMaximum, P);

                // HTTPHeaders.Parse also returns the status line through str, which is overwritten
                // further down.
                nvHeadersRemote = HTTPHeaders.Combine(nvHeadersRemote, HTTPHeaders.Parse(str, out str));

                System.Collections.Specialized.NameValueCollection nvc = serventGnutella.HeadersPart1;
                // Tells the remote the address we see it at, and adds Try lists from our outgoing
                // links.
                nvc.Add(ServentGnutella.HeaderStrings.RemoteIP, RemoteHost.Address.ToString());
                HandshakeIncorporateXTry(nvc);
                if (serventGnutella.ShieldedNode)
                    {
                    str = string.Format("GNUTELLA/{0} 503 I am a shielded client", Format.Version(ProtocolVersion));
                    string strAnswer = HTTPHeaders.Print(str, nvc, false);
                    if (Connection.tsGeneral.TraceVerbose)
                        WriteBlock("outgoing headers in response to connect from remote", strAnswer);

                    ba = System.Text.Encoding.ASCII.GetBytes(strAnswer);
                    ss.Write(sendDataCloseCompleteCP, new Stuff.Pair(this, "I am a shielded client"), ba, ba.Length);
                    ss.Flush(true);
                    return;
                    }

				HandshakeAnswerContentEncoding(nvHeadersRemote, nvc);

				str = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.Ultrapeer);
				// For a remote that says it is not an ultrapeer, Accept-Encoding is removed from
				// our reply, so we do not advertise that we accept deflate from it.
				if (null != str && "false" == str.ToLower())
					{
                    nvc.Remove("Accept-Encoding");		// force no compression
					}

                str = string.Format("GNUTELLA/{0} 200 OK", Format.Version(ProtocolVersion));
                string strAnswer2 = HTTPHeaders.Print(str, nvc, false);
                if (Connection.tsGeneral.TraceVerbose)
                    WriteBlock("outgoing headers in response to connect from remote", strAnswer2);

                ba = System.Text.Encoding.ASCII.GetBytes(strAnswer2);
                // Marks our 200 OK as sent, so the OK handler sends no further reply on this
                // incoming link.
                handshakepart2 = true;
                ss.Write(sendGnutellaConnect6OKCompleteCP, this, ba, ba.Length);
                ss.Flush(true);
                }
            }
        else
            Close("Bad handshake: Could not parse version#");
        }
    private static SocketSleeve.CompletionProc receiveGnutellaConnectOKCompleteCP = new SocketSleeve.CompletionProc(ReceiveGnutellaConnectOKComplete_s);
    private static void ReceiveGnutellaConnectOKComplete_s(SocketSleeve.Return ssr)
        {
        ConnectionGnutellaGnet c = (ConnectionGnutellaGnet)ssr.UserData;
        c.ReceiveGnutellaConnectOKComplete(ssr);
        }
    /// <summary>
    /// Processes the remote's response block for both directions, but only while the state is
    /// Negotiating. A 0.4 link needs the exact text GNUTELLA OK followed by two newlines. Otherwise
    /// the status line must match rHandshakeOK, its version must be at least 0.6, Try and TryUltra
    /// hosts are passed to ConnectAsPeer, and the status must begin with 200. Any failure closes
    /// the link with a reason, and success runs HandshakeComplete.
    /// </summary>
    private void ReceiveGnutellaConnectOKComplete(SocketSleeve.Return ssr)
        {
        string str = null;
        m.WaitOne();
        try
            {
            if (ssr.Success && Connection.State.Negotiating == this.state)
                {
                string strIn = Raw.Buf2String(ssr.Buf, null);
                // ProtocolVersion still holds the version this side asked for or accepted, so 0.4
                // here selects the old plain-text reply.
                if (0.4 == ProtocolVersion)
                    {
                    if ("GNUTELLA OK\n\n" != strIn)
                        str = "ReceiveGnutellaConnectOKComplete Failed - 0.4 Handshake not accepted";
                    }
                else
                    {
                    if (Connection.tsGeneral.TraceVerbose)
                        WriteBlock("incoming connect headers", strIn);
                    string strStatus;
                    nvHeadersRemote = HTTPHeaders.Combine(nvHeadersRemote, HTTPHeaders.Parse(strIn, out strStatus));
                    string[] matches = Stuff.RegexMatches(strStatus, rHandshakeOK);
                    if (2 != matches.Length)
                        str = "ReceiveGnutellaConnectOKComplete Failed - ?.? Handshake not accepted";
                    else
                        {
                        double p = 0.0;
                        try
                            {
                            p = Convert.ToDouble(matches[0], Stuff.cultureUS);
                            }
                        catch (Exception)
                            {
                            }
                        // The agreed version is the lower of the two; for example, our 0.6 and
                        // their 0.7 keep 0.6.
                        ProtocolVersion = Math.Min(ProtocolVersion, p);

                        if (p < .6)
                            str = "ReceiveGnutellaConnectOKComplete: Invalid version # " + matches[0];
                        else
							{
							System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
                            string [] sa;
                            System.Collections.ArrayList alTry = new System.Collections.ArrayList();

                            sa = nvHeadersRemote.GetValues(ServentGnutella.HeaderStrings.Try);
                            if (null != sa)
                                alTry.AddRange(sa);
                            sa = nvHeadersRemote.GetValues(ServentGnutella.HeaderStrings.TryUltra);
                            if (null != sa)
                                alTry.AddRange(sa);
                            foreach (string s in alTry)
                                serventGnutella.ConnectAsPeer(s.Split(','), false, false);

							// A hostcache link that supplied any Try hosts has given what it is
							// asked for, and is closed with GotWhatINeedFromHostcache.
							if (Stature.HostCache == statureRemote && alTry.Count > 0)
								str = ServentGnutella.Strings.GotWhatINeedFromHostcache;
							else
								{
								string ultrapeerNeeded = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.UltrapeerNeeded);
								// When UltrapeerNeeded is false, a servent acting as an ultrapeer
								// refuses, while a non-ultrapeer declares Ultrapeer False and
								// becomes a shielded node on this link.
								if (null != ultrapeerNeeded && !bool.Parse(ultrapeerNeeded))			// leaf node
									{
									if (serventGnutella.UltraPeer)
										str = "I'm looking for an ultrapeer that needs other ultrapeers";
									else
										{
										nvc.Add(ServentGnutella.HeaderStrings.Ultrapeer, false.ToString());
										statureThis = Stature.ShieldedNode;
										}
									}
								// matches[1] is the text after the version, so it must start with
								// 200.
								if (0 != matches[1].IndexOf("200"))
									str = "ReceiveGnutellaConnectOKComplete: Bad status code " + matches[1];
                                else if (!handshakepart2)
                                    {
                                    handshakepart2 = true;
									string strOK = string.Format("GNUTELLA/{0} 200 OK", Format.Version(ProtocolVersion));
									HandshakeAnswerContentEncoding(nvHeadersRemote, nvc);

									string strAnswer = HTTPHeaders.Print(strOK, nvc, false);
									byte [] ba2 = System.Text.Encoding.ASCII.GetBytes(strAnswer);
									ss.Write(sendDataCompleteCP, this, ba2, ba2.Length);
									ss.Flush(true);
                                    }
								}
							}
                        }
                    }
                }
            else
                str = "ReceiveGnutellaConnectOKComplete Failed";

            if (null != str)
                Close(str);
            else
                {
                HandshakeComplete();
                }
            }
        catch (Exception x)
            {
            DebugMessages.WriteException(x);
            }
        finally
            {
            m.ReleaseMutex();
            }
        }
    /// <summary>
    /// Applies the negotiated headers, activates the link and starts normal traffic. It works out
    /// the remote's stature, GGEP capability, servent id, our own address as seen by the remote,
    /// and compression streams. It then refuses links to ourselves, shielded remotes without QRP
    /// 0.1, and shielded remotes with banned user agents.
    /// </summary>
    private void HandshakeComplete()
        {
        string s;
        if (0 < nvHeadersRemote.Count)
            {
            if (Connection.tsGeneral.TraceVerbose)
                WriteBlock("Remote Headers", Format.NameValueCollection(nvHeadersRemote));

            UserAgent = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.UserAgent);
            s = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.Ultrapeer);
            if (null != s)
                {
                if (Stature.HostCache != statureRemote)
                    {
                    // Without a true Ultrapeer header, an outgoing remote counts as a normal node
                    // and an incoming one as shielded, and bool.Parse failures keep that default.
                    // Hostcache links keep their stature.
                    statureRemote = Connection.Origin.Out == origin ? Stature.NormalNode : Stature.ShieldedNode;
                    try
                        {
                        if (bool.Parse(s))
                            statureRemote = Stature.UltraPeer;
                        }
                    catch (Exception)
                        {
                        }
                    if (Stature.ShieldedNode == statureRemote && ServentGnutella.Vs.ActAsProxyForShieldedNodes)
                        RelayHeaderDelta = 0;	// we're a proxy, and our shielded node knows that, with 0 delta... no more proxy messages
                    }
                // GGEPAble is set only when an Ultrapeer header is present.
                GGEPAble = "0.5" == GGEPVersion;
                }

            try
                {
                s = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.ServentID);
                // Only a 32-character value is converted; conversion errors are ignored and
                // ServentId keeps its previous value.
                if (null != s && 32 == s.Length)
                    ServentId = Raw.HexString2Buf(s);
                }
            catch (Exception)
                {
                }

            s = nvHeadersRemote.Get(ServentGnutella.HeaderStrings.RemoteIP);
            if (null != s)
                {
                try
                    {
                    AddrFromRemote = System.Net.IPAddress.Parse(s);
                    // On outgoing links, the reported address is also given to the servent manager
                    // as an address the remote says is ours.
                    if (Connection.Origin.Out == origin)
                        {
                        serventGnutella.serventManager.RemoteClaimedLocalAddrAdd(AddrFromRemote);
                        }
                    }
                catch (Exception)
                    {
                    }
                }

            // Compression wraps the socket streams: deflate on output when the remote accepts it,
            // and inflate on input when the remote says it sends deflate.
            if (ServentGnutella.Vs.UseCompression)
                {
                s = nvHeadersRemote.Get("Accept-Encoding");
                if (s == "deflate")
                    {
                    ss.stOut = new Compression.DeflateStream(ss.stOut, false, true);
                    CompressionOut = true;
                    }
                s = nvHeadersRemote.Get("Content-Encoding");
                if (s == "deflate")
                    {
                    ss.stIn = new Compression.InflateStream(ss.stIn, false);
                    CompressionIn = true;
                    }
                }
            }

        ActiveConnection = true;
        if (ActiveConnection)
			{
			if (!ServentBase.Vs.AllowSelfLoops && Raw.ArrayCmp(ServentId, serventGnutella.ServentId))
				{
				CloseBye(new Bye(Bye.Codes.InternalServerError, "Self Gnet-Connect Detected"));
				return;
				}
			if (Stature.ShieldedNode == statureRemote && nvHeadersRemote.Get(ServentGnutella.HeaderStrings.QueryRouting) != "0.1")
				{
				CloseBye(new Bye(Bye.Codes.AccessForbidden, string.Format("Shielded nodes MUST support QRP {0}", "0.1")));
				return;
				}
			if (ServentBase.vendors.IsBanned(UserAgent) && Stature.ShieldedNode == statureRemote)
				{
				CloseBye(new Bye(Bye.Codes.AccessForbidden, string.Format("Your useragent [{0}] has been banned from connecting to this host", UserAgent)));
				return;
				}

			// Normal traffic starts with a ping. Vendor messages follow only for peers with
			// vendor-message support, and connect-back requests, which carry our TCP and UDP
			// listening ports, only on outgoing links.
			Ping ping = Ping.InstanceNoExtensions();
			SendData(ping.GenerateHeader(null), ping);

            if (VendorMessageSupport)
				{
                VendorMessages.Supported vmSupported = new VendorMessages.Supported();
                SendData(vmSupported.GenerateHeader(null), vmSupported);

                if (Connection.Origin.Out == origin)
                    {
                    VendorMessages.ConnectbackTCP vmConnectbackTCP = new VendorMessages.ConnectbackTCP(serventManager.serv.PortActual);
                    SendData(vmConnectbackTCP.GenerateHeader(null), vmConnectbackTCP);
                    VendorMessages.ConnectbackUDP vmConnectbackUDP = new VendorMessages.ConnectbackUDP(serventManager.servU.PortActual, null);
                    SendData(vmConnectbackUDP.GenerateHeader(null), vmConnectbackUDP);
                    }
                }
			ss.Flush(true);
            // Starts the receive loop.
            ReceiveDescriptorHeader();
			}
        }

    /// <summary>
    /// Parses proxy announcements from the headers; any exception is logged, and ProxyServices
    /// keeps its previous value.
    /// </summary>
    private void ProcessProxyServices()
        {
        try
            {
			System.Collections.Specialized.NameValueCollection [] sa = Proxies.ProxyAnnouncementSystem.ParseServices(HeadersRemote);
            ProxyServices = Proxies.ProxyAnnouncementSystem.CreateProxies(sa, RemoteHost);
            }
        catch (Exception x)
            {
            DebugMessages.WriteException(x);
            }
        }

    private static SocketSleeve.CompletionProc sendGnutellaConnectCompleteCP       = new SocketSleeve.CompletionProc(SendGnutellaConnectComplete_s);
    /// <summary>
    /// Once our CONNECT has been written, reads the remote's response block up to the blank-line
    /// pattern; a failed write closes the link with the attempted version as part of the reason.
    /// </summary>
    private static void SendGnutellaConnectComplete_s(SocketSleeve.Return ssr)
        {
        ConnectionGnutellaGnet c = (ConnectionGnutellaGnet)ssr.UserData;

        c.m.WaitOne();
        try
            {
            if (ssr.Success)
                c.ss.Read(receiveGnutellaConnectOKCompleteCP, c, 2000, null, Stuff.RegexCommon.RNRN);
            else
                c.Close(string.Format("SendGnutellaConnectComplete ProtocolVersion {0} Failed", Format.Version(c.ProtocolVersion)));
            }
        finally
            {
            c.m.ReleaseMutex();
            }
        }
    private static SocketSleeve.CompletionProc connectAsPeerCompleteCP             = new SocketSleeve.CompletionProc(ConnectAsPeerComplete_s);
    private static void ConnectAsPeerComplete_s(SocketSleeve.Return ssr)
        {
        ConnectionGnutellaGnet c = (ConnectionGnutellaGnet)ssr.UserData;
        c.ConnectAsPeerComplete(ssr);
        }
    /// <summary>
    /// When the socket connect succeeds, moves to Negotiating and sends GNUTELLA CONNECT with our
    /// headers plus a ListenIP header naming our address and listening port.
    /// </summary>
    private void ConnectAsPeerComplete(SocketSleeve.Return ssr)
        {
        if (Connection.tsGeneral.TraceVerbose)
            WriteLine(string.Format("ConnectAsPeerComplete was {0} to {1}", ssr.Success, this));
        m.WaitOne();
        try
            {
			if (ssr.Success)
				{
                state = Connection.State.Negotiating;
                stats.Increment("ConnectAsPeer Success");
                System.Collections.Specialized.NameValueCollection nvc = serventGnutella.HeadersPart1;
                nvc.Add(ServentGnutella.HeaderStrings.ListenIP, ServentGnutella.Node(ServentAddress, serventGnutella.serventManager.LocalServerPortActual));
                string s = HTTPHeaders.Print(string.Format("GNUTELLA CONNECT/{0}", Format.Version(ProtocolVersion)), nvc, false);
                byte[] ba = Raw.String2Buf(s);
                ss.Write(sendGnutellaConnectCompleteCP, this, ba, ba.Length);
                ss.Flush(true);
				}
			else
                Close("ConnectAsPeerComplete Failed");
            }
        catch (Exception x)
            {
            DebugMessages.WriteException(x);
            }
        finally
            {
            m.ReleaseMutex();
            }
        }
    /// <summary>
    /// Starts an outgoing link to the endpoint of the pong given to the constructor. It records the
    /// attempt on that pong, stores the requested handshake version, marks the connection outgoing
    /// and Connecting, then connects with the Connect timeout.
    /// </summary>
    public void ConnectAsPeer(double ProtocolVersion)
        {
        pong.ConnectAttempts++;
        pong.tcConnectAttempt = Environment.TickCount;
        this.ProtocolVersion = ProtocolVersion;
        origin = Connection.Origin.Out;
        state = Connection.State.Connecting;
        ipepRemote = pong.ipep;
        ss.Connect(connectAsPeerCompleteCP, this, pong.ipep, Timeouts.Connect);
        }
}
}
