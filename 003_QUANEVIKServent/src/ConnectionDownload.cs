/*
 * Runs one outgoing HTTP download for a single hit of a transfer. It sends a ranged request for
 * the current span and reads the response status to decide between downloading, waiting for
 * credentials, sleeping in a remote queue, or failing. Once the server accepts, the response
 * stream is read in fixed-size asynchronous chunks that are written into the span, and a shared
 * timer thread closes reads that stall. Control runs from Download, through an optional socket
 * connect and a local relay (Proxy), to InitiateRequest, ResponseCB, and then the ReadCB/ReadCB2
 * loop. When a span finishes on a keep-alive request, the same object asks the transfer for the
 * next span and requests again. Close records retry timing on the hit and saves the transfer, and
 * CloseTheWeakestLink settles overlaps between spans of the same transfer.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using System.Net;
using System.Web;
using System.Text.RegularExpressions;
using System.IO;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Streams;

using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Servent
{
    /// <summary>
    /// One instance can serve several spans of the same hit in turn. Each finished span is replaced
    /// by transfer.CreateSpan before the next request, so span, req, resp and st always belong to
    /// the current request only.
    /// </summary>
    public class ConnectionDownload : Connection
    {
        /// <summary>
        /// Tunable limits for a download. Timeouts are in milliseconds, because they are added to
        /// Environment.TickCount. The data rate minimums are compared against dataRate.Rate in
        /// ReadCB2.
        /// </summary>
        public class Vs
        {
            /// <summary>
            /// Each BeginRead is registered with s_ttRead and given this much time. If the read has
            /// not completed by then, ReadCBT closes the connection with NoDataInPeriod.
            /// </summary>
            public const int TimeoutReadNoData = 10000;
			
			/// <summary>
			/// Why can't Microsoft make a timespan that is assigner?  .Net 2.0, I'm looking at you ...
			/// </summary>
			public static int DataRateMin { get { return Math.Max(1, DataRateMin_p); } set { DataRateMin_p = value; } }

			/// <summary>
			/// Why can't Microsoft make a timespan that is assigner?  .Net 2.0, I'm looking at you ...
			/// </summary>
			public static int DataRateMinPush { get { return Math.Max(1, Math.Min(DataRateMin, DataRateMinPush_p)); } set { DataRateMinPush_p = value; } }
			
			/// <summary>
			/// Why can't Microsoft make a timespan that is assigner?  .Net 2.0, I'm looking at you ...
			/// </summary>
			public static int TimeoutRetryDownloadNormal = 30000;

			/// <summary>
			/// Why can't Microsoft make a timespan that is assigner?  .Net 2.0, I'm looking at you ...
			/// </summary>
			public static int TimeoutRetryDownloadNoAnswer = 120000;

			/// <summary>
			/// Why can't Microsoft make a timespan that is assigner?  .Net 2.0, I'm looking at you ...
			/// </summary>
			public static int TimeoutRetryAuthenticationWait = 60000;

			/// <summary>
			/// Why can't Microsoft make a timespan that is assigner?  .Net 2.0, I'm looking at you ...
			/// </summary>
			public static int TimeoutNoData = 120000;

            /// <summary>
            /// Used both as the socket connect timeout in Download() and as WebRequest.Timeout in
            /// InitiateRequest, so it bounds the wait for the response headers too.
            /// </summary>
            public static int TimeoutConnect = 7000;

            /// <summary>
            /// Why can't Microsoft make a timespan that is assigner?  .Net 2.0, I'm looking at you ...
            /// </summary>
            public static int TimeoutInitiateRequest = 7000;

            /// <summary>
            /// The number of attempted authentications allowed for a particular URI
            /// </summary>
            public static int MaxAuthenticationAttempts = 3;

            /// <summary>
            /// The number of bytes read at one time
            /// </summary>
            public static int ReadChunkSize = 2 * 1024;

            /// <summary>
            /// Backing values for the two rate properties. The getters clamp to at least 1.
            /// DataRateMinPush also never exceeds DataRateMin: with the defaults 256 and 128 it
            /// yields 128, and if DataRateMin is set to 100 it yields 100.
            /// </summary>
            private static int DataRateMin_p = 1024 / 4;
            private static int DataRateMinPush_p = 1024 / 8;
        }

        /// <summary>
        /// Limits for several connections working on one transfer at the same time.
        /// </summary>
        public class Swarm
        {
            public static long MinLength = 16L * 1024L;

            public static long BetweenWithinRange = 16L * 1024L;
            public static double Bisector = 0.66;
            /// <summary>
            /// 1.5 * 1024 = 1536 bytes. CloseTheWeakestLink does nothing until this span has
            /// processed at least that much. Another active span is only compared once it has
            /// processed more than that.
            /// </summary>
            public static double SameRegionDataAmtCheckpoint = 1.5 * 1024;

            /// <summary>
            /// ResponseCB refuses to start reading when transfer.SpansActiveData has already
            /// reached this count.
            /// </summary>
            public static int MaxConnections = 8;
            public static int MaxLengthIfKeepAliveFirst = 1048576 / 1024;
            public static int MaxLengthIfKeepAliveSubsequent = 1048576;
        }

        /// <summary>
        /// Close reasons and log text. DownloadBegun and MeshAdditions also serve as stats counter
        /// names, so changing their text changes the stats keys.
        /// </summary>
        public class Strings
        {
            public const string NoSpan = "No Span was created.  We must have finished!";
            /// <summary>
            /// A, B and C tell apart which check found the connection pre-empted: A means the span
            /// was gone in the read loop, B means the span was deactivated, and C means the state
            /// did not allow a new request.
            /// </summary>
            public const string DevineInterventionA = "Someone locally shut us off.A";
            public const string DevineInterventionB = "Someone locally shut us off.B";
            public const string DevineInterventionC = "Someone locally shut us off.C";
            public const string WeakestLink = "I am the weakest link";
            public const string SameRegionLoser = "Another active span started on this region first.  We lost!";
            public const string ConnectionTimeout = "Connection Timeout";
            public const string DownloadBegun = "Download begun";
            public const string DownloadFinished = "Download finished";
            public const string LengthMismatch = "Server reported length did not match hit length";
            public const string MissingContentRange = "Server did not respond with an expected content range";
            public const string IncorrectRange = "Server replied with an incorrect content range";
            public const string NoDataInPeriod = "No data was read in the given time period";
            public const string UnacceptableDataRate = "Unacceptable Data Rate";
            public const string MeshAdditions = "Hits added due to download mesh";
            public const string NegativeBytesRead = "NEGATIVE bytes were read";
            public const string NoBytesRead = "No bytes were read, but some should have been read";
            public const string MaxConnectionsInSwarmAlready = "Already have max connections in swarm.";
            public const string MaxConnectionsTotal = "Already at ServentDownload.Limits.DownloadHighWater";
            public const string MaxAuthenticationAttemptsExceeded = "Authentication failed due.  Maximum number of attempts exceeded";
        }

		/// <summary>
		/// Timer thread created lazily on first use and shared by all download connections. It
		/// serves both the per-read timeout entries and the delayed queue polls.
		/// </summary>
		private static JBT.TimerThread s_ttRead_p;
        protected static TimerThread s_ttRead { get { if (null == s_ttRead_p) s_ttRead_p = new TimerThread(300); return s_ttRead_p; } }

        /// <summary>
        /// Sampled with every chunk received. Its Rate drives the minimum-rate check and
        /// GetTransferStats, and its AmtTot tells Close whether any data arrived that is worth
        /// saving.
        /// </summary>
        public DataRate dataRate = new DataRate(10000, 10);

        public int tcLastData = 0;

        /// <summary>
        /// Non-null only after a 503 reply carrying queue headers. It is merged across successive
        /// 503 replies, cleared when any other status is handled, and shown in Message.
        /// </summary>
        private ActiveQueue.Item DownloadQueueToken = null;
        /// <summary>
        /// The timer, read and thread-pool delegates are built once in the constructor and reused
        /// for every read, so the read loop does not allocate new delegates.
        /// </summary>
        private TimerThread.TimerThreadCallback cbReadCBT = null;

        private readonly System.AsyncCallback readCB = null;

        protected WebRequest req = null;
        public WebResponse resp = null;
        /// <summary>
        /// True when the transfer length is unknown or the server sent Transfer-Encoding: chunked.
        /// Reads then ask for the whole buffer, and the end of the stream defines the length.
        /// </summary>
        protected bool chunked = false;
        public Stream st = null;
        /// <summary>
        /// Tick of the first ResponseCB call for the current request. InitiateRequest resets it to
        /// 0.
        /// </summary>
        protected int tcConnect = 0;

        public readonly Transfer transfer;

        public readonly Hit hit;
        public Span span;

        protected byte[] bufRead = null;
        /// <summary>
        /// Size asked for by the last BeginRead. A read that returns zero bytes after a nonzero
        /// request is treated as a stalled server.
        /// </summary>
        private long bytesRequested = 0;

        public string HTTPVersion = null;

        /// <summary>
        /// The read that is currently outstanding. ReadCBT compares its timer entry against this
        /// value. ReadCB2 and CloseResources clear it, so a timer entry for an older read is
        /// dropped without closing anything.
        /// </summary>
        private System.IAsyncResult iaRead = null;

        public TransferList transfers;

        /// <summary>
        /// When true, a finished span leads to a request for the next span instead of closing.
        /// </summary>
        protected bool KeepAlive = true;
        /// <summary>
        /// Number of requests this object has made. It feeds the multi-request stats and the
        /// handshake log text.
        /// </summary>
        protected int RequestsInSession = 0;

        protected readonly ServentDownloads serventDownloads;

        /// <summary>
        /// Set only on the relayed path started by Download(SocketSleeve). It picks the push rate
        /// threshold and the "PUSH" label in Message. CloseResources clears it.
        /// </summary>
        private Proxy proxy;
        /// <summary>
        /// Tick of the first BeginRead after each request, with 0 meaning no read yet. The rate
        /// check only starts 10000 ms after it.
        /// </summary>
        private int tcReadFirstThisKeepAliveSession;

        /// <summary>
        /// The span is claimed at once from the transfer. It is null when nothing is left to
        /// download, which Download and InitiateRequest turn into Close(NoSpan).
        /// </summary>
        public ConnectionDownload(ServentDownloads serventDownloads, ConnectionList connections, TransferList transfers, Transfer transfer, Hit hit)
            : base(serventDownloads, connections, new Stats(serventDownloads.stats))
        {
            this.readCB = new AsyncCallback(ReadCB);
            this.readCB2 = new System.Threading.WaitCallback(ReadCB2);
            this.cbReadCBT = new TimerThread.TimerThreadCallback(ReadCBT);
            this.serventDownloads = serventDownloads;
            this.connections = connections;
            this.transfer = transfer;
            this.hit = hit;
            // Starts as the server name recorded on the hit. ResponseCB replaces it when the
            // response carries a Server header.
            this.UserAgent = hit.Server;
            this.transfers = transfers;

            this.origin = Connection.Origin.Out;
            type = Connection.Type.Download;

            span = transfer.CreateSpan(hit, true);
        }

        /// <summary>
        /// Releases the span, response and stream if Close never ran. Exceptions are swallowed
        /// because a finalizer must not throw.
        /// </summary>
        ~ConnectionDownload()
        {
            try
            {
                CloseResources();

                Dispose();
            }
            catch (Exception) { }
        }


        #region Download redirection supporting code / april 2005

        /// <summary>
        /// Static delegate shared by all instances. ConnectComplete_s gets the instance back from
        /// UserData.
        /// </summary>
        private static JBT.SocketSleeve.CompletionProc connectCP = new JBT.SocketSleeve.CompletionProc(ConnectComplete_s);

        /// <param name="ss">The socket SleeVe on which the push response was received.</param>
        public void Download(SocketSleeve ss)
        {
            if (null == span)
                Close(Strings.NoSpan);

            // Proxy listens on a localhost port and joins the first local connection it gets to
            // ss. The WebRequest below therefore talks to localhost while the bytes travel over
            // the socket that is already connected.
            proxy = new Proxy(this, ss, this);
            // The relay is asked for what the hit names: a shared file, or "/" for a browse.
            UriBuilder ub = new UriBuilder(hit.uri);
            // Only host and port are swapped, so the path and query of hit.uri are sent through
            // the relay unchanged.
            ub.Host = proxy.Addr.ToString();
            ub.Port = proxy.Port;
            DownloadWebRequest(ub.Uri);
        }

        /// <summary>
        /// There are three routes. With no fixups, hit.uri is requested directly. With exactly the
        /// DontEncodeUri fixup alone, the stored string is used without escaping. Any other fixup
        /// combination resolves the address, opens a socket itself and continues in
        /// Download(SocketSleeve).
        /// </summary>
        public void Download()
        {
            if (null == span)
                Close(Strings.NoSpan);
            if (0 == hit.fixups)
            {
                DownloadWebRequest(hit.uri);
                return;
            }

            if (Hit.Fixups.DontEncodeUri == hit.fixups)
            {
                // The second argument, dontEscape, keeps the path exactly as stored in uri_s.
                System.Uri uri = new System.Uri(hit.uri_s, true);
                DownloadWebRequest(uri);
                return;
            }

            // The resolved address is cached on the hit, so the parse or DNS lookup happens once
            // per hit.
            if (null == hit.AddrResolved)
            {
                try
                {
                    // A literal IP address is tried first. Only a FormatException falls through to
                    // a DNS lookup.
                    hit.AddrResolved = System.Net.IPAddress.Parse(hit.Addr);
                }

                catch (System.FormatException)
                {
                    System.Net.IPAddress[] addrList = System.Net.Dns.GetHostByName(hit.Addr).AddressList;
                    // Only the first address returned is used.
                    foreach (System.Net.IPAddress ipaddr in addrList)
                    {
                        hit.AddrResolved = ipaddr;
                        break;
                    }
                }

            }

            if (null == hit.AddrResolved)
            {
                Close("Could not resolve hostname");
                return;
            }

            System.Net.IPEndPoint ipepResolved = new System.Net.IPEndPoint(hit.AddrResolved, hit.Port);
            SocketSleeve ssDownload = new JBT.SocketSleeve(null, this);
            // Completion arrives asynchronously in ConnectComplete_s with this object as user
            // data.
            ssDownload.Connect(ConnectionDownload.connectCP, this, ipepResolved, ConnectionDownload.Vs.TimeoutConnect);
        }

        /// <summary>
        /// On success the connected socket goes into the relay path. On failure the hit is barred
        /// from retry for TimeoutRetryDownloadNoAnswer ms past now, which is 120000 by default.
        /// </summary>
        static void ConnectComplete_s(SocketSleeve.Return ssr)
        {
            ConnectionDownload cd = (ConnectionDownload)ssr.UserData;
            if (ssr.Success)
            {
                cd.Download(ssr.request.ss);
            }
            else
            {
                cd.Close("Did not get WebResponse - ConnectComplete_s");
                cd.hit.tcEarliestPossibleRetryAttempt = Environment.TickCount + Vs.TimeoutRetryDownloadNoAnswer; // I guess we should wait ... so next hit is not tried
            }
        }

        /// <summary>
        /// Asks the servent to send a push for this hit only when incoming connections are accepted
        /// and the hit is marked as push. It counts the attempt on the hit and returns whether a
        /// push was sent.
        /// </summary>
        private bool InitiatePushRequest()
        {
            if (serventManager.AcceptIncoming && hit.Push)
            {
                CLog cLog = new CLog(this, "Initiating push request");
                serventManager.NewLog(cLog);
                ++hit.AttemptsPush;
                serventManager.Push(hit);
                return true;
            }

            return false;
        }

        #endregion


        protected void DownloadWebRequest(System.Uri uri)
        {
            InitiateRequest(uri);
        }



        /// <summary>
        /// Starts one HTTP request for the current span. The connection must be in Active_Wait
        /// (after a queue sleep), Active or Unknown. Any other state means something else has
        /// already ended it.
        /// </summary>
        protected void InitiateRequest(System.Uri uri)
        {
            if (null == span)
            {
                Close(Strings.NoSpan);
                return;
            }
			
			if (Connection.State.Active_Wait != state && Connection.State.Active != state && State.Unknown != state)
			{
				Close(Strings.DevineInterventionC);
				return;
			}

            // Per-request counters are reset here, because keep-alive and queue polls come back
            // through this method on the same object.
            state = State.Connecting;
            tcConnect = 0;
            bytesRequested = 0;

            try
            {
                req = WebRequest.Create(uri);
            }

            catch (System.Exception ex)
            {
                // A failed Create is fed into ResponseCB as a synthetic failure. The usual
                // no-response path then closes, delays retry and tries a push.
                hit.ErrorMessage = ex.ToString();
                ResponseCB(new AsyncResultFail(null));
                return;
            }

            req.Timeout = Vs.TimeoutConnect + 0;
            // Headers are cleared so the request carries only what is added below.
            req.Headers.Clear();

            // Gives this connection object its own connection group and sets the ServicePoint
            // connection limit to 1.
            ConnectionDownload.SetupConnectionGroupsAndServicePoints(req, this);

            WriteLine(String.Format("Downloading uri | {0}", req.RequestUri.AbsoluteUri));

            // Counted before the increment. When RequestsInSession is 1, this is the second
            // request, so the session is counted once as multi-request. Every request after the
            // first adds to NumExtraRequests; for example, the third request sees 2 and bumps only
            // that counter.
            if (1 == RequestsInSession)
                stats.Increment(ConnectionWebserver.Strings.SessionsWithMultipleRequests, 1);
            if (RequestsInSession > 0)
                stats.Increment(ConnectionWebserver.Strings.NumExtraRequests, 1);

            ++RequestsInSession;

            tcReadFirstThisKeepAliveSession = 0;

            // Resets the relay's call counter so the first block of this new request is rewritten
            // again.
            if (null != proxy)
                proxy.Reset();

            ++hit.Attempts;

            if (req is HttpWebRequest)
            {
                HttpWebRequest hwr = (HttpWebRequest)req;
            	hwr.UserAgent = serventDownloads.UserAgent;
            	hwr.KeepAlive = true;
            	hwr.AllowAutoRedirect = true;

                // A span that runs to the end of the file gets an open range "bytes=cur-".
                // Otherwise the upper bound is inclusive: current 1000 and next 5000 give bytes
                // 1000-4999.
                if (hit.Length == span.offsetRemoteNext)
                    hwr.AddRange((int)span.offsetRemoteCurrent);
                else
                    hwr.AddRange((int)span.offsetRemoteCurrent, (int)span.offsetRemoteNext - 1);

                // Only resumed spans send validators. Other spans of the hit are scanned from the
                // newest, and the first one whose incoming headers hold both ETag and
                // Last-Modified supplies them.
                if (span.offsetRemoteCurrent > 0)
                {
                    for (int i = hit.SpanList.Count - 1; i >= 0; --i)
                    {
                        Span spanTEMP = (Span)hit.SpanList[i];

                        if (spanTEMP != span)
                        {
                            Span.Header etag = null;
                            Span.Header lastModified = null;

                            foreach (Span.Header hd in spanTEMP.HeaderListIncoming)
                            {
                                if ("ETag" == hd.name)
                                    etag = hd;
                                if ("Last-Modified" == hd.name)
                                    lastModified = hd;
                            }


                            if (etag != null && lastModified != null)
                            {
                                req.Headers.Add("If-Range", etag.val);
                                req.Headers.Add("Unless-Modified-Since", lastModified.val);
                                break;
                            }
                        }
                    }
                }

                if (hit.URN != null)
                {
                    string s = hit.URN.ToString();
                    req.Headers.Add("X-Gnutella-Content-URN", s);

                }

                {
                    // Cached credentials for this URI, if any, are sent pre-emptively as a Basic
                    // Authorization header built from user and password.
                    AuthenticationServices.CredentialsCache.Item item = serventManager.Auth.cc.Find(hit.uri_s);
                    if (null != item && (null != item.cred))
                        req.Headers.Add
                            (
                            "Authorization",
                            string.Format
                            (
                            "BASIC {0}",
                            JBT.AuthenticationServices.UserPass2BasicToken
                            (
                            item.cred.User, item.cred.Pass
                            )
                            )
                            );

                    // The Accept header depends on the purpose of the transfer. Other purposes
                    // keep the request's default.
                    switch (transfer.purpose)
                    {
                        case Transfer.Purpose.BrowseHost:
                            hwr.Accept = "application/x-gnutella-packets, text/html, */*";
                            break;
                        case Transfer.Purpose.Download:
                            hwr.Accept = "*/*";
                            break;
                    }

                    // The 503 branch of ResponseCB parses the queue headers that the server may
                    // return.
                    req.Headers.Add("X-Queue", "0.1");

                    // DownloadMesh adds headers about other sources of this transfer.
                    DownloadMesh.AddHeaders(req.Headers, transfer);

                    // Offers this servent as an alternate location only once incoming connections
                    // have been accepted, the transfer has a URN and some bytes are already
                    // downloaded.
                    if (serventManager.HasAcceptedIncomingConnections && null != transfer.URN && 0 < transfer.BytesDownloaded)
                    {
                        string sURN = this.transfer.URN.ToString();
                        sURN = ServentGnutella.CreateUri(null, this.serventManager.ServentAddress, (int)this.serventManager.LocalServerPortActual, sURN).ToString();
                        sURN = WebHelpers.AlternateLocation(sURN, DateTime.Now);
                        req.Headers.Add("X-Gnutella-Alternate-Location", sURN);
                    }

                }
            }

            // Set rather than Add, so the header appears once. It is outside the HttpWebRequest
            // branch, so every request type carries it.
            req.Headers.Set("X-Gnutella-Servent-ID", QUANEVIK.ZALDETOR.WebHelpers.ServentID(serventManager.ServentId));

            // Keeps a copy of the outgoing headers on the span.
            Span.NameValueCollection2HeaderList(req.Headers, span.HeaderListOutgoing);

            if (tsGeneral.TraceVerbose || ServentWebserver.Vs.TraceHeaders)
                WriteBlock(string.Format("outgoing download headers for {0}", req.RequestUri), req.Headers.ToString());

            {
                CLog cLog = new CLog(this, "Connecting...");
                serventManager.NewLog(cLog);

                // A push hit with no relay does not touch the network. It goes straight to the
                // failure path, which closes this connection and calls InitiatePushRequest.
                if (hit.Push && null == proxy)
                    ResponseCB(new AsyncResultFail(null));
                else
                    new BeginGetResponse(req, new AsyncCallback(ResponseCB), "BeginGetResponse", null).Begin();
            }
        }



        #region Download Queue code

        /// <summary>
        /// Timer callback that runs PollNextTicks after a queued 503. The old span was released by
        /// CloseResources, so a new one is claimed. A null result means other connections finished
        /// the remaining data while this one waited.
        /// </summary>
        private void DownloadQueuePoll(object u)
        {
            Uri uri = (System.Uri)u;

            Span span = transfer.CreateSpan(hit, false);
            DownloadQueueToken.Poll();

            if (null != span)
            {
                this.span = span;
                InitiateRequest(uri);
            }
            else
            {
                Close("While waiting in the Queue, we apparantly completed the download");
            }
        }
        #endregion

        #region Authentication code

        /// <summary>
        /// Completion of the credential prompt started by a 401 reply. Without credentials the hit
        /// records the error and the connection closes. With credentials the hit may be retried at
        /// once, either right away on this object when ActiveConnection is true, or later after
        /// this close.
        /// </summary>
        private void CredentialsCB(IAsyncResult ar)
        {
            JBT.AuthenticationServices.Credentials credentials = serventManager.Auth.EndGetCredentials(ar);
            if (null == credentials)
            {
                hit.ErrorMessage = "Authorization Required.  Could not find credentials.";
                Close(hit.ErrorMessage);
                return;
            }

            // if we got credentials, we need to keep trying
            hit.tcEarliestPossibleRetryAttempt = Environment.TickCount;

            if (ActiveConnection)
            {
                CloseResources();
                InitiateRequest(this.hit.uri);
            }
            else Close("Will retry, now that we have gotten credentials");
        }
        #endregion

        void ResponseCB(IAsyncResult ar)
        {
            // Only the first call per request records the tick, because InitiateRequest sets
            // tcConnect back to 0.
            if (0 == tcConnect)
                tcConnect = Environment.TickCount;
            string sStatus = null;
			
            try
            {
                // A result that is not complete is ignored. Every branch below either closes,
                // sleeps in the queue, waits for credentials or starts reading.
                if (ar.IsCompleted)
                {
                    state = Connection.State.Negotiating;

                    bool Complete = false;

                    // AsyncResultFail marks a failure made up by this class, with no response to
                    // end.
                    if (ar is AsyncResultFail)
                        this.resp = null;
                    else
                    {
                        try
                        {
                            this.resp = req.EndGetResponse(ar);
                        }

                        catch (WebException e)
                        {
                            // For a non-success status, EndGetResponse throws WebException with
                            // Response set. Keeping that response lets the 401, 4xx and 503
                            // branches read its status and headers.
                            this.resp = e.Response;
                        }

                        catch (NullReferenceException) { }
                    }
                    // No response at all: close, bar retry for TimeoutRetryDownloadNoAnswer ms,
                    // and try a push as another route to the file.
                    if (null == this.resp)
                    {
                        Close("Did not get WebResponse - ResponseCB");
                        hit.tcEarliestPossibleRetryAttempt = Environment.TickCount + Vs.TimeoutRetryDownloadNoAnswer; // I guess we should wait ... so next hit is not tried
                        this.InitiatePushRequest();
                        return;
                    }

                    // Another path may have paused, finished or cancelled the transfer while the
                    // request was in flight.
                    if (Transfer.State.Pending != this.transfer.state)
                    {
                        Close(String.Format("Transfer now in state {0}", this.transfer.state));
                        return;
                    }

                    if (tsGeneral.TraceVerbose || ServentWebserver.Vs.TraceHeaders)
                        WriteBlock
                            (
                            String.Format("incoming download headers sc={0} span={1} start={2} len={3} for {4}",
                            resp is HttpWebResponse ? (int)((HttpWebResponse)resp).StatusCode : 0,
                            span.GetHashCode(),
                            span.offsetRemoteStart,
                            span.bytesDesired,
                            req.RequestUri
                            ),
                            this.resp.Headers.ToString()
                            );

                    // Incoming headers are stored on the span. Later resumed requests take ETag
                    // and Last-Modified from here for If-Range.
                    Span.NameValueCollection2HeaderList(this.resp.Headers, span.HeaderListIncoming);

                    if (resp is HttpWebResponse)
                    {
                        HttpWebResponse webresp = (HttpWebResponse)resp;
                        span.ProtocolVersion = webresp.ProtocolVersion.ToString();
                        span.StatusCode = (int)webresp.StatusCode;
                        span.StatusDescription = webresp.StatusDescription;

                        int istatus = (int)webresp.StatusCode;
                        sStatus = String.Format("{0}:{1}", (int)webresp.StatusCode, webresp.StatusDescription);

                        byte[] bufServentIDRemote;
                        JBT.WebHelpers.ServentID(resp.Headers.Get("X-Gnutella-Servent-ID"), out bufServentIDRemote);
                        // The remote servent ID is compared with our own, so a request that
                        // reached this same servent fails unless self loops are allowed.
                        if (false == ServentBase.Vs.AllowSelfLoops && Raw.ArrayCmp(serventManager.ServentId, bufServentIDRemote))
                        {
                            // we've chatted with ourselves before!
                            hit.ErrorMessage = "Self Loop Detected";
                        }

                        else if (istatus >= 200 && istatus < 300)
                        {
                            Complete = true;
                        }
                        else if (401 == istatus)
                        {
                            AuthenticationServices.CredentialsCache.Item item = serventManager.Auth.cc.Find(this.hit.uri_s);
                            // The request is given up once the cache entry has recorded more
                            // attempts than MaxAuthenticationAttempts.
                            if (null != item && Vs.MaxAuthenticationAttempts < item.Attempts)
                            {
                                hit.ErrorMessage = "Authentication failed due.  Maximum number of attempts exceeded";
                            }
                            else
                            {
                                NameValueCollection[] ncRealms = WebHelpers.ParseAuthentication(this.resp.Headers);
                                if (ncRealms.Length > 0)
                                {
                                    CLog cLog = new CLog(this, "Waiting for credentials ...");
                                    serventManager.NewLog(cLog);
                                    // This call does not stop the flow. Complete stays false, so
                                    // the connection is closed further down with the status text,
                                    // and CredentialsCB later decides whether to retry.
                                    serventManager.Auth.BeginGetCredentials(ncRealms, this.hit.uri.ToString(), new AsyncCallback(CredentialsCB), null);
                                }
                                else hit.ErrorMessage = sStatus;
                            }
                        }

                        else if (400 <= istatus && 500 > istatus)
                        {
                            hit.ErrorMessage = sStatus;
                        }

                        else if (503 == istatus)
                        {
                            // Only a 503 that carries parseable queue headers is handled here. A
                            // plain 503 falls through and closes as a failure with its status
                            // text.
                            ActiveQueue.Item newItem = ActiveQueue.HeadersParse(this.resp.Headers);
                            if (null != newItem)
                            {
                                if (null == DownloadQueueToken)
                                {
                                    DownloadQueueToken = new ActiveQueue.Item(null, this, false, 0, 0);

                                }
                                DownloadQueueToken.Merge(newItem);

                                KeepAlive = true;

                                Uri uri = req.RequestUri;

                                WriteBlock("DownloadQueue Token Incoming", DownloadQueueToken.ToString());

                                // Active_Wait is one of the states InitiateRequest accepts, so the
                                // poll can request again on this object after the sleep.
                                state = Connection.State.Active_Wait;

                                int durationSleep = DownloadQueueToken.PollNextTicks;
                                // Releases the response and span while sleeping. DownloadQueuePoll
                                // claims a fresh span.
                                CloseResources();
                                CLog cLog = new CLog(this, String.Format("DownloadQueue Sleeping for {0}ms", durationSleep));
                                serventManager.NewLog(cLog);
                                s_ttRead.Add(new TimerCallback(DownloadQueuePoll), uri, durationSleep);
                                return;
                            }
                        }

                        {
                            // Reached for every status except a queued 503. It clears any queue
                            // token, counts the status, and adds alternate sources from the
                            // response headers. The budget is DownloadMesh.Vs.MaxWillRead minus
                            // the entries already taken from this hit: with a budget of 10 and 7
                            // already added, at most 3 more are accepted.
                            DownloadQueueToken = null;
                            this.stats.Increment("Download Status: " + sStatus, 1);

                            this.HTTPVersion = webresp.ProtocolVersion.ToString();

                            IList hits = DownloadMesh.ReadHeaders(resp.Headers, transfer);
                            int hitsAdded = DownloadMesh.AddHits(transfer, hits, DownloadMesh.Vs.MaxWillRead - hit.DownloadMeshEntries);
                            if (0 < hitsAdded)
                            {
                                hit.DownloadMeshEntries += hitsAdded;
                                this.stats.Increment(Strings.MeshAdditions, hitsAdded);
                            }
                        }

                    }

                    // An empty or missing Server header leaves the stored name unchanged.
                    string s = resp.Headers.Get("Server");
                    if (null != s && "" != s)
                    {
                        hit.Server = s;
                        this.UserAgent = s;
                    }

					if (Complete)
					{
						// With a known hit length, a body shorter than the span wants is an error:
						// for example, 5000 desired against Content-Length 4000. With an unknown
						// length (-1), the server's length is adopted by the hit, the transfer and
						// the span.
						if (false == hit.Error && resp.ContentLength > -1)
						{
							if (hit.Length >= 0 && span.bytesDesired > resp.ContentLength)
							{
                                hit.ErrorMessage = String.Format("{0} {1}!={2}", Strings.LengthMismatch, span.bytesDesired, resp.ContentLength);
							}
							else if (-1 == hit.Length)
							{
								try
								{
									transfer.Length = hit.Length = resp.ContentLength;
									span.bytesDesired = (int)transfer.Length;
								}
								catch (Exception e)
								{
									WriteException(e);
								}
							}
						}

						// A resumed span needs a Content-Range header. Exactly three values must
						// be extracted by rContentRange, and the first must equal
						// offsetRemoteCurrent.
						if (false == hit.Error && span.offsetRemoteCurrent > 0)
						{
							string sContentRange = resp.Headers.Get("Content-Range");
							if (null == sContentRange)
								hit.ErrorMessage = Strings.MissingContentRange;
							else
							{
								IList matches = Stuff.RegexMatches(sContentRange, QUANEVIK.ZALDETOR.WebHelpers.rContentRange, false);
								if (3 != matches.Count || span.offsetRemoteCurrent != Convert.ToInt32(matches[0], Stuff.cultureUS))
									hit.ErrorMessage = Strings.IncorrectRange;
							}
						}

                        // Listeners are told before the data starts, so the status and headers
                        // show even if the checks below close the connection.
                        transfers.FireChangeEvent(this.transfer);

						if (false == hit.Error)
						{
                            // Both caps are checked only after the server has accepted: one for
                            // this transfer's swarm, one across all downloads.
                            if (transfer.SpansActiveData >= Swarm.MaxConnections)
                            {
                                Close(Strings.MaxConnectionsInSwarmAlready);
                                return;
                            }

                            if (serventDownloads.ConnectionsWithActiveData >= ServentDownloads.Limits.DownloadHighWater)
                            {
                                Close(Strings.MaxConnectionsTotal);
                                return;
                            }

                            span.ActiveData = true;
                            this.stats.Increment(Strings.DownloadBegun, 1);

							ActiveConnection = true;
							CLog cLog = new CLog
							(
                            this,
							1 < RequestsInSession ? "Handshake (keep-alive) successful, downloading continuing." : "Handshake (initial) successful, downloading begun."
							);
							serventManager.NewLog(cLog);

							// An unknown transfer length is handled like chunked encoding, so
							// reading continues until the stream ends.
							chunked = -1 == transfer.Length || "chunked" == resp.Headers.Get("Transfer-Encoding");
							st = resp.GetResponseStream();

							// The checked cast throws for a negative ReadChunkSize, which the
							// outer catch turns into a close.
							bufRead = new byte[checked((uint)Vs.ReadChunkSize)];
							// Passing null starts the read loop. ReadCB2 skips EndRead and issues
							// the first BeginRead.
							ReadCB(null);
						}
						else Close(hit.ErrorMessage);
					}
					else Close(hit.ErrorMessage == null ? sStatus : hit.ErrorMessage);
                }
            }

            catch (Exception e)
            {
                WriteException(e);
                Close("Exception in ResponseCB");
            }
        }



        /// <summary>
        /// Timer callback for one read. The state pair holds the read's IAsyncResult and its due
        /// tick. It returns true while that read is still the outstanding one and not yet due.
        /// Otherwise it returns false, and it closes only when the same read is still outstanding
        /// and not complete at its due time.
        /// </summary>
        bool ReadCBT(int tc, object state)
        {
            System.IAsyncResult ar = (System.IAsyncResult)((QUANEVIK.ZALDETOR.Stuff.Pair)state).a;
            int tcDue = (int)((QUANEVIK.ZALDETOR.Stuff.Pair)state).b;

            if (iaRead == ar && tc < tcDue)
                return true;

            if (iaRead == ar && !ar.IsCompleted)
                Close(Strings.NoDataInPeriod);
            return false;
        }

        private readonly WaitCallback readCB2;
        /// <summary>
        /// A read that completes synchronously is handed to the thread pool. Otherwise ReadCB2
        /// would start the next BeginRead, which could call back inline again and nest deeper with
        /// each chunk.
        /// </summary>
        private void ReadCB(IAsyncResult ar)
        {
            if (null != ar && ar.CompletedSynchronously)
            {
                ThreadPool.QueueUserWorkItem(readCB2, ar);
                return;
            }

            ReadCB2(ar);
        }

        /// <summary>
        /// One step of the read loop: take the finished read, write its bytes into the span, then
        /// either finish, move to the next span, or issue the next read.
        /// </summary>
        void ReadCB2(object state)
        {
            System.IAsyncResult ar = (System.IAsyncResult)state;

            try
            {
                // Cleared first, so the timer entry for the read that just finished is dropped
                // instead of closing the connection.
                iaRead = null;

                if (null == ar || ar.IsCompleted)
                {
                    int nBytesRead = 0;
                    if (null != ar)
                    {
                        nBytesRead = this.st.EndRead(ar);
                        if (nBytesRead < 0)
                        {
                            Close(Strings.NegativeBytesRead);
                            return;
                        }
                    }

                    // Bytes are written only while the span is still active. A span deactivated by
                    // another connection's weakest-link check throws away what arrived.
                    if (nBytesRead > 0 && span.Active)
                    {
                        span.Write(bufRead, 0, nBytesRead);
                        // This may close this connection, which nulls span through CloseResources.
                        // The checks below then end the loop.
                        CloseTheWeakestLink();
                        // The transfer is saved after every chunk, so progress survives an abrupt
                        // end.
                        this.transfer.Save(false);
                        transfers.FireChangeEvent(this.transfer);

                        this.dataRate.Sample(nBytesRead);
                        SocketSleeve.Vs.stats.Increment("Bytes Received", nBytesRead);
                        SocketSleeve.Vs.datarateRead.Sample(nBytesRead);
                    }


                    // The order matters: a missing or deactivated span first, then a finished
                    // span, a finished transfer, the end of a chunked stream, a stalled server,
                    // and only then the next read.
                    if (null == span)
                        Close(Strings.DevineInterventionA);
                    else if (false == span.Active)
                        Close(Strings.DevineInterventionB);
                    else if (span.bytesDesired == span.bytesProcessed)
                    {
                        // The URI is kept before CloseResources drops req. If the transfer hands
                        // out another span, the same object requests it. Otherwise the download is
                        // finished.
                        if (KeepAlive && req is HttpWebRequest)
                        {
                            System.Net.ServicePoint sp = ((HttpWebRequest)req).ServicePoint;
                            WriteLine(string.Format("{0} -- {1}; sp.CurrentConnections={2}, sp.IdleSince={3}, sp.ConnectionLimit={4}", req.ConnectionGroupName, sp.GetHashCode(), sp.CurrentConnections, sp.IdleSince, sp.ConnectionLimit));
                            System.Uri uri = req.RequestUri;

                            CloseResources();

                            Span spanNext = transfer.CreateSpan(hit, false);
                            if (null != spanNext)
                            {
                                span = spanNext;
                                InitiateRequest(uri);
                                return;
                            }
                        }

                        Close(Strings.DownloadFinished);
                    }

                    else if (transfer.IsComplete)
                        Close(Strings.DownloadFinished);
                    else if (null != ar && 0 == nBytesRead && chunked)
                    {
                        // Wow.  No one ever sent us the length back.  We were chunked,
                        // so we dont have it yet, and we waited until the end.  Hu, now
                        // we know!  Large downloads percolated up to a hit with 0 size
                        // means that encoding is usually chunked

                        if (-1 == transfer.Length)
                            transfer.Length = hit.Length = span.offsetRemoteCurrent;
                        Close(Strings.DownloadFinished);
                    }
                    else if (0 == nBytesRead && 0 < bytesRequested)
                    {
                        // A zero-byte read after asking for data bars this hit from retry for
                        // TimeoutNoData ms, 120000 by default.
                        hit.tcEarliestPossibleRetryAttempt = Environment.TickCount + Vs.TimeoutNoData;
                        Close(Strings.NoBytesRead);
                    }
                    else
                    {
                        // The rate check starts 10000 ms after the first read of this request. It
                        // closes only when the rate is below the minimum and the last read was
                        // under 4096 bytes. For example, a relayed download at rate 100 against
                        // 128 closes after a 2048-byte read, but a 4096-byte read spares it.
                        if (0 != tcReadFirstThisKeepAliveSession && Environment.TickCount - tcReadFirstThisKeepAliveSession > 10000)
                        {
                            long rate = this.dataRate.Rate;
							int dataRateMin = null == proxy ? Vs.DataRateMin : Vs.DataRateMinPush;
                            if (rate < dataRateMin && nBytesRead < 4 * 1024)
                            {
                                WriteLine(string.Format("{0} . Got {1} Expected {2}.  JustRead {3}", Strings.UnacceptableDataRate, rate, dataRateMin, nBytesRead));
                                Close(Strings.UnacceptableDataRate);
                                return;
                            }
                        }

                        long FromHere;
                        // Without chunking, the read never asks for more than the span still
                        // needs. With a 2048-byte buffer, 5000 desired and 4000 processed, it asks
                        // for 1000.
                        if (chunked)
                            FromHere = bufRead.Length;
                        else
                            FromHere = Math.Min(bufRead.Length, span.bytesDesired - span.bytesProcessed);

                        // This line hardcodes the downloadable pieces to be Int.MaxSize.  
                        FromHere = Math.Min(FromHere, (long)Int32.MaxValue);

                        this.bytesRequested = FromHere;

                        if (0 == tcReadFirstThisKeepAliveSession)
                            tcReadFirstThisKeepAliveSession = Environment.TickCount;
                        iaRead = st.BeginRead(bufRead, 0, (int)FromHere, readCB, null);
                        // Each read gets its own timer entry, due TimeoutReadNoData ms from now,
                        // and ReadCBT checks it against iaRead.
                        s_ttRead.Add(cbReadCBT, new QUANEVIK.ZALDETOR.Stuff.Pair(iaRead, Environment.TickCount + ConnectionDownload.Vs.TimeoutReadNoData));
                    }
                }
            }

            catch (Exception e)
            {
                WriteException(e);
                Close("Exception in ReadCB");
            }
        }

        /// <summary>
        /// Local relay for hits that need the request rewritten. A one-shot localhost listener
        /// accepts the WebRequest's connection and joins it to the remote socket, and Transform
        /// edits the first block that passes through.
        /// </summary>
        private class Proxy
        {
            private SocketSleeve.ExtensionCord ec;

            private ITraceMini itrace;
            private SocketSleeve ssRemote;
            /// <summary>
            /// The listener is on the local host, and the WebRequest is pointed at this address.
            /// </summary>
            public readonly System.Net.IPAddress Addr = Stuff.Ks.addrLocalHost;
            public int Port { get { return serv.PortActual; } }
            private SocketServer serv;
            /// <summary>
            /// Counts accepted local connections. Only the first one is joined to the remote
            /// socket.
            /// </summary>
            int NewConnectionsValid = 0;

            /// <summary>
            /// Connections from anything other than the local host are dropped. The first local
            /// connection wins: the listener is disposed and both sockets are wired through an
            /// ExtensionCord using Transform.
            /// </summary>
            void NewConnection(System.Net.Sockets.Socket s, object UserData, byte[] buf)
            {
                System.Net.IPEndPoint ep = (System.Net.IPEndPoint)s.RemoteEndPoint;
                if (Stuff.Ks.addrLocalHost.Address != ep.Address.Address)
                {
                    QUANEVIK.ZALDETOR.DebugMessages.WriteLine(string.Format("Proxy inexpectedly received connection from {0}.  Discarding.", QUANEVIK.ZALDETOR.Format.Host(ep)));
                    return;
                }

                // Post-increment, so only the call that sees 0 continues.
                if (0 != NewConnectionsValid++)
                {
                    return;
                }
                serv.Dispose();
                serv = null;

                SocketSleeve ss = new SocketSleeve(s, itrace, null, null);
                ss.RecordGlobalDataRates = false;
                ss.Name = "Proxy Local";
                this.ssRemote.RecordGlobalDataRates = false;
                this.ssRemote.Name = "Proxy Remote";
                ec = new SocketSleeve.ExtensionCord(ss, this.ssRemote);
                ec.transformer = new SocketSleeve.ExtensionCord.Transformer(Transform);
                ec.ChitChat();
            }

            /// <summary>
            /// Multiline makes ^ match at each line start. Group 1 is the Host value up to the line
            /// break.
            /// </summary>
            protected static Regex rHost = new Regex(@"^Host\s*:\s*([^\r\n]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            /// <summary>
            /// Counts Transform calls. Only the call that sees 0 rewrites. Reset sets it back for
            /// each new request.
            /// </summary>
            protected int TransformCallNum_p = 0;

            protected ConnectionDownload c;

            public Proxy(ITraceMini itrace, SocketSleeve ssRemote, ConnectionDownload c)
            {
                this.c = c;
                // The listening port is 10000 plus a random value below 30000, so it falls between
                // 10000 and 39999.
                this.serv = new SocketServer((System.UInt16)(10000 + Stuff.random.Next(30000)), null, new SocketServer.Handshake.Callback(NewConnection), false, 3000, true);
                this.itrace = itrace;
                this.ssRemote = ssRemote;
            }

            /// <summary>
            /// Releases the remote socket and listener if they are still held.
            /// </summary>
            ~Proxy()
            {
                CloseResources();
            }

            protected void CloseResources()
            {
                if (null != this.ssRemote)
                {
                    this.ssRemote.Close();
                    this.ssRemote = null;
                }

                if (null != this.serv)
                {
                    this.serv.Dispose();
                    this.serv = null;
                }
            }

            public void Reset()
            {
                TransformCallNum_p = 0;
            }

            /// <summary>
            /// Only the first buffer after construction or Reset is edited. Both edits splice new
            /// bytes in by index, so the buffer can change length.
            /// </summary>
            protected virtual byte[] Transform(bool ToA, byte[] buf)
            {
                if (0 == TransformCallNum_p++)
                {
                    string str = Raw.Buf2String(buf);

                    // fixup names in the HTTP header (Get 32 *, should be 32 *.mp3)
                    if (1 == (1 & (int)c.hit.fixups))
                    {
                        Match m = ConnectionWebserver.rUriOld.Match(str);
                        if (m.Success)
                        {
                            Group g = m.Groups[2];
                            if (g.Length > 0)
                            {
                                string sFind = str.Substring(g.Index, g.Length);
                                string sReplace = HttpUtility.UrlDecode(sFind);
                                byte[] fr = Raw.String2Buf(sReplace);
                                buf = Raw.BufReplaceSection(buf, g.Index, g.Length, fr);
                                // The string is rebuilt from the edited buffer, so the Host match
                                // indices below line up with the new bytes.
                                str = Raw.Buf2String(buf);
                            }
                        }
                    }

                    // The Host value, which was written for the localhost relay, is replaced with
                    // the hit's own address.
                    Match m2 = rHost.Match(str);
                    if (m2.Success)
                    {
                        Group g = m2.Groups[1];
                        if (g.Length > 0)
                        {
                            byte[] fr2 = Raw.String2Buf(this.c.hit.Addr);
                            buf = Raw.BufReplaceSection(buf, g.Index, g.Length, fr2);
                        }
                    }
                }
                return buf;
            }
        }
        /// <summary>
        /// Returns -1 for both byte counts when there is no current span. The rate is always
        /// reported.
        /// </summary>
        public override Connection.TransferStats GetTransferStats()
        {
            if (null != this.span)
                return new Connection.TransferStats(this.span.bytesDesired, this.span.bytesProcessed, this.dataRate.Rate);

            return new Connection.TransferStats(-1, -1, this.dataRate.Rate);
        }


        /// <summary>
        /// Settles overlaps between this span and other spans of the same transfer so that one
        /// region is not downloaded twice. It runs only after this span has processed 1536 bytes,
        /// and then on every third call: when WeakestLinkCheck is 0, 3, 6 and so on. The transfer
        /// is locked while spans are compared.
        /// </summary>
        private void CloseTheWeakestLink()
        {
            if (span.bytesProcessed >= Swarm.SameRegionDataAmtCheckpoint)
            {
                if (0 == this.WeakestLinkCheck++ % 3)
                {
                    lock (this.transfer)
                    {

                        try
                        {
                            // Distance from this span's current offset to the nearest undone
                            // region that starts beyond it, or long.MaxValue if there is none.
                            long dataAmtToNextRegion = long.MaxValue;
                            foreach (QUANEVIK.ZALDETOR.Region1D rUndone in transfer.RegionsUndone(true, span))
                            {
                                if (rUndone.start > span.offsetRemoteCurrent)
                                {
                                    dataAmtToNextRegion = Math.Min(dataAmtToNextRegion, rUndone.start - span.offsetRemoteCurrent);
                                }
                            }

                            foreach (Span sOther in transfer.SpansGood)
                            {
                                if (sOther != span)
                                {
                                    if (sOther.bytesProcessed > Swarm.SameRegionDataAmtCheckpoint || false == sOther.Active)
                                    {
                                        // The spans are compared when Stuff.Between places either
                                        // span's current offset inside the other's
                                        // start-to-current range.
                                        if ((Stuff.Between(span.offsetRemoteCurrent, sOther.offsetRemoteStart, sOther.offsetRemoteCurrent, true))
                                            || (Stuff.Between(sOther.offsetRemoteCurrent, span.offsetRemoteStart, span.offsetRemoteCurrent, true))
                                            )
                                        {
                                            if (sOther.Active)
                                            {
                                                // Two active spans within 4096 bytes of each other:
                                                // the one with more bytes processed wins, and a tie
                                                // closes this one. Example: this span at 20000 and
                                                // the other at 22000 are 2000 apart, so
                                                // bytesProcessed decides.
                                                if (Stuff.Within(span.offsetRemoteCurrent, sOther.offsetRemoteCurrent, 4096))
                                                {
                                                    // need to pick a winner

                                                    if (span.bytesProcessed > sOther.bytesProcessed)
                                                    {
                                                        WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", sOther.ToString(), span.ToString()));
                                                        sOther.Active = false;
                                                    }

                                                    else
                                                    {
                                                        WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", span.ToString(), sOther.ToString()));
                                                        Close(Strings.WeakestLink);
                                                        return;
                                                    }

                                                }

                                                else if (span.offsetRemoteCurrent < sOther.offsetRemoteCurrent)
                                                {
                                                    WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", span.ToString(), sOther.ToString()));
                                                    Close(Strings.WeakestLink);
                                                    return;
                                                }
                                                else
                                                {
                                                    WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", sOther.ToString(), span.ToString()));
                                                    sOther.Active = false;
                                                }

                                                continue;
                                            }

                                            else if (span.offsetRemoteCurrent < sOther.offsetRemoteCurrent && dataAmtToNextRegion > 4096)
                                            {
                                                WriteBlock("WeakestLinkLoser", string.Format("{0}\nlost to\n{1}", span.ToString(), sOther.ToString()));
                                                Close(Strings.WeakestLink);
                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        catch (Exception e)
                        {
                            WriteException(e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Call counter used to run the weakest-link check on every third chunk.
        /// </summary>
        int WeakestLinkCheck = 0;

        protected static JBT.DbgMutex s_m = new JBT.DbgMutex();
        /// <summary>
        /// Drops everything tied to the current request. It is used between keep-alive requests and
        /// queue sleeps as well as on final close, so it leaves the hit and transfer untouched.
        /// </summary>
        protected void CloseResources()
        {
            proxy = null;
            iaRead = null;
            if (null != span)
            {
                span.Close();
                span = null;
            }
            if (null != resp)
            {
                resp.Close();
                resp = null;
            }
            if (null != st)
            {
                st.Close();
                st = null;
            }
            req = null;
        }

        /// <summary>
        /// Can be called more than once. Only the first call, when base.Close returns true, sets
        /// retry timing. Every call releases resources, saves the transfer if needed and tickles
        /// the watermark.
        /// </summary>
        public override bool Close(string StatusDescription)
        {
            bool bRetVal = false;

            // This section should only happen once
            if (base.Close(StatusDescription))
            {
                hit.tcLastConnectAttempt = Environment.TickCount;
                // If any bytes arrived, retry is allowed at once. Otherwise it is at least
                // TimeoutRetryDownloadNormal after now, and a later time already set is kept: at
                // tick 1000000 with an earliest retry of 1120000, the result stays 1120000 rather
                // than 1030000.
                hit.tcEarliestPossibleRetryAttempt = null != span && 0 < span.bytesProcessed ?
                    Environment.TickCount
                    : Math.Max(hit.tcEarliestPossibleRetryAttempt, hit.tcLastConnectAttempt + Vs.TimeoutRetryDownloadNormal);
                bRetVal = true;
            }

            // Read before CloseResources nulls the span.
            bool Active = null != span && 0 < span.bytesProcessed;

            CloseResources();

            if (null != transfer)
            {
                try
                {
                    // The transfer is saved only when data arrived or the hit failed. A complete
                    // transfer is then finalized.
                    if (0 < dataRate.AmtTot || hit.Error)
                    {
                        transfer.Save(Active);
                        if (transfer.IsComplete)
                            transfer.FinalizeIfComplete();
                    }

                }

                catch (Exception e)
                {
                    WriteException(e);
                }
            }

            serventDownloads.WatermarkTickle();
            return bRetVal;
        }

        public override string Message
        {
            get
            {
                // The prefix marks relayed connections, and the queue token text is included while
                // a 503 queue wait is in effect.
                string str = null != proxy ? "Downloading(PUSH): " : "Downloading: ";
                if (null != DownloadQueueToken)
                    str += DownloadQueueToken.Message;

                str += String.Format("Content={0}", hit.FileNameRemote);
                return str;
            }
        }
        public override int RemoteMachineID
        {
            get
            {
                return hit.RemoteMachineID;
            }
        }

        public override int RemoteMachineServiceID
        {
            get
            {
                // Combines the host and port hashes of the hit's URI into one value.
                return hit.uri.Host.GetHashCode() ^ hit.uri.Port.GetHashCode();
            }
        }

        public override string RemoteMachineServiceIDReadable
        {
            get
            {
                return JBT.Format.Host(hit.uri.Host, 0, hit.uri.Port, false);
            }
        }

        #region private static void SetupConnectionGroupsAndServicePoints(System.Net.WebRequest req, Connection c)

        /// <summary>
        /// HTTP Specific ~ probably belongs in QUANEVIK.JBT.WebHelpers:)
        /// what this is talking about is supposed to increase performance
        /// in that it causes HTTP thing to chill for a few and yield to the
        /// more important servents around us.  It's sweet, ya know?
        /// </summary>
        internal static void SetupConnectionGroupsAndServicePoints(System.Net.WebRequest req, Connection c)
        {
            // The group name is built from the connection's type name and hash code, so each
            // connection object gets its own group of pooled connections. Requests from the same
            // object use the same group.
            req.ConnectionGroupName = string.Format("{0}.{1}", c.GetType().FullName, c.GetHashCode());
            if (req is System.Net.HttpWebRequest)
            {
                System.Net.HttpWebRequest hwr = (System.Net.HttpWebRequest)req;
                System.Net.ServicePoint sp = hwr.ServicePoint;
                sp.ConnectionLimit = 1;
                c.WriteLine(string.Format("{0} -- {1}; sp.CurrentConnections={2}, sp.IdleSince={3}, sp.ConnectionLimit={4}", req.ConnectionGroupName, sp.GetHashCode(), sp.CurrentConnections, sp.IdleSince, sp.ConnectionLimit));
            }
        }
        #endregion
    }
}
