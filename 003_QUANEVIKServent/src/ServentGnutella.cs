/*
 * Keeps a Gnutella servent's peer connections filled and routes descriptors between them. A
 * periodic Watermark pass counts active links by the remote peer's stature and tops up ultrapeer
 * and normal links from the pong list. When that list runs low, it refills it from saved host
 * logs, router names resolved through queued DNS calls, and web-cache fetches. Incoming queries,
 * query hits and pushes arrive through the Received handlers, which record descriptor IDs, answer
 * from shared files and relay onward through DescriptorIdCache and the push route table.
 * Broadcasts and UDP sends share SendDataPrep, which builds one packet buffer that SendData or
 * SendDataToAddress hands to each connection.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.Extensions;
using static QUANEVIK.Servent.FileSystem;
using QUANEVIK.Servent.Proxies;
using QUANEVIK.Servent.TransferStuff;
using QUANEVIK.Servent.VendorMessages;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// Gnutella network servent: keeps peer connections and routes descriptors
	/// </summary>
	public class ServentGnutella : ServentBase
	{
		public ServentDownloads serventDownloads;
		public ServentWebserver serventWebserver;
		/// <summary>
		/// Backing store for Oldies, filled on first read and then drained by Watermark.
		/// </summary>
		private Stack Oldies_p;
		/// <summary>
		/// Maps a servent ID to the connection that delivered its query hits; ReceivedQueryHit adds
		/// routes and ReceivedPush looks them up.
		/// </summary>
		public readonly PushRouteTable prt;
		/// <summary>
		/// Web-cache client: Watermark updates it and asks it for hosts, and Save persists it.
		/// </summary>
		public readonly GWebCache gwc;
		/// <summary>
		/// Stays null until Run creates it, and only when the GUESS extension is on;
		/// SendDataToAddress sends every UDP packet through it.
		/// </summary>
		private ConnectionGnutellaGuess connectionGnutellaGuess_p;

		#region ServentBase(3) Impl

        /// <summary>
        /// Provides a readable node
        /// </summary>
        /// <param name="addr">the address of the node</param>
        /// <param name="Port">the port of the node</param>
        /// <returns></returns>
        public static string Node(IPAddress addr, ushort Port)
        {
            return string.Format("{0}:{1}", addr, Port);
        }

		/// <summary>
		/// The initial handshake
		/// </summary>
		public NameValueCollection HeadersPart1
		{
			// Each read builds a new collection, so the headers follow the current ultrapeer,
			// compression, download-proxy and GUESS settings at handshake time.
			get
			{
				NameValueCollection headers=new NameValueCollection(); // This isn't stored as an object because of date running down to ticks
				headers.Add(HeaderStrings.UserAgent,serventManager.UserAgent);
				headers.Add(HeaderStrings.GGEP,"0.5");
				headers.Add(HeaderStrings.QueryRouting,"0.1");
				headers.Add(HeaderStrings.Ultrapeer,UltraPeer.ToString());
				// The "r" format writes dtCreated as an RFC 1123 date string.
				headers.Add(HeaderStrings.DateStarted,string.Format("{0:r}",dtCreated));
				headers.Add(HeaderStrings.ByePacket,"0.1");
				headers.Add(HeaderStrings.VendorMessage,"0.1");
				if(Vs.UseCompression)
					headers.Add("Accept-Encoding",Vs.ContentEncodingDeflate);

				headers.Add(HeaderStrings.ServentID,WebHelpers.ServentID(ServentId));
				if(IsDownloadProxy)
					headers.Add(HeaderStrings.DownloadProxy,"0.1");
				if(IsGuessServer)
					headers.Add("X-Guess","0.1");

				// The list is filled only for an ultrapeer that has accepted incoming connections;
				// in every other case it stays null and PrintServices is skipped.
				ArrayList payload=null;
				if(UltraPeer && serventManager.HasAcceptedIncomingConnections)
					Stuff.ArrayListAdd(ref payload,PushProxy.Vs.ServiceOffered);
				if(payload != null)
					ProxyAnnouncementSystem.PrintServices(headers,payload);

				return headers;
			}
		}

        /// <summary>
        /// In verbose mode appends the pong list text, then the current handshake headers inside a
        /// HeadersPart1 element, one tab-indented name/val line per header.
        /// </summary>
        public override string ToStringChildNodes(bool verbose)
        {
            string ret = base.ToStringChildNodes(verbose);
            if (verbose)
            {
                StringBuilder stats = new StringBuilder();
				stats.Append(pongs.ToString());
				stats.Append("\n");

				stats.AppendFormat("<HeadersPart1>\n", this.stats);
				stats.Append(QUANEVIK.ZALDETOR.Format.NameValueCollection(HeadersPart1, "\t<name=\"{0}\" val=\"{1}\"/>\n"));
				stats.AppendFormat("</HeadersPart1>\n", this.stats);

                ret += stats;
            }
            return ret;
        }
		#endregion

        /// <summary>
        /// Creates a Gnutella URI pathed at the specified file index
        /// </summary>
        /// <param name="protocol">"http"</param>
        /// <param name="addr"></param>
        /// <param name="port"></param>
        /// <param name="fileIndex"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Uri CreateUri(string protocol, IPAddress addr, int port, int fileIndex, string fileName)
        {
            string url;
            try
            {
                if (protocol == null)
                    protocol = "http";
                url = string.Format("{0}://{1}:{2}/get/{3}/{4}", protocol,addr.ToString(), port, fileIndex, fileName);
                Uri uri = new Uri(url);
                return uri;
            }
            catch (Exception e)
            {
                DebugMessages.WriteException(e);
                return null;
            }
        }

		/// <summary>
		/// Create a Gnutella style urn:sha1 based Uri
		/// </summary>
		/// <param name="protocol"></param>
		/// <param name="addr"></param>
		/// <param name="port"></param>
		/// <param name="urn"></param>
		/// <returns></returns>
		public static Uri CreateUri(string protocol, IPAddress addr, int port, string urn)
		{
			// Hands off to the string-host overload, using the address's text form as the host.
			return CreateUri(protocol, addr.ToString(), port, urn);
		}

		/// <summary>
		/// Create a Gnutella style urn:sha1 based Uri
		/// </summary>
		/// <param name="protocol"></param>
		/// <param name="host"></param>
		/// <param name="port"></param>
		/// <param name="urn"></param>
		/// <returns></returns>
		public static Uri CreateUri(string protocol, string host, int port, string urn)
		{
			try
			{
				if (protocol == null)
					protocol = "http";
				// The true argument tells Uri not to escape the string, so the urn text after the
				// question mark stays exactly as passed.
				Uri uri = new Uri(string.Format("{0}://{1}:{2}/uri-res/N2R?{3}", protocol, host, port, urn), true);
				return uri;
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
				return null;
			}
		}

		/// <summary>
		/// Parse old boostrap host address
		/// </summary>
		private Stack LoadOldies()
		{
			// Reads every rotated host log as CSV; a row with at least three fields supplies the
			// address in column 1 and the port in column 2.
			string[] logFiles=logHosts.GetFileNames();
			Hashtable hash=new Hashtable();
			ArrayList keys=new ArrayList();
			try
			{
				foreach(string fn in logFiles)
				{
					string s=JBT.Stuff.GetFileAsText(fn);
					IList headerLines=JBT.CSV.ParseText(s);
					IList headerFields;
					foreach(IList headerFields_ in headerLines)
					{
                        headerFields = headerFields_;
						// A row whose address or port does not parse is skipped without aborting
						// the file.
						try
						{
							if(headerFields.Count>=3)
							{
								IPAddress addr=IPAddress.Parse((string) headerFields[1]);
								int port=Convert.ToInt32((string)headerFields[2], Stuff.cultureUS);
								Pong p=new Pong(addr, (ushort)port, 0, 0, null);
								// Address and port form the key, so repeated entries overwrite one
								// slot in hash while keys keeps every occurrence in file order.
								int key = addr.Address.GetHashCode() ^ port.GetHashCode();
								hash[key] = p;
								keys.Add(key);
							}
						}
						catch(Exception)
						{
						}
					}
				}
			}
			catch(Exception ex)
			{
				// An error reading or parsing a file stops the loop over the remaining files, but
				// the hosts already collected are still returned.
				DebugMessages.WriteException(ex);
			}
			// Pushes each key once, on its first occurrence, and nulls the slot so later
			// duplicates are skipped; keys A, B, A push A then B, so Pop returns B first.
			Stack tmp=new Stack();
			foreach(int key in keys)
			{
				Pong p=(Pong)hash[key];
				if(p!=null)
				{
					tmp.Push(p);
					hash[key]=null;
				}
			}
			DebugMessages.WriteLine(string.Format("Just loaded {0} oldies", tmp.Count));
			return tmp;

		}
		/// <summary>
		/// Loaded at most once: after Watermark pops it empty the stack stays non-null and the log
		/// files are not read again.
		/// </summary>
		protected Stack Oldies
		{
			get
			{
				if(Oldies_p == null)
					Oldies_p=LoadOldies();
				return Oldies_p;
			}
		}

		/// <summary>
		/// True once at least one active peer has ultrapeer or normal stature; shielded, host-cache
		/// and temp-node links do not count.
		/// </summary>
		public bool WellConnected
		{
			get
			{
				int shielded, ultra, normal, hostcache, temp, addr;
				CountActive(0, out shielded, out ultra, out normal, out hostcache, out temp, out addr);
				return (ultra+normal) > 0;
			}
		}

		/// <summary>
		/// Zeroes every counter, then tallies only active Gnet connections by remote stature. cAddr
		/// counts those whose RemoteMachineID equals MachineID, and passing 0 leaves it at zero.
		/// </summary>
		internal void CountActive(int MachineID, out int cShielded, out int cUltra, out int cNormal, out int cHostCache, out int cTempNode,	out int cAddr)
		{
			cShielded=cUltra=cNormal=cHostCache=cTempNode=cAddr=0;
			IList cs=connections.ToList(typeof(ConnectionGnutellaGnet), true);
			foreach(ConnectionGnutellaGnet c in cs)
				if(c.ActiveConnection)
				{
					if(MachineID != 0 && MachineID == c.RemoteMachineID)
						++cAddr;
					switch(c.statureRemote)
					{
						case ConnectionGnutellaGnet.Stature.NormalNode:
							++cNormal;
							break;
						case ConnectionGnutellaGnet.Stature.ShieldedNode:
							++cShielded;
							break;
						case ConnectionGnutellaGnet.Stature.UltraPeer:
							++cUltra;
							break;
						case ConnectionGnutellaGnet.Stature.HostCache:
							++cHostCache;
							break;
						case ConnectionGnutellaGnet.Stature.TempNode:
							++cTempNode;
							break;
					}
				}
		}

		/// <summary>
		/// Connect to peers and stuff.
		/// </summary>
		protected override void Watermark()
		{
			// When Watermark_Calls mod 10 is 9 (calls 9, 19, 29 …) the cached query-hit extension
			// bytes are dropped, so boGGEPQHD rebuilds them from the current sharing state.
			if(9 == Watermark_Calls % 10)
				boGGEPQHD_p=null;
			base.Watermark();

			// The web cache is told about this host only when incoming connections have been
			// accepted and gwc reports an update is due.
			if(serventManager.HasAcceptedIncomingConnections && gwc.UpdateNeeded)
				gwc.BeginUpdate(serventManager.ServentAddress, LocalServerPortActual, VendorCode, ProductVer.ToString());

			IList cs=connections.ToList(typeof(ConnectionGnutellaGnet), false);

			#region Shielded Node Query Reduction
			if(ShieldedNode)
			{ // A shielded node uses this to manage it's search bandwidth
				ServentDownloads serventDownloads=(ServentDownloads)serventManager.GetServent(typeof(ServentDownloads));
				ServentWebserver serventWebserver=(ServentWebserver)serventManager.GetServent(typeof(ServentWebserver));
				bool DataFlow=(serventDownloads != null) && (serventDownloads.ConnectionsWithActiveData>0);
				byte MaxHops=DataFlow ? (byte)0 : byte.MaxValue;
				if(serventWebserver == null || !serventWebserver.ShareFilesActivated)
					MaxHops=0; // If we can't share, we might as well not search
				HopsFlow hf=new HopsFlow();
				hf.MaxHops=MaxHops;
				DescriptorHeader dh=hf.GenerateHeader(null, 1);
				foreach(ConnectionGnutellaGnet c in cs)
				{
					// Sends only to active, vendor-message-capable peers whose last announced
					// value differs, so repeated passes do not resend the same limit; one header
					// is reused for all of them.
					if(MaxHops != c.MaxHopsQueryThis && c.ActiveConnection && c.VendorMessageSupport)
					{
						c.MaxHopsQueryThis=MaxHops;
						c.SendData(dh, hf);
					}
				}
			}
			#endregion

			// Everything after this point opens connections and is skipped while auto-connect is
			// off.
			if(!serventManager.AutoConnect)
				return;
			try
			{
				int now=Environment.TickCount;
				// Zero means the first pass has not happened yet; the stored tick later measures
				// the bootstrap timeout.
				if(tcFirstEnter == 0)
					tcFirstEnter=now;

				// On roughly one pass in five (Next(5) returns 1), an ultrapeer closes, with a
				// status-change Bye, every active link where it is the shielded side of a remote
				// ultrapeer.
				if(UltraPeer && 1 == Stuff.random.Next(5))
					foreach(ConnectionGnutellaGnet c in cs)
						if(c.ActiveConnection && c.statureRemote == ConnectionGnutellaGnet.Stature.UltraPeer && c.statureThis == ConnectionGnutellaGnet.Stature.ShieldedNode)
							c.CloseBye(new Bye(Bye.Codes.StatusChange, "I became an ultrapeer and our current relationship was doomed to fail."));

				#region CountActive
				int cSh;
				int cUlt;
				int cG0;
				int cHC;
				int cNewborn;
				int cTempNodes;
				// cNewborn receives the address count, which stays zero because MachineID 0 is
				// passed.
				CountActive(0, out cSh, out cUlt, out cG0, out cHC, out cTempNodes, out cNewborn);
				#endregion

				#region SearchBoost
				// A query filter created within UltraSearchBoostTicks (180000 ms) raises the
				// ultrapeer targets by 4, or by 6 when no incoming connection has been accepted.
				uint SearchBoost=0;
				foreach(QueryFilter qf in serventManager.queryFilters.activefilters)
					if(now - qf.tcCreated < Limits.UltraSearchBoostTicks)
					{
						SearchBoost=serventManager.HasAcceptedIncomingConnections ? Limits.UltraSearchBoost : Limits.UltraSearchBoostFirewalled;
						break;
					}
				#endregion

				int slotsAvailable=0;
				// Connects only while ultrapeer links are below low water plus boost. With
				// defaults (ultra low 2, high 4, normal high 1), no boost, one ultrapeer and no
				// normal peers: slots = 1 − 0 + (4 − 1) = 4. With boost 4 and three ultrapeers: 3
				// < 6, slots = 1 + (8 − 3) = 6.
				if(cUlt < Limits.UltraLowWater + SearchBoost)
				{
					slotsAvailable=(int)(Limits.NormalHighWater-cG0 + (Limits.UltraHighWater + SearchBoost - cUlt));
					// Too many normal links can push the sum below one, and then nothing is opened
					// on this pass.
					if(slotsAvailable < 1)
						return;

					// A thin pong list triggers three refills: a ping to active peers on every
					// third pass, up to Lonely saved hosts from Oldies, and 1 + MaxSimultaneous/2
					// web-cache fetches whose hosts go straight to ConnectAsPeer. With integer
					// division a MaxSimultaneous of 4 starts 3 fetches.
					if(pongs.Count < PongList.Limits.Lonely)
					{
						if(Watermark_Calls%3==0)
						{
							Ping ping=Ping.InstanceNoExtensions();
							SendDataToActivePeers(ping.GenerateHeader(), ping, null, false);
						}
						if(Oldies.Count>0)
							for(int i=Math.Min(Oldies.Count, (int)PongList.Limits.Lonely)-1; i>=0; --i)
								pongs.FindOrAdd((Pong)Oldies.Pop());
						for(int n = 0;n< 1 + GWebCache.Vs.MaxSimultaneous/2; n++)
							gwc.BeginGetHosts(new GWebCache.CompletionProc(ConnectAsPeer), serventManager.ServentAddress,LocalServerPortActual,VendorCode, ProductVer.ToString());
					}
                    
                        // The first pass forces routers only when no pongs are known. Later passes
                        // try the throttled router connect when pongs are below Lonely, or (since
                        // && binds tighter than ||) when the bootstrap timeout has passed with no
                        // ultrapeer or normal link.
                        if (now == tcFirstEnter)
                        {
                            if (pongs.Count == 0)
                                ConnectToRouters(true); // wakeup quicker
                        }
                        else if (pongs.Count < PongList.Limits.Lonely
						|| now - tcFirstEnter > Vs.ConnectToRoutersTimeoutBootstrap && cUlt+cG0 == 0)
                            ConnectToRouters(false);

					int cLimit;

					// Below half the ultrapeer capacity the full per-period limit applies; with
					// defaults the half mark is (0 + 4) / 2 = 2, so one ultrapeer allows min(96,
					// (1 + 4) × 4) = 20 attempts, while two cap attempts at the free slots.
					if(cUlt < (SearchBoost + Limits.UltraHighWater) / 2) // Less than half full, connect freely
						cLimit = Limits.PeerMaxPerPeriod;
					else
						cLimit=Math.Min(Limits.PeerMaxPerPeriod, (int)slotsAvailable);

					Pong[] tryPongs=pongs.FindUnconnected(connections, cLimit, true);
					DebugMessages.WriteLine(string.Format("Connecting to {0} nodes", tryPongs.Length));
					foreach(Pong p in tryPongs)
						ConnectAsPeer(p, Vs.HandshakeVersionInitial);
					// Runs after each connect round but acts only on its first call.
					ConnectToHome();
				}
			}
			catch(Exception e)
			{
				// Any exception ends this pass after logging; the next Watermark call starts over.
				WriteException(e);
			}
		}

		int tcFirstEnter=0;
		int ConnectToHomeAttempts=0;
		/// <summary>
		/// The post-increment makes only the very first call read HomeIP, even if that connect
		/// fails. When HomeIP is set, HomePort must also be stored, because unboxing a missing
		/// value into int throws.
		/// </summary>
		private void ConnectToHome()
		{
			if(0==ConnectToHomeAttempts++)
			{
				string ip = (string)ServentBase.rGeneral.GetString("HomeIP");
				if(ip!=null)
				{
					int homePort = (int)ServentBase.rGeneral.GetObject("HomePort");
					Pong f = new Pong(IPAddress.Parse(ip), (ushort)homePort, 0, 0, null);
					ConnectAsPeer(f, Vs.HandshakeVersionInitial);
				}
			}
		}

		/// <summary>
		/// Copies the general and network trace switches into Connection before this class is first
		/// used.
		/// </summary>
		static ServentGnutella()
		{
			Connection.tsGeneral = ServentBase.Vs.tsGeneral;
			Connection.tsNetwork = ServentBase.Vs.tsNetwork;
		}

		#region Structures
		/// <summary>
		/// Connection targets shared by all instances; each low/high water pair is set through
		/// Stuff helpers that receive both fields by reference.
		/// </summary>
		public class Limits
		{
			public static int PeerSingleAddress = 1;
			/// <summary>
			/// With default water marks this is min(96, (1 + 4) × 4) = 20.
			/// </summary>
			public static int PeerMaxPerPeriod {get{return Math.Min(96, (NormalHighWater + UltraHighWater) * 4);}}

			static int NormalLowWater_p=0;
			public static int NormalLowWater
			{
				get{return NormalLowWater_p;}
				set{Stuff.SetLowValue(ref NormalLowWater_p, ref NormalHighWater_p, value, 0, int.MaxValue);}
			}

			static int NormalHighWater_p=1;
			public static int NormalHighWater
			{
				get{return NormalHighWater_p;}
				set{Stuff.SetHighValue(ref NormalLowWater_p, ref NormalHighWater_p, value, 0, int.MaxValue);}
			}
			static int UltraLowWater_p=2;
			public static int UltraLowWater
			{
				get{return UltraLowWater_p;}
				set{Stuff.SetLowValue(ref UltraLowWater_p, ref UltraHighWater_p, value, 0, int.MaxValue);}
			}
			static int UltraHighWater_p=4;
			public static int UltraHighWater
			{
				get{return UltraHighWater_p;}
				set{Stuff.SetHighValue(ref UltraLowWater_p, ref UltraHighWater_p, value, 0, int.MaxValue);}
			}


			/// <summary>Amount of time in ticks to utilize the boost</summary>
			public static int UltraSearchBoostTicks=180000;
			/// <summary>
			/// Added to both ultrapeer water marks in Watermark while a search is recent; the
			/// firewalled value is used when no incoming connection has been accepted.
			/// </summary>
			public static uint UltraSearchBoost=4;
			public static uint UltraSearchBoostFirewalled=6;

			/// <summary>
			/// Negative settings are clamped to zero.
			/// </summary>
			static int ShieldedHighWater_p=96;
			public static int ShieldedHighWater
			{
				get{return ShieldedHighWater_p;}
				set{ShieldedHighWater_p = Math.Max(0, value);}
			}
            static int HostCacheHighWater_p = 8;
            public static int HostCacheHighWater
            {
                get { return HostCacheHighWater_p; }
                set { HostCacheHighWater_p = Math.Max(0, value); }
            }
            static int TempNodeHighWater_p = 4;
            public static int TempNodeHighWater
            {
                get { return TempNodeHighWater_p; }
                set { TempNodeHighWater_p = Math.Max(0, value); }
            }
        }
        /// <summary>
        /// Header names used in the Gnutella handshake; HeadersPart1 writes several of them.
        /// </summary>
        public class HeaderStrings
		{
			public static string ByePacket = "Bye-Packet";
			public static string DateStarted="X-Live-Since";
			public static string DownloadProxy="X-Download-Proxy";
			public static string RemoteIP="Remote-IP";
			public static string ListenIP="Listen-IP";
			public static string MyAddress = "X-My-Address";
			public static string Node="Node";
			public static string GGEP = "GGEP";
			public static string ServentID="Servent-ID";
			public static string Try="X-Try";
			public static string TryUltra="X-Try-Ultrapeers";
			public static string UserAgent="User-Agent";
			public static string Ultrapeer="X-Ultrapeer";
			public static string UltrapeerNeeded="X-Ultrapeer-Needed";
			public static string VendorMessage="Vendor-Message";
			public static string QueryRouting="X-Query-Routing";
		}

		/// <summary>
		/// Tunable protocol settings; the setters below reject values under their floors.
		/// </summary>
		public class Vs
		{
			#region "Test" & Constant Variables
			public const string ContentEncodingDeflate = "deflate";
			public const string ContentTypeGnutellaMessages = "application/x-gnutella-messages";

            #region Handshake Versions
            /// <summary>
            /// The setters ignore anything below 0.6, so no handshake version can drop under 0.6.
            /// </summary>
            static double HandshakeVersionIncomingMinimal_p=0.6;
            public static double HandshakeVersionIncomingMinimal
            {
                get { return HandshakeVersionIncomingMinimal_p; }
                set { if(value>=0.6) HandshakeVersionIncomingMinimal_p = value; }
            }

            static double HandshakeVersionInitial_p = 0.6;
            public static double HandshakeVersionInitial
            {
                get { return HandshakeVersionInitial_p; }
                set { if (value >= 0.6) HandshakeVersionInitial_p = value; }
            }

            static double HandshakeVersionMaximum_p=0.6;
            public static double HandshakeVersionMaximum
            {
                get { return HandshakeVersionMaximum_p; }
                set { if (value >= 0.6) HandshakeVersionMaximum_p = value; }
            }
            #endregion

            /// <summary>Multicast groups as "address:port", separated by spaces; the first one's port is listened on.</summary>
            public static string MulticastGnutella = "234.21.81.1:6347 224.0.0.1:6347";
            /// <summary>
            /// Parsed again on every read: entries split on spaces, then at ':' into address and
            /// port, so the default string yields two endpoints on port 6347. A malformed entry
            /// throws on parsing.
            /// </summary>
            public static IPEndPoint[] MulticastGnutellaEndPoints
            {
                get
                {
                    string[] groups = MulticastGnutella.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                    IPEndPoint[] eps = new IPEndPoint[groups.Length];
                    for (int i = 0; i < groups.Length; i++)
                    {
                        string[] ap = groups[i].Split(':');
                        eps[i] = new IPEndPoint(IPAddress.Parse(ap[0]), int.Parse(ap[1]));
                    }
                    return eps;
                }
            }
			/// <summary>
			/// When true, HeadersPart1 offers deflate content encoding.
			/// </summary>
			public static bool UseCompression=true;


			/// <summary>Time between connection forays for connection to central routers</summary>
            public static int ConnectToRoutersTimeoutBootstrap = 13000;
			/// <summary>
			/// Minimum milliseconds between unforced ConnectToRouters runs.
			/// </summary>
			public static int ConnectToRoutersTimeout = 15000;

			/// <summary>
			/// ActAsProxyForShieldedNodes implies QuerySteering supports an ultrapeer
			/// acting as a proxy for pushroutetable updates from shielded nodes.  That is
			/// when a shielded node goes to update a leaf, we can extract that
			/// information and create leaf ASE matches in serventManager.PushToServers.
			/// We could also support it with a stateless ultrapeer, as it would just proxy
			/// it upstream for the shielded node.
			/// </summary>
			public static bool ActAsProxyForShieldedNodes=true;
			#endregion

			public static int IncludeRemoteRouteTableTicks=120000;
			
			public static int SendSubsequentRouteTableTicks=180000;
			public static int SendInitialRouteTableTicks=30000;

			/// <summary>Time until we will come back as an Ultrapeer.  Assures that a brief rampup does not make us an ultrapeer and cause unneeded instablilty</summary>
			public static int UptimeBeforeUltrapeer=90*60000; // 1 & 1/2 hours
		}
        
        /// <summary>
        /// Some static string abvreviations of common values
        /// </summary>
        public class Strings
        {
            /// <summary>
            /// Text keys for stats counters and messages.
            /// </summary>
            public static readonly string DuplicateDescriptorId="Duplicate Descriptor ID";
            public static readonly string InvalidPayload = "Invalid Payload";
            public static readonly string PacketsReceived="Throughput - Packets Sent";
            public static readonly string PacketsSent="Throughput - Packets Received";
            public static readonly string PacketsOverload="Throughput - Packets Not Sent (Overloaded)";
            public static readonly string PayloadTooLarge="Payload length too large";
            public static readonly string PayloadNegative="Payload length is negative";
            public static readonly string GotWhatINeedFromHostcache = "Thanks for the X-Try Mr Hostcache, I have what I need";
            public static readonly string DHValidationFailed = "DescriptorHeader Validation Failed";
            public static readonly string PushInitiationSucceeded="Push Initiation Succeeded";
            public static readonly string PushInitiationFailed="Push Initiation Failed";
		}
		#endregion

        #region Properties
		/// <summary>Rotating log of discovered hosts, used to bootstrap later sessions</summary>
		public RotatingFile logHosts = new RotatingFile(string.Format("{0}{1}Discovered Hosts{1}Gnutella{1}{2}", Environment.CurrentDirectory, Path.DirectorySeparatorChar, "hosts_{0}.csv"), 8192, 4, true);
		/// <summary>DescriptorID cache of packets we've sent and recv'ed for duplication removal.  Not static so that everyone can have just their own.</summary>
		public DescriptorIdList DescriptorIdCache=new DescriptorIdList();

        /// <summary>A list of pongs we are likely to connect to</summary>
		public PongList pongs=null;

        /// <summary>
        /// GUESS endpoints collected from incoming pongs, used for UDP querying
        /// </summary>
        public GuessList guesses=new GuessList();
        /// <summary>An actively maintained cache to allow rapid determination of servent for match equivelency.</summary>
        public readonly URNCache ucache=null;

		/// <summary>
		/// Created once in the constructor and passed with every queued DNS call.
		/// </summary>
		private AsyncCallback CreateAndAppendPongCb=null;
		/// <summary>
		/// Counts hops-zero query hits whose advertised address differed from the sender; shared
		/// across all connections.
		/// </summary>
		private int QHHopsZeroViolations=0;
		private int QHHopsZeroTolerance=32;

        /// <summary>
        /// Uses the supplied pong list or a new one and shares the manager's ban list with it; a
        /// failure there is logged and rethrown. The web cache reads its settings from rGeneral,
        /// and the push route table works over this servent's connections and stats.
        /// </summary>
        public ServentGnutella(ServentManager serventManager, ServentWebserver serventWebserver, ServentDownloads serventDownloads, JBT.Stats statsParent, PongList pongs) : base(serventManager, statsParent, true)
        {
            WriteLine("Gnutella Servent Starting up!");
			CreateAndAppendPongCb=new AsyncCallback(CreateAndAppendPongCallback);

			this.serventDownloads=serventDownloads;
			this.serventWebserver=serventWebserver;
			try
			{
				this.pongs=pongs==null ? new PongList() : pongs;
				this.pongs.amBanned=serventManager.amBanned;
			}
			catch(Exception e)
			{
				WriteException(e);
				throw e;
			}

			gwc=new GWebCache(rGeneral);

			prt=new PushRouteTable(stats, connections);
		}
		#endregion

		/// <summary>
		/// Null until Run has created it with GUESS enabled.
		/// </summary>
		public ConnectionGnutellaGuess connectionGnutellaGuess
		{
			get{return connectionGnutellaGuess_p;}
		}

		/// <summary>
		/// The base servent starts first; the GUESS UDP connection is created afterwards, and only
		/// when the GUESS extension is on.
		/// </summary>
		public override void Run()
		{
			base.Run();
			if(ExtensionDataGuess.Vs.On)
				connectionGnutellaGuess_p=new ConnectionGnutellaGuess(this, stats);
		}

		/// <summary>
		/// Persists the web-cache state.
		/// </summary>
		public override void Save(bool full)
		{
			gwc.Save();
		}

		public bool IsGuessServer
		{
			get
			{
				// A GUESS server must also be an ultrapeer.
				return IsGuessClient && UltraPeer;
			}
		}
		public bool IsGuessClient
		{
			get
			{
				// Requires GUESS on and the TCP and UDP listeners bound to the same nonzero port.
				return ExtensionDataGuess.Vs.On && serventManager.serv.PortActual == serventManager.servU.PortActual && serventManager.servU.PortActual > 0;
			}
		}

		/// <summary>
		/// A firewalled node flags its query as firewalled and asks for XML metadata. The query is
		/// flushed to all active peers and, for a GUESS client, also sent to 16 requested GUESS
		/// endpoints and the multicast groups, whose addresses stay whitelisted in the UDP DOS
		/// filter for 60 seconds. The returned one-element list carries the header whose ID
		/// identifies the hits.
		/// </summary>
		public override IList Search(int MinSpeed, string Criteria, ICollection Extensions)
		{
			Query q=new Query(MinSpeed, Criteria, Extensions);
			if(!serventManager.HasAcceptedIncomingConnections)
			{
				q.IAmFirewalled=true;
				q.WantXmlMetadata=true;
			}

			DescriptorHeader dh=q.GenerateHeader(null);
			SendDataToActivePeers(dh, q, null, true);
			if(IsGuessClient)
			{
				SendDataToAddress(dh, q, guesses.Pop(16), Environment.TickCount + 60000);
				SendDataToAddress(dh, q, Vs.MulticastGnutellaEndPoints, Environment.TickCount + 60000);
			}
			DescriptorHeader[] searchGuids = new DescriptorHeader[1];
			searchGuids[0]=dh;
			return searchGuids;
		}

		/// <summary>
		/// Callback for the asynchronous DNS resolution of bootstrap host names
		/// </summary>
		/// <param name="ar"></param>
        private void CreateAndAppendPongCallback(IAsyncResult ar)
		{
			// Finish is called before anything else, so the DNS queue slot is released even when
			// resolution failed and the method returns early.
			if(ar.IsCompleted)
			{
                InvokeQueueAsyncCall.Vs.iqacDns.Finish();
				PongParams pp=(PongParams)ar.AsyncState;
				Pong p=null;
				IPHostEntry iphe=null;
				try
				{
                    // A failed resolution adds nothing and connects to nothing.
                    iphe = Dns.EndResolve(ar); 
				}
				catch(Exception) // No address popped up, most likely
				{
					return;
				}
                try
                {
                    IPAddress[] arrIPAddr = iphe.AddressList;
                    foreach (IPAddress connAddr in arrIPAddr)
                    {
                        // Takes the first nonzero address only, marks the pong as not a real pong
                        // and copies the host-cache flag from the parameters.
                        if (connAddr.Address != 0L)
                        {
                            p = new Pong(connAddr, pp.port, 0, 0, null);
                            p.HostCache = pp.HostCache;
                            p.RealPong = false;
                            pongs.FindOrAdd(p);
                            break;
                        }
                    }
                    if(p!=null && pp.ConnectNow)
						ConnectAsPeer(p, Vs.HandshakeVersionInitial);
                }
                catch (Exception we)
                {
                    WriteException(we);
                }
			}
		}

		/// <summary>
		/// Bootstrap router host:port list, read from GnutellaRouters.txt, which is created from the built-in resource when missing.
		/// </summary>
        public static string[] GnutellaRouters
        {
            // Read once from GnutellaRouters.txt in the current directory, which is written from
            // the built-in resource when absent; line endings are normalized before splitting on
            // '\n'. The setter replaces the cached list.
            get
            {
                if (GnutellaRouters_p==null)
                {
                    byte[] buf = (byte[]) rGeneral.GetObject("GnutellaRouters.txt");
                    buf = Stuff.FileReadOrCreate(Stuff.ConcatPaths(Environment.CurrentDirectory, "GnutellaRouters.txt"), true, buf);
                    GnutellaRouters_p = Stuff.RNorR2N(Raw.Buf2String(buf)).Split('\n');
                }
                return GnutellaRouters_p;
            }
            set
            {
                GnutellaRouters_p=value;
            }
        }
        static protected string[] GnutellaRouters_p = null;

        /// <summary>
        /// Bootstraps by connecting to the router hosts; throttled unless forced
        /// </summary>
        /// <param name="force"></param>
        public void ConnectToRouters(bool force)
		{
			// Unforced calls within ConnectToRoutersTimeout are dropped: a last run at 100000 ms
			// skips a call at 110000 and allows one at 116000. The int subtraction keeps working
			// across TickCount wraparound in unchecked arithmetic.
			int tcNow=Environment.TickCount;
			if(!force && tcNow - tcConnectToRouters <= Vs.ConnectToRoutersTimeout)
				return;
			stats.Increment("ConnectToRouters calls", 1L, tcNow);
			tcConnectToRouters=tcNow;
			// Every router entry is queued with ConnectNow and HostCache set, so each resolved
			// host is dialled at once and marked as a host cache.
			ConnectAsPeer(GnutellaRouters, true, true);
		}
		private int tcConnectToRouters=0;

		internal bool ConnectAsPeer(Pong p, double Handshake)
		{
			bool ret=false;
			// FindOrAdd returns the pong list's own entry, so the connection is tied to the stored
			// pong.
			p=pongs.FindOrAdd(p);
			// Skips hosts that already have a connection for the same machine service ID, and
			// skips this servent itself (same port and an address in the local address table).
			// Returns true only when a connection attempt started.
			if(connections.FindByRemoteMachineServiceID(p.MachineServiceID()) == null)
				if(LocalServerPortActual != p.Port || !serventManager.htLocalAddr.ContainsKey(p.Addr.Address))
				{
					ConnectionGnutellaGnet cg=new ConnectionGnutellaGnet(this, null, stats, p);
					cg.ConnectAsPeer(Handshake);
					ret=true;
				}
			return ret;
		}

		public static void ParseHostPort(string AddrPort, out string host, out ushort port)
		{
			string sPort;
			// Splits at ':' into host and port text; "host.example:6346" gives "host.example" and
			// 6346, and an unparsable port becomes 0.
			Stuff.StringSides(AddrPort, ":", true, out host, out sPort);
			port=(ushort)Stuff.ParseInt32(sPort, 0);
		}

		public static void ParseAddrPort(string AddrPort, out IPAddress addr, out ushort port)
		{
			// Any parse failure leaves addr as IPAddress.None; port keeps whatever was parsed
			// before the failure, or 0.
			port=0;
			try
			{
				string shost;
				ParseHostPort(AddrPort, out shost, out port);
				addr=IPAddress.Parse(shost);
			}
			catch(Exception)
			{
				addr=IPAddress.None;
			}
		}

		internal void ConnectAsPeer(ICollection AddrPorts)
		{
			ConnectAsPeer(AddrPorts, false, false);
		}
		internal void ConnectAsPeer(ICollection AddrPorts, bool ConnectNow, bool HostCache)
		{
			string host;
			ushort port;
			// Each "host:port" entry is parsed and handed on; an entry that throws is skipped so
			// the rest still go through.
			foreach(string AddrPort in AddrPorts)
			{
				try
				{
					ParseHostPort(AddrPort, out host, out port);
					CreateAndAppendPong(host, port, ConnectNow, HostCache);
				}
				catch (Exception)
				{
				}
			}
		}
		public void CreateAndAppendPong(string hostName, ushort port, bool ConnectNow)
		{
			CreateAndAppendPong(hostName, port, ConnectNow, false);
		}
		/// <summary>
		/// Verify an address and append it... or wait for verfication & appending
		/// </summary>
		/// <param name="hostName"></param>
		/// <param name="port"></param>
		/// <param name="ConnectNow"></param>
		protected void CreateAndAppendPong(string hostName, ushort port, bool ConnectNow, bool HostCache)
		{
			try
			{
				if(Char.IsDigit(hostName[0]))
				{
					IPAddress ip=IPAddress.Parse(hostName);
					if(0L == ip.Address)
						return;
					if(ip.ToString() == hostName)
					{
						Pong p= new Pong(ip, port, 0, 0, null);
						p.RealPong=false;
						p.HostCache=HostCache;
						pongs.FindOrAdd(p);
						if(ConnectNow)
							ConnectAsPeer(p, Vs.HandshakeVersionInitial);
						return;
					}
				}
			}
			catch(Exception) // not a literal address, resolve it below
			{
			}
			// Names are resolved through the DNS call queue; the PongParams travel as the async
			// state to CreateAndAppendPongCallback.
			InvokeQueueAsyncCall.Vs.iqacDns.QueueCall(null, typeof(Dns), "BeginResolve", new object[]{hostName, CreateAndAppendPongCb, new PongParams(port, ConnectNow, HostCache)});
		}
		/// <summary>
		/// Carries port and flags through the async DNS call to its callback.
		/// </summary>
		private struct PongParams
		{
			public ushort port;
			public bool ConnectNow;
			public bool HostCache;
			public PongParams(ushort port, bool ConnectNow, bool HostCache)
			{
				this.port=port;
				this.ConnectNow=ConnectNow;
				this.HostCache=HostCache;
			}
		}

		public void PushToActivePeers(Hit hit)
		{
			// With no Gnet connection nothing is sent. Otherwise the first connection's view of
			// this servent's address and the local listening port form the push's return address,
			// and the push is flushed to all active peers.
			IList cs=connections.ToList(typeof(ConnectionGnutellaGnet));
			if(cs.Count > 0)
			{
				ConnectionGnutellaGnet c=(ConnectionGnutellaGnet)cs[0];
				Push p=new Push();
				p.FileIndex=hit.FileIndex;
				p.Addr=c.ServentAddress;
				p.Port=LocalServerPortActual;
				p.ServentId=(byte[])hit.ServentID.Clone();
				SendDataToActivePeers(p.GenerateHeader(null), p, null, true);
			}
		}

        /// <summary>
        /// Send a generic payload to all active peers in the system
        /// </summary>
        /// <param name="dh"></param>
        /// <param name="p"></param>
        /// <param name="cExcluded"></param>
        /// <param name="Flush"></param>
        /// <returns></returns>
        public int SendDataToActivePeers(DescriptorHeader dh, Payload p, Connection cExcluded, bool Flush)
        {
            // Passes every connection; SendData itself keeps only active Gnutella ones.
            return SendData(connections.ToList(null), cExcluded, dh, p, Flush);
        }
        /// <summary>
        /// Sends a reply back to the connection that originated the descriptor.
        /// </summary>
        internal void ReturnToRequester(DescriptorHeader dh, Payload p)
        {
            try
            {
                    // Finds the connection that delivered the original descriptor ID. Unknown IDs
                    // are dropped, and an originator that is not a Gnet connection causes a cast
                    // failure that is ignored.
                    ConnectionGnutellaGnet c = (ConnectionGnutellaGnet)DescriptorIdCache.FindOriginator(dh.DescriptorIDBasePtr);
                    if (c != null)
                    {
                        // An inactive originator gets nothing; the miss is counted for every type
                        // except pongs.
                        if(c.ActiveConnection)
                            c.SendData(dh, p);
                        else if (DescriptorHeader.PayloadDescriptor.Pong != dh.Type)
                        {
                            stats.Increment(string.Format("Could not boomerang a {0}", dh.Type), 1L);
                        }
                    }
            }
            catch (InvalidCastException) { }
        }

        /// <summary>
        /// A utility function to make return a list of discovered servents
        /// </summary>
        /// <returns></returns>
        public override IList GetDiscoveredHosts()
        {
            return pongs.FindAnyN(-1);
        }

        /// <summary>
        /// Records an incoming or outgoing descriptor and notifies ServentManager.
        /// </summary>
		/// <param name="ep"></param>
		/// <param name="cs"></param>
		/// <param name="dh"></param>
		/// <param name="p"></param>
		/// <param name="Outgoing"></param>
		/// <param name="Originator"></param>
		public void TraceTransmitingData(EndPoint ep, IList cs, DescriptorHeader dh, Payload p, bool Outgoing, object Originator)
		{
			// Nothing is recorded when no connection took the packet.
			if(cs.Count == 0)
				return;

            // Collect GUESS endpoints from incoming pongs
			if(!Outgoing && p is Pong)
				guesses.Push((Pong)p);

			serventManager.NotifyNewDescriptor(this, ep, cs, dh, p, !Outgoing, Originator);

			// Outgoing traffic counts one per connection sent to, incoming counts one per
			// descriptor, with an optional type/hops/TTL map.
			if(Outgoing)
				stats.Increment("Packets Sent", cs.Count);
			else
			{
				stats.Increment("Packets Received", 1L);
				if(ServentBase.Vs.LogManyStats)
					stats.Increment(string.Format("Packets Received Type/Hops Map: {0}-{1}/{2}", dh.Type, dh.Hops, dh.TTL), 1L);
			}
		}

        /// <summary>
        /// While this doesn't do the network transmission, it does the preparation of all the data that will get thrown at the network using both the UDP socket and all of the TCP sockets.
        /// </summary>
        /// <param name="dh"></param>
        /// <param name="p"></param>
        /// <returns></returns>
		protected SendPacketInfo SendDataPrep(DescriptorHeader dh, Payload p)
		{
            // Header and payload lengths must agree, otherwise an exception is thrown before
            // anything is sent.
            if (dh.PayloadLength != p.Length)
				throw new Exception(string.Format("Connection.SendData PayloadLength{0}!=BufferLength{1}", dh.PayloadLength, p.Length));

			byte[] bPacket;
			int cSendSize;
			// The packet is header bytes followed by payload bytes. It uses this thread's
			// 8192-byte buffer when it fits and a new array otherwise, so a 9000-byte packet gets
			// its own array. cSendSize records the real length because the shared buffer can be
			// longer. That buffer is reused by this thread's next prep, so the packet must be sent
			// first.
			if(p.Length > 0)
			{
				cSendSize= dh.Length + p.Length;
				if(bUsebAll_s && bAll_s == null)
				{
                    bAll_s = new byte[8192];
					stats.Increment("SendData static buffers");
				}
				if(bUsebAll_s && cSendSize <= bAll_s.Length)
					bPacket=bAll_s;
				else
				{
					bPacket=new byte[cSendSize];
					stats.Increment("SendData private buffers");
				}
				dh.GetRawData().CopyTo(bPacket, 0);
				p.GetRawData().CopyTo(bPacket, dh.Length);
			}
			else
			{
				// With an empty payload the header's raw bytes are sent directly.
				cSendSize=dh.Length;
				bPacket=dh.GetRawData();
			}
			SendPacketInfo spi=new SendPacketInfo(dh, p, bPacket, cSendSize);
			return spi;
		}
		// Thread locals
		[ThreadStatic]
		private static byte[] bAll_s=null;

		private static bool bUsebAll_s=true;

		/// <summary>
		/// For guess
		/// </summary>
		/// <param name="dh"></param>
		/// <param name="p"></param>
		/// <param name="eps"></param>
		/// <param name="tcWhitelistExpireAt"></param>
		/// <returns></returns>
		public int SendDataToAddress(DescriptorHeader dh, Payload p, EndPoint[] eps, int tcWhitelistExpireAt)
		{
			// Built once and sent to each endpoint over the GUESS UDP connection; the
			// single-element array lets each success be traced like a connection list.
			SendPacketInfo spi=SendDataPrep(dh, p);

			// Allows TraceTransmittingData and return
			object[] csOut = new object[] { connectionGnutellaGuess };
			int cTransmited = 0;
			int tcNow = Environment.TickCount;

			foreach(EndPoint ep in eps)
			{
				try
				{
					if(connectionGnutellaGuess.SendPacket(spi, ep))
					{
						// After a successful send, an IPEndPoint's address is whitelisted in the
						// UDP DOS filter only when the expiry tick is still in the future.
						if(tcWhitelistExpireAt > tcNow && ep is IPEndPoint)
							serventManager.servU.DOS.AddToWhitelist(((IPEndPoint)ep).Address, tcWhitelistExpireAt);
						++cTransmited;
						TraceTransmitingData(ep, csOut, dh, p, true, null);
					}
				}
				catch(Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}
			return cTransmited;
		}

        /// <summary>
        /// Collects the connections that took the current packet; cleared at the start and end of
        /// each SendData call.
        /// </summary>
        [ThreadStatic]
		private readonly ArrayList csOut = new ArrayList();
        /// <summary>
        /// Transmit a descriptor to the active Gnutella connections in the collection, using the passed DescriptorHeader & Payload.
        /// </summary>
        /// <param name="cs">Collection of connections/peers</param>
        /// <param name="cExcluded">One connection to exclude from this transmission</param>
        /// <param name="dh">The header that identifies the payload.</param>
        /// <param name="p">The payload itself.</param>
        /// <returns>The count of connections that we actually transmitted the data to.</returns>
		public int SendData(ICollection cs, Connection cExcluded, DescriptorHeader dh, Payload p, bool Flush)
		{
			csOut.Clear();

			SendPacketInfo spi=SendDataPrep(dh, p);

			foreach(Connection c in cs)
			{
				try
				{
					// Only active Gnutella connections other than cExcluded are tried, and one
					// that throws is logged without stopping the others.
					if(Connection.Type.Gnutella == c.type && cExcluded != c && c.ActiveConnection)
					{
						IConnectionGnutella g=(IConnectionGnutella)c;
						if(g.SendPacket(spi))
						{
							if(Flush)
								g.Flush();
							csOut.Add(c);
						}
					}
				}
				catch(Exception e)
				{
                    DebugMessages.WriteException(e);
				}
			}
			// One trace covers all successful sends; the count is read before the list is cleared.
			TraceTransmitingData(null, csOut, dh, p, true, null);
			int ret=csOut.Count;
			csOut.Clear();
			return ret;
		}

		#region Properties
		public ushort LocalServerPortActual
		{
			get{return serventManager.LocalServerPortActual;}
		}

		public byte[] ServentId {get{return serventManager.ServentId;}}

		public bool IsDownloadProxy
		{
			// Defaults to false because the affinity starts as Never; it needs Automatic plus
			// ultrapeer status.
			get{return DownloadProxyAffinity.Automatic == downloadProxyAffinity && UltraPeer;}
		}

		public DownloadProxyAffinity downloadProxyAffinity=DownloadProxyAffinity.Never;
		public enum DownloadProxyAffinity
		{
			Never=0,
			Automatic=1
		}

		/// <summary>
		/// Push-proxy status follows ultrapeer status.
		/// </summary>
		public bool IsPushProxy{get{return UltraPeer;}}

		/// <summary>
		/// Tracks ultrapeer setting requests [Never, Always, Auto]
		/// </summary>
		AlwaysNeverAutomatic ultraPeerAffinity_p=AlwaysNeverAutomatic.Automatic;
		public AlwaysNeverAutomatic ultraPeerAffinity
		{
			get{return ultraPeerAffinity_p;}
			set{ultraPeerAffinity_p=value;}
		}
		/// <summary>
		/// Calculates a boolean for ultrapeer state
		/// </summary>
		public bool UltraPeer
		{
			get
			{
				// Recomputed on every read. Automatic mode requires accepted incoming connections,
				// upload speed above 20, download speed above 7, fewer than 1024 shared files or
				// sharing disallowed, uptime past UptimeBeforeUltrapeer and a Win32NT platform,
				// checked in that order; 60 minutes of uptime gives false.
				bool ret=false;
				switch(ultraPeerAffinity)
				{
					case AlwaysNeverAutomatic.Always:
						ret=true;
						break;
					case AlwaysNeverAutomatic.Never:
						ret=false;
						break;
					case AlwaysNeverAutomatic.Automatic:
						ret=serventManager.HasAcceptedIncomingConnections && serventManager.SpeedUpload > 20 && serventManager.SpeedDownload > 7 && (serventManager.fs.NumSharedFiles < 1024 || !serventWebserver.ShareFilesAllowed);
						if(ret)
							ret=Environment.TickCount-tcCreated>Vs.UptimeBeforeUltrapeer;
						if(ret)
						{
							OperatingSystem os=Environment.OSVersion;
							ret= os.Platform==PlatformID.Win32NT;
						}
						break;
				}
				return ret;
			}
		}

		/// <summary>
		/// Simply the inverse of UltraPeer
		/// </summary>
		public bool ShieldedNode
		{
			get
			{
				return !UltraPeer;
			}
		}
		#endregion


		#region Incoming Connection
		public override bool IncomingConnection(bool check, Socket s, byte[] buf)
		{
			// Only the first ten bytes are decoded; a buffer shorter than nine bytes cannot
			// contain "GNUTELLA " and is refused. With check true the method just reports a match;
			// otherwise it starts a negotiating Gnet connection with the buffer.
			string firstChars=Raw.Buf2String(buf, 0, Math.Min(buf.Length, 10), null);
			if(firstChars.IndexOf("GNUTELLA ")==0)
			{
				if(!check)
				{
					ConnectionGnutellaGnet g=new ConnectionGnutellaGnet(this, s, stats, null);
					g.state=Connection.State.Negotiating;
					g.IncomingGnutella(buf);
				}
				return true;
			}
			return false;
		}
		#endregion

        internal BufferOffset boGGEPQHD
        {
            get
            {
                // Built lazily and cached until Watermark clears it. A browse-host GGEP is
                // advertised only when sharing is allowed and more than one file is shared; with
                // one file the extension set is empty.
                BufferOffset ret=boGGEPQHD_p;
                if(ret == null)
                {
                    IExtension[] aQHD;
                    if(serventWebserver.ShareFilesAllowed && serventManager.fs.NumSharedFiles > 1)
                    {
                        aQHD = new IExtension[] { ExtensionGGEP.Create(new ExtensionDataBrowseHost(), "QHDPrivate") };
                    }
                    else
                        aQHD = new IExtension[0]; // We don't share so don't advertise we do
                    ret = ExtensionBase.WriteMany(aQHD, "QHDPrivate");
                    boGGEPQHD_p = ret;
                }
                return ret;
            }
        }
		BufferOffset boGGEPQHD_p=null;


        #region Event/Message Handlers
        /// <summary>
        /// A routing notification from Connection.IncomingData (void or bool?)
        /// </summary>
        /// <param name="c"></param>
        /// <param name="dh"></param>
        /// <param name="Buf"></param>
        /// <param name="Originator">Original connection that requested the initial query</param>
        /// <param name="RelayHeaderDelta"></param>
        internal void ReceivedPush(Connection c, DescriptorHeader dh, byte[] Buf, Connection Originator, int RelayHeaderDelta)
        { // Originator contains the connection the packet came from.
            // Traced before routing. A push naming this servent's ID opens the outbound GIV
            // connection, counts success or failure and is not relayed.
            Push p=new Push(Buf);
            TraceTransmitingData(c.RemoteHost, c.csThis, dh, p, false, Originator);
            if(Raw.ArrayCmp(ServentId, p.ServentId))
            {
                if(serventWebserver.ConnectToGiv(p.ep, p))
                    c.stats.Increment(Strings.PushInitiationSucceeded);
                else
                    c.stats.Increment(Strings.PushInitiationFailed);
                return;
            }
                // Otherwise the descriptor ID is recorded against the arrival connection. When
                // RelayHeader yields a header, the push goes only to the connection prt associates
                // with the target servent ID; with no route it is dropped.
                DescriptorIdCache.Add(dh.DescriptorIDBasePtr, c);
            DescriptorHeader dhNew=dh.RelayHeader(RelayHeaderDelta);
            if(dhNew != null)
            {
                Connection cNext=prt.FindRoute(p.ServentIdBO);
                if(cNext != null)
                {
                    p=new Push(p.GetRawData());
                    SendData(new Connection[] {cNext}, null, dhNew, p, false);
                }
            }
        }

        /// <summary>
        /// A routing notification from Connection.IncomingData (void or bool?)
        /// </summary>
        /// <param name="c"></param>
        /// <param name="dh"></param>
        /// <param name="Buf"></param>
        /// <param name="Originator">Original connection that requested the initial query</param>
        /// <param name="RelayHeaderDelta"></param>
        internal QueryHit ReceivedQueryHit(Connection c, DescriptorHeader dh, byte[] Buf, Connection Originator, int RelayHeaderDelta)
        {
            ConnectionGnutellaGnet g = c as ConnectionGnutellaGnet;

            QueryHit qh=new QueryHit(Buf);
            TraceTransmitingData(c.RemoteHost, c.csThis, dh, qh, false, Originator);
            // A hit with hops 0 comes straight from its sender, so its advertised address should
            // match the remote address. Zero addresses, port-0 hits and an all-ones remote address
            // are exempt. The counter is tested before incrementing, so mismatches 1 through 33
            // pass and the 34th closes the link.
            if(g != null && dh.Hops == 0)
            {
                long AddrRemote = g.RemoteHost.Address.Address;
                if(AddrRemote != qh.AddrRaw && AddrRemote != 0L && qh.Port != 0 && (int)AddrRemote != -1)
                    if(QHHopsZeroViolations++ > QHHopsZeroTolerance)
                    {
                        g.CloseBye(new Bye(Bye.Codes.SecurityViolation, "SV: You MUST be the destination of queryhits with hops=0"));
                        return qh;
                    }
            }
            try
            {
                // Hits whose vendor code is flagged DropQueryHits return null. An exception from
                // the stats or vendor lookup is ignored and the hit continues.
                string sVC=qh.Trailer.VendorCode;
                if(ServentBase.Vs.LogManyStats)
                {
                    c.stats.Increment("QueryHit Files", qh.NumberOfHits);
                    c.stats.Increment("QueryHit KBytes", qh.NumberOfKBytes);
                    stats.Increment(string.Format("QueryHit Stats VC: {0}={1}", sVC, ServentBase.vendors.UserAgentFromVendorCode(sVC)), 1L);
                    foreach(IExtension e in qh.Trailer.Extensions)
                        stats.Increment(string.Format("QueryHit Stats GGEP: {0}={1}", sVC, e.ID.HumanName), 1L);
                }
                Vendor v=ServentBase.vendors.FindByCode(sVC);
                if(v.DropQueryHits)
                {
                    c.stats.Increment(string.Format("QueryHit Dropped from bad UA={0}", sVC));
                    return null;
                }
            }
            catch(Exception)
            {}
            #region Add to ucache
            if(ucache != null)
                ucache.Add(qh);
            #endregion
            // The hit goes back toward the query's originator; as a download proxy it is first
            // rewritten to point at this servent.
            DescriptorHeader dhNew=dh.RelayHeader(RelayHeaderDelta);
            if(dhNew != null)
            {
                if(IsDownloadProxy)
				{ // Transform back into a http
					qh=serventManager.downloadProxy.Transform(qh, c.ServentAddress, LocalServerPortActual, c.ID, false);
				}
                ReturnToRequester(dhNew, qh);
            }
            // The route is recorded whether or not the hit was relayed, so later pushes for that
            // servent ID can find this connection.
            prt.AddRoute(c, qh.ServentIdBO);
            return qh;
        }

        /// <summary>
        /// A trailer template method to be used within the originator of a query hit packet.
        /// </summary>
        /// <param name="qh"></param>
        /// <returns></returns>
        public void InitTrailer(QueryHit qh)
        {
            QHDTrailer qhdTrailer = qh.Trailer;
            qhdTrailer.VendorCode = VendorCode;
            // A servent that cannot accept incoming connections sets the push flag and blanks
            // address and port, so downloaders must send a push instead of connecting.
            if (serventManager.HasAcceptedIncomingConnections && serventManager.AcceptIncoming)
				qhdTrailer.OpenDataFlagPush = Ternary.No;
            else
            {
                // Set Push Flag for Firewall
                qhdTrailer.OpenDataFlagPush = Ternary.Yes;
                qh.Addr = Stuff.Ks.addrZero;
                qh.Port = 0;
            }

            qh.Speed = serventManager.SpeedUpload;

            // The upload-speed flag turns on once more than 0x20000 (131072) bytes have been
            // transferred, and the have-uploaded flag once any upload has begun; busy is reported
            // as No.
            qhdTrailer.OpenDataFlagUploadSpeed = (ServentWebserver.bytesTransferred > 0x20000 ? Ternary.Yes : Ternary.No);
			qhdTrailer.OpenDataFlagHaveUploaded = (serventManager.stats.Get(ConnectionWebserver.Strings.UploadBegun).Val>0 ? Ternary.Yes : Ternary.No);
            qhdTrailer.OpenDataFlagBusy = Ternary.No;
        }
        /// <summary>
        /// A routing notification from Connection.IncomingData (void or bool?)
        /// </summary>
        /// <param name="c"></param>
        /// <param name="dh"></param>
        /// <param name="Buf"></param>
        /// <param name="Originator">Original connection that requested the initial query</param>
        /// <param name="RelayHeaderDelta"></param>
        internal Query ReceivedQuery(Connection c, DescriptorHeader dh, byte[] Buf, Connection Originator, int RelayHeaderDelta)
        {
            // The ID is recorded before validation, so even invalid queries mark their descriptor
            // ID against the arrival connection.
            DescriptorIdCache.Add(dh.DescriptorIDBasePtr, c);
            Query q=new Query(Buf);
			if(!q.Validate())
			{
				c.stats.Increment(Strings.InvalidPayload);
				return null;
			}
			if(ServentBase.Vs.LogManyStats)
			{
				if(q.OverloadedMinSpeed)
					c.stats.Increment("Query Stats Overloaded MinSpeed Query");
				try
				{

					ExtensionDataURN urn=q.URN;
					if(urn != null && !urn.IsFilter)
					{
						c.stats.Increment("Query Stats URN Queries");
						if(ucache != null)
						{
							int count=ucache.Count(urn);
							if(count > 0)
							{
								c.stats.Increment("Query Stats URN Queries Hits");
								c.stats.Increment("Query Stats URN Queries Sources", (long)count);
							}
						}
					}
					else
						c.stats.Increment("Query Stats Normal Queries");

					foreach(IExtension e in q.Extensions)
						stats.Increment(string.Format("Query Stats GGEP: {0}", e.ID.HumanName), 1L);
				}
				catch(Exception)
				{

				}
			}

            // When both sides are firewalled no answer could be delivered, so the query is
            // returned without tracing or matching.
            if (q.IAmFirewalled && !serventManager.HasAcceptedIncomingConnections)
            {
                c.stats.Increment("Query Stats Firewalled Shortcircuit"); // Ignore the incoming query, we can't take care of any responses
                return q;
            }

            bool bQueryIsNativeXML = q.IsNativeXmlQuery;
            if (bQueryIsNativeXML)
				stats.Increment("Incoming Query's (XML)", 1L);
			TraceTransmitingData(c.RemoteHost, c.csThis, dh, q, false, Originator);

				// Matching needs sharing switched on. Native XML queries skip the route-table
				// check; others must pass ForwardQuery on their words.
				if(serventWebserver.ShareFilesActivated)
				{
                    if(bQueryIsNativeXML || serventManager.fs.CurrentRouteTable.ForwardQuery(q.XORWords, 1))
                    {
                        IItem[] rgIItem=serventManager.fs.Match(q);

                        if(rgIItem!=null && rgIItem.Length >0)
						{
 							serventManager.NotifyInternalFileHit(dh, q, rgIItem);
							ExtensionDataMetaRequest edmr = (ExtensionDataMetaRequest)ExtensionBase.FindData(q.Extensions, ExtensionID.Vs.Swapper.MetaRequest);
							// The alternate response is honoured only when this servent accepts
							// incoming connections.
							AltQueryHitRequest aqhr = serventManager.AcceptIncoming ? (AltQueryHitRequest)ExtensionBase.FindData(q.Extensions, ExtensionID.Vs.Swapper.AltQueryHitRequest) : null;

							for(int i=0;i<rgIItem.Length;)
							{
								BufferOffset boExtensions=null;
								int cOut;
								// An alternate request yields one hit whose extension describes
								// every item, built with zero result entries; setting i to the
								// length ends the loop.
								if(aqhr != null)
								{
									cOut = 0;
									AltQueryHitResponse ahqrr=new AltQueryHitResponse(aqhr.m, rgIItem, 0, rgIItem.Length);
									boExtensions = ExtensionBase.WriteMany(new IExtension[] { ExtensionGGEP.Create(ahqrr, "QHDPrivate") }, "QHDPrivate");
									i=rgIItem.Length;
								}
								else
								{
									// Otherwise items go out in batches of MaxResults, with a
									// batch size of 10, 23 items give hits of 10, 10 and 3. Each
									// batch uses meta-response extensions when requested, else the
									// cached browse-host bytes.
									cOut = Math.Min((int)QueryHit.MaxResults, rgIItem.Length - i);
									if(edmr != null)
									{
										ExtensionDataMetaResponse edmrr=ExtensionDataMetaResponse.Create(edmr, rgIItem, i, cOut);
										if(edmrr!=null)
											boExtensions = ExtensionBase.WriteMany(new IExtension[] { ExtensionGGEP.Create(edmrr, "QHDPrivate") }, "QHDPrivate");
									}
									if(boExtensions == null)
										boExtensions=boGGEPQHD;
								}
								QueryHit qh=new QueryHit(rgIItem, i, cOut, c.ServentAddress, LocalServerPortActual, ServentId, boExtensions, q.URN);
								InitTrailer(qh);
								// Each hit goes only to the connection the query arrived on, with
								// a return header built from the query's header.
								SendData(c.csThis, null, qh.GenerateReturnHeader(dh), qh, false);
								i+=(int)QueryHit.MaxResults;
							}
                        }
                    }
				}
			return q;
        }

        #endregion
	}
}
