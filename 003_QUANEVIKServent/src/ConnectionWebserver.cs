using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Collections;
using System.Collections.Specialized;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// The HTTP side of the servent, one per TCP connection: it reads each request, offers it to
	/// ServentWebserver.Handlers, then serves shared files (ranges, upload queue, keep-alive, upload
	/// log), the browse-host listing, and download-proxy circuits to firewalled sources. It also
	/// makes the outgoing GIV connection that answers a push and then serves the peer's request.
	/// </summary>
	public class ConnectionWebserver : ConnectionSocketSleeve
	{
		public class Vs
		{
			public static int TimeoutConnect = 7000;
			/// <summary>
			/// Time allowed for the request after a GIV, and for a request to arrive in full.
			/// </summary>
			public static int TimeoutRequest = 10000;
			/// <summary>
			/// An upload or relay that moves no byte for this long is closed.
			/// </summary>
			public static int TimeoutStalled = 60000;
			/// <summary>
			/// How long a NonBlacklist request keeps its address off the DOS blacklist.
			/// </summary>
			public static int WhitelistTicks = 60000;
			public static int RequestMaxBytes = 10000;
			public static int SendChunk = 32 * 1024;
			public const string ContentTypeGnutellaPackets = "application/x-gnutella-packets";
		}

		public class Strings
		{
			public const string UploadBegun = "Upload begun";
			public const string UploadFinished = "Upload finished";
			public const string UploadQueued = "Upload queued";
			public const string UploadBusy = "Upload refused, no free slot";
			public const string SessionsWithMultipleRequests = "Sessions with multiple requests";
			public const string NumExtraRequests = "Extra requests in sessions";
			public const string BrowseHost = "Browse host";
			public const string GivSent = "GIV sent";
		}

		/// <summary>
		/// An old-style request line, "GET /get/&lt;index&gt;/&lt;name&gt; HTTP/1.x": group 1 is the
		/// index, group 2 the file name as it stands in the request (URL-encoded).
		/// </summary>
		public static Regex rUriOld = new Regex(@"^(?:GET|HEAD)\s+/get/([0-9]+)/(.*?)\s+HTTP/[0-9.]+", RegexOptions.Multiline | RegexOptions.Compiled);

		/// <summary>
		/// A download-proxy circuit: the client's request waits here for the GIV of the firewalled
		/// source that the push went to.
		/// </summary>
		public class DownloadProxyInfo
		{
			public bool WaitForGIV = false;
			public Push push = null;
			internal int FileIndexProxy;
			internal byte[] request;
			internal SocketSleeve ssGiv;
		}
		public DownloadProxyInfo downloadProxyInfo = new DownloadProxyInfo();

		protected readonly ServentWebserver ws;
		protected NameValueCollection headersRemote = null;
		protected WebHelpers.RequestInfo ri = null;
		protected bool KeepAlive = false;
		protected int RequestsInSession = 0;
		protected ActiveQueue.Item queueItem = null;
		protected Push pushGiv = null;

		// The response being sent
		protected int StatusCode = 0;
		protected bool SharedUpload = false;
		protected FileSystem.IItem itemSending = null;
		protected Stream stSending = null;
		protected byte[] bufSending = null;
		protected int cbSending = 0;
		protected long offsetSending = 0;
		protected long bytesDesired = 0;
		protected long bytesSent = 0;
		protected int tcUploadBegun = 0;
		protected int tcLastData = 0;

		private static readonly SocketSleeve.CompletionProc cpRequest = new SocketSleeve.CompletionProc(RequestComplete_s);
		private static readonly SocketSleeve.CompletionProc cpHeadersSent = new SocketSleeve.CompletionProc(HeadersSent_s);
		private static readonly SocketSleeve.CompletionProc cpBodySent = new SocketSleeve.CompletionProc(BodySent_s);
		private static readonly SocketSleeve.CompletionProc cpGivConnect = new SocketSleeve.CompletionProc(GivConnect_s);
		private static readonly SocketSleeve.CompletionProc cpGivSent = new SocketSleeve.CompletionProc(GivSent_s);
		private static readonly SocketSleeve.CompletionProc cpCircuitRequestSent = new SocketSleeve.CompletionProc(CircuitRequestSent_s);

		public ConnectionWebserver(ServentWebserver ws, Socket s, Stats stats) : base(ws, ws.connections, new Stats(stats), s)
		{
			this.ws = ws;
			type = Type.Upload;
			ss.Name = "Webserver";
			// Requests are read up to their blank line; a few bytes more per read saves reading
			// headers a byte at a time, and what is read past a request waits for the next Read.
			ss.ReadAheadPrefetch = 512;
		}

		public override NameValueCollection HeadersRemote
		{
			get
			{
				return headersRemote;
			}
		}

		#region Requests
		/// <summary>
		/// buf is the request line and headers, up to and with the blank line, as the socket server
		/// read them.
		/// </summary>
		public void IncomingMethod(string verb, byte[] buf)
		{
			origin = Origin.In;
			ProcessRequest(buf);
		}

		/// <summary>
		/// Waits for the next request of a keep-alive session; a queued client gets until the end
		/// of its poll interval.
		/// </summary>
		protected void ReadRequest()
		{
			int timeout = Vs.TimeoutRequest;
			if (null != queueItem)
			{
				state = State.Active_Wait;
				timeout = queueItem.PollMaxTicks + ServentWebserver.Vs.KeepAliveNextRequestTicks;
			}
			else
			{
				state = State.Receiving;
				if (RequestsInSession > 0)
					timeout = ServentWebserver.Vs.KeepAliveNextRequestTicks;
			}
			ss.Read(cpRequest, this, Vs.RequestMaxBytes, null, Stuff.RegexCommon.RNRN, timeout, 0);
		}

		private static void RequestComplete_s(SocketSleeve.Return r)
		{
			ConnectionWebserver c = (ConnectionWebserver)r.UserData;
			if (r.Success)
				c.ProcessRequest(r.Buf);
			else
				c.Close(0 == c.RequestsInSession ? "No request arrived" : "Keep-alive session ended");
		}

		protected void ProcessRequest(byte[] buf)
		{
			if (State.Closed == state)
				return;
			state = State.Receiving;
			NameValueCollection nvResponse = new NameValueCollection();
			try
			{
				string text = Raw.Buf2String(buf);
				string firstLine;
				headersRemote = HTTPHeaders.Parse(text, out firstLine);
				if (tsGeneral.TraceVerbose || ServentWebserver.Vs.TraceHeaders)
					WriteBlock(string.Format("incoming request from {0}", RemoteMachineServiceIDReadable), text);
				UserAgent = headersRemote.Get(WebHelpers.HeaderStrings.UserAgent);

				if (1 == RequestsInSession)
					stats.Increment(Strings.SessionsWithMultipleRequests, 1);
				if (RequestsInSession > 0)
				{
					stats.Increment(Strings.NumExtraRequests, 1);
					if (ServentWebserver.Vs.KeepAliveTrace)
						WriteLine(string.Format("Keep-alive request {0}: {1}", RequestsInSession + 1, firstLine));
				}
				++RequestsInSession;

				nvResponse.Add(WebHelpers.HeaderStrings.Server, serventManager.UserAgent);
				nvResponse.Add(WebHelpers.HeaderStrings.ServentID, WebHelpers.ServentID(serventManager.ServentId));

				try
				{
					ri = new WebHelpers.RequestInfo(firstLine, headersRemote);
				}
				catch (Exception)
				{
					KeepAlive = false;
					RespondNoContent(nvResponse, 400, "Bad Request", "The request line could not be understood.");
					return;
				}

				// HTTP/1.1 keeps the connection unless told to close; HTTP/1.0 only when asked.
				// A request with a body (POST, PUT) ends the session, as the body is not read.
				string sConnection = headersRemote.Get(WebHelpers.HeaderStrings.Connection);
				if (ri.Version.EndsWith("1.1"))
					KeepAlive = null == sConnection || 0 != string.Compare(sConnection.Trim(), WebHelpers.HeaderValues.Connection.Closed, true);
				else
					KeepAlive = null != sConnection && 0 == string.Compare(sConnection.Trim(), WebHelpers.HeaderValues.Connection.KeepAlive, true);
				if (RequestsInSession >= ServentWebserver.Vs.RequestsInSessionMax || WebHelpers.VerbStrings.Post == ri.Verb || WebHelpers.VerbStrings.Put == ri.Verb)
					KeepAlive = false;

				if (ri.htParams.ContainsKey(ServentWebserver.Vs.Whitelist) && null != serventManager.serv && null != serventManager.serv.DOS)
					serventManager.serv.DOS.AddToWhitelist(RemoteHost.Address, Environment.TickCount + Vs.WhitelistTicks);

				if (!Authorized(nvResponse))
				{
					RespondNoContent(nvResponse, 401, "Authorization Required", "This servent requires a user name and password.");
					return;
				}

				foreach (ServentWebserver.IHandler h in ws.Handlers)
				{
					if (h.Go(ws, this, ri, nvResponse))
						return;
				}

				Match m = rUriOld.Match(ri.Cmd);
				if ("/" == ri.Obj)
				{
					RespondDirectory(nvResponse);
				}
				else if (m.Success)
				{
					int index;
					if (!int.TryParse(m.Groups[1].Value, out index))
					{
						RespondNoContent(nvResponse, 404, "Not Found", "No file has this index.");
					}
					else if (index >= DownloadProxy.FileIndexMin)
					{
						DownloadProxyCircuitStart(nvResponse, index, buf);
					}
					else
					{
						// Without a name the index alone picks the file.
						string name = HttpUtility.UrlDecode(m.Groups[2].Value);
						RespondShared(nvResponse, serventManager.fs.FindByIndex(0 == name.Length ? null : name, index));
					}
				}
				else if ("/uri-res/N2R" == ri.Obj)
				{
					string urn = null;
					foreach (DictionaryEntry de in ri.htParams)
					{
						if (null == de.Value)
						{
							urn = (string)de.Key;
							break;
						}
					}
					FileSystem.IItem item = null == urn ? null : serventManager.fs.FindByURN(urn);
					// A hit this servent passed on for a firewalled source keeps its urn.
					int index = null == item && null != urn ? serventManager.downloadProxy.FindByURN(urn) : -1;
					if (index >= DownloadProxy.FileIndexMin)
						DownloadProxyCircuitStart(nvResponse, index, buf);
					else
						RespondShared(nvResponse, item);
				}
				else
				{
					RespondNoContent(nvResponse, 404, "Not Found", string.Format("{0} is not here.", HttpUtility.HtmlEncode(ri.Obj)));
				}
			}
			catch (Exception e)
			{
				WriteException(e);
				KeepAlive = false;
				try
				{
					RespondNoContent(nvResponse, 500, "Internal Server Error", "The request could not be served.");
				}
				catch (Exception)
				{
					Close("Exception while serving a request");
				}
			}
		}

		/// <summary>
		/// True when no local authentication is set up, or the request carries a BASIC user and
		/// password that one of the services accepts; otherwise the realms to log in to are added
		/// to the response.
		/// </summary>
		protected bool Authorized(NameValueCollection nvResponse)
		{
			AuthenticationServices auth = serventManager.Auth;
			AuthenticationServices.Service[] services = auth.GetServices(this);
			if (null == services || 0 == services.Length)
				return true;
			NameValueCollection nvc = WebHelpers.ParseAuthorization(headersRemote.Get(WebHelpers.HeaderStrings.Authorization));
			if (null != nvc && 0 == string.Compare("BASIC", nvc.Get(WebHelpers.AuthorizationTypeKeyName), true))
			{
				string user, pass;
				AuthenticationServices.BasicToken2UserPass(nvc.Get(WebHelpers.AuthorizationBasicUserPassTokenKeyName), out user, out pass);
				if (null != user)
					foreach (AuthenticationServices.Service service in services)
						if (service.BasicAllowed && auth.ValidateUserPass(service, user, pass, ri.Obj))
							return true;
			}
			foreach (AuthenticationServices.Service service in services)
				if (service.BasicAllowed)
					nvResponse.Add(WebHelpers.HeaderStrings.WWWAuthenticate, string.Format("Basic realm=\"{0}\"", service.Realm));
			return false;
		}
		#endregion

		#region Browse host
		/// <summary>
		/// The listing of shared files: query hits for a client that accepts Gnutella packets, a
		/// web page otherwise.
		/// </summary>
		protected void RespondDirectory(NameValueCollection nvResponse)
		{
			if (!ws.AllowDirectoryBrowsing || null == ws.directoryBrowser)
			{
				RespondNoContent(nvResponse, 403, "Forbidden", "Browsing is turned off.");
				return;
			}
			string accept = headersRemote.Get(WebHelpers.HeaderStrings.AcceptTypes);
			string contentType = "text/html";
			if (null != accept)
			{
				if (accept.IndexOf(Vs.ContentTypeGnutellaPackets) >= 0)
					contentType = Vs.ContentTypeGnutellaPackets;
				else if (accept.IndexOf(ServentGnutella.Vs.ContentTypeGnutellaMessages) >= 0)
					contentType = ServentGnutella.Vs.ContentTypeGnutellaMessages;
			}
			byte[] body = ws.directoryBrowser.Contentsb(LocalAddr(ss), serventManager.LocalServerPortActual, "text/html" != contentType);
			stats.Increment(Strings.BrowseHost, 1);
			nvResponse.Add(WebHelpers.HeaderStrings.ContentType, contentType);
			Respond(nvResponse, 200, body);
		}
		#endregion

		#region Uploads
		/// <summary>
		/// Sends a shared file once the upload policy gives this request a slot; otherwise answers
		/// 503, with the queue position for a client that polls a queue.
		/// </summary>
		protected void RespondShared(NameValueCollection nvResponse, FileSystem.IItem item)
		{
			if (null == item)
			{
				RespondNoContent(nvResponse, 404, "Not Found", "The requested file is not shared here.");
				return;
			}
			if (!ws.ShareFilesActivated)
			{
				RespondNoContent(nvResponse, 403, "Forbidden", "This servent is not sharing files.");
				return;
			}

			// Connections reading a request or sending a response hold an upload slot; queued
			// ones wait in Active_Wait and do not. This connection is one of those counted.
			int active, activeAddr;
			connections.CountType(Connection.Type.Upload, Connection.State.Sending | Connection.State.Receiving, RemoteMachineID, out active, out activeAddr);
			active = Math.Max(0, active - 1);
			activeAddr = Math.Max(0, activeAddr - 1);
			bool full = activeAddr >= ServentWebserver.Limits.UploadSingleAddress || active >= ServentWebserver.Limits.UploadHighWater;
			if (!full && ServentWebserver.Vs.NoNewUploadsWhileDownloading)
			{
				ServentDownloads sd = (ServentDownloads)serventManager.GetServent(typeof(ServentDownloads));
				full = null != sd && sd.ConnectionsWithActiveData > 0;
			}

			bool granted;
			if (ri.IsHead)
			{
				// Headers only; no slot is taken.
				granted = true;
			}
			else if (null != queueItem)
			{
				// A queued client is polling again.
				queueItem.Poll();
				if (queueItem.PollViolation)
				{
					ws.DownloadQueue.Remove(queueItem);
					queueItem = null;
					KeepAlive = false;
					RespondNoContent(nvResponse, 503, "Service Unavailable", "Polled the queue outside the agreed interval.");
					return;
				}
				int position = ws.DownloadQueue.FindPosition(queueItem);
				granted = !full && position > 0 && position <= ServentWebserver.Limits.UploadHighWater - active;
			}
			else if (!full && active < ServentWebserver.Limits.NonQueueSlots)
			{
				// The first NonQueueSlots uploads go to whoever asks; the rest through the queue.
				granted = true;
			}
			else if (KeepAlive && null != headersRemote.Get(ActiveQueue.Vs.HeaderName) && ws.DownloadQueue.Count < ActiveQueue.Vs.QueueLength)
			{
				queueItem = new ActiveQueue.Item(ws.DownloadQueue, this, true, ActiveQueue.Vs.PollMin, ActiveQueue.Vs.PollMax);
				ws.DownloadQueue.Enqueue(queueItem);
				granted = !full && ws.DownloadQueue.FindPosition(queueItem) <= ServentWebserver.Limits.UploadHighWater - active;
			}
			else
			{
				granted = false;
			}

			if (!granted)
			{
				if (null != queueItem)
				{
					stats.Increment(Strings.UploadQueued, 1);
					ws.DownloadQueue.HeadersWrite(nvResponse, queueItem.Position);
					Respond(nvResponse, ActiveQueue.Vs.StatusCode, null);
				}
				else
				{
					stats.Increment(Strings.UploadBusy, 1);
					RespondNoContent(nvResponse, 503, "Service Unavailable", "All upload slots are busy.  Try again later.");
				}
				return;
			}

			if (null != queueItem)
			{
				ws.DownloadQueue.Remove(queueItem);
				queueItem = null;
			}

			// Alternate locations travel both ways: the client's are kept with the file, and some
			// of those known are sent back.
			Transfer t = item.transfer;
			if (null != t)
			{
				try
				{
					MeshAdd(t, DownloadMesh.ReadHeaders(headersRemote, t));
					DownloadMesh.AddHeaders(nvResponse, t);
				}
				catch (Exception e)
				{
					WriteException(e);
				}
			}
			SharedUpload = true;
			++item.Requests;
			// Listeners such as the Shared Files page refresh the item's row, as after its Hits.
			serventManager.fs.FireContentsChangedEvent(new FileSystem.IItem[] { item });
			RespondItem(headersRemote, nvResponse, item);
		}

		protected static void MeshAdd(Transfer t, IList hits)
		{
			if (null == t.DownloadMeshList)
				return;
			lock (t.DownloadMeshList)
			{
				foreach (Hit h in hits)
				{
					string uri = h.uri_s;
					bool known = false;
					foreach (Mesh m in t.DownloadMeshList)
					{
						if (m.uri == uri)
						{
							m.dt = h.dtDiscovered;
							known = true;
							break;
						}
					}
					if (!known)
						t.DownloadMeshList.Add(new Mesh(uri, h.dtDiscovered));
				}
			}
		}

		/// <summary>
		/// Sends item as the response: the whole file, or the part a Range asks for (206 with
		/// Content-Range), headers only for HEAD. nvResponse may already hold headers (an ETag);
		/// If-Range and Unless-Modified-Since are checked against them.
		/// </summary>
		public void RespondItem(NameValueCollection requestHeaders, NameValueCollection nvResponse, FileSystem.IItem item)
		{
			FileSystem.ItemLocal il = item as FileSystem.ItemLocal;
			if (null == il || !File.Exists(il.fi.FullName))
			{
				SharedUpload = false;
				RespondNoContent(nvResponse, 404, "Not Found", "The requested file is gone.");
				return;
			}
			if (null == requestHeaders)
				requestHeaders = new NameValueCollection();
			// HEAD only asks about the file; it is no upload.
			SharedUpload = SharedUpload && !ri.IsHead;
			long length = il.Length;
			DateTime dtModified = il.LastModified.ToUniversalTime();
			string lastModified = WebHelpers.LastModified(dtModified);
			if (null == nvResponse.Get(WebHelpers.HeaderStrings.ETag))
				nvResponse.Add(WebHelpers.HeaderStrings.ETag, string.Format("\"{0}\"", il.lfid.ID));
			nvResponse.Add(WebHelpers.HeaderStrings.LastModified, lastModified);
			nvResponse.Add(WebHelpers.HeaderStrings.AcceptRanges, "bytes");
			string contentType = il.ContentType;
			nvResponse.Add(WebHelpers.HeaderStrings.ContentType, Stuff.StringHasData(contentType) ? contentType : "application/octet-stream");
			if (null != il.transfer)
			{
				try
				{
					IList urns = il.URNs;
					if (urns.Count > 0)
						nvResponse.Add(WebHelpers.HeaderStrings.ContentURN, (string)urns[0]);
				}
				catch (Exception)
				{
				}
			}

			string sUnmodified = requestHeaders.Get(WebHelpers.HeaderStrings.UnlessModifiedSince);
			if (null == sUnmodified)
				sUnmodified = requestHeaders.Get(WebHelpers.HeaderStrings.IfUnmodifiedSince);
			if (null != sUnmodified)
			{
				DateTime dt;
				if (DateTime.TryParse(sUnmodified, Stuff.cultureUS, System.Globalization.DateTimeStyles.AdjustToUniversal, out dt) && dtModified.AddTicks(-(dtModified.Ticks % TimeSpan.TicksPerSecond)) > dt)
				{
					SharedUpload = false;
					RespondNoContent(nvResponse, 412, "Precondition Failed", "The file changed since you last got it.");
					return;
				}
			}

			long start = 0;
			long stop = length - 1;
			int statusCode = 200;
			string sRange = requestHeaders.Get(WebHelpers.HeaderStrings.Range);
			string sIfRange = requestHeaders.Get(WebHelpers.HeaderStrings.IfRange);
			// A Range with an If-Range that no longer names this file gets the whole file.
			bool rangeValid = null == sIfRange || sIfRange == nvResponse.Get(WebHelpers.HeaderStrings.ETag) || sIfRange == lastModified;
			if (null != sRange && rangeValid)
			{
				long rangeStart = 0, rangeStop = length - 1;
				if (WebHelpers.Range(sRange, ref rangeStart, ref rangeStop))
				{
					if (rangeStart >= length || rangeStop < rangeStart)
					{
						SharedUpload = false;
						nvResponse.Add(WebHelpers.HeaderStrings.ContentRange, string.Format("bytes */{0}", length));
						RespondNoContent(nvResponse, 416, "Requested Range Not Satisfiable", string.Format("The file has {0} bytes.", length));
						return;
					}
					start = rangeStart;
					stop = Math.Min(rangeStop, length - 1);
					statusCode = 206;
					nvResponse.Add(WebHelpers.HeaderStrings.ContentRange, WebHelpers.ContentRange(start, stop, length));
				}
			}

			Stream st = null;
			if (!ri.IsHead && stop >= start)
			{
				try
				{
					st = il.GetStream(start);
				}
				catch (Exception e)
				{
					WriteException(e);
					SharedUpload = false;
					RespondNoContent(nvResponse, 500, "Internal Server Error", "The file could not be read.");
					return;
				}
			}
			itemSending = il;
			stSending = st;
			offsetSending = start;
			bytesDesired = stop - start + 1;
			bytesSent = 0;
			tcUploadBegun = tcLastData = Environment.TickCount;
			if (SharedUpload)
			{
				stats.Increment(Strings.UploadBegun, 1);
				serventManager.NewLog(new CLog(this, string.Format("Upload begun: {0} bytes {1}-{2}", il.Name, start, stop)));
			}
			SendHeaders(nvResponse, statusCode, bytesDesired, !ri.IsHead && bytesDesired > 0);
		}

		protected void SendBodyNext()
		{
			try
			{
				long left = bytesDesired - bytesSent;
				if (left <= 0 || null == stSending)
				{
					ResponseComplete();
					return;
				}
				if (null == bufSending)
					bufSending = new byte[Vs.SendChunk];
				int n = stSending.Read(bufSending, 0, (int)Math.Min(bufSending.Length, left));
				if (n <= 0)
				{
					Close("The file ended before the range did");
					return;
				}
				cbSending = n;
				ss.Write(cpBodySent, this, bufSending, 0, n, true);
			}
			catch (Exception e)
			{
				WriteException(e);
				Close("Exception while sending a file");
			}
		}

		private static void BodySent_s(SocketSleeve.Return r)
		{
			ConnectionWebserver c = (ConnectionWebserver)r.UserData;
			if (!r.Success)
			{
				c.Close("Upload interrupted");
				return;
			}
			c.bytesSent += c.cbSending;
			c.tcLastData = Environment.TickCount;
			Interlocked.Add(ref ServentWebserver.bytesTransferred, c.cbSending);
			ServentWebserver.tcTransfer = c.tcLastData;
			c.SendBodyNext();
		}

		/// <summary>
		/// One line per upload in the upload log.
		/// </summary>
		protected void LogUpload(string result)
		{
			if (!SharedUpload || null == itemSending)
				return;
			try
			{
				IPEndPoint ep = RemoteHost;
				ws.log.Append(CSV.FormatLine(new object[]
				{
					DateTime.Now, ep.Address, ep.Port, UserAgent, itemSending.Name, offsetSending, bytesSent, bytesDesired, itemSending.Length, StatusCode, Environment.TickCount - tcUploadBegun, result
				}));
				ws.log.Flush();
			}
			catch (Exception e)
			{
				WriteException(e);
			}
		}

		protected void ResponseEnded(string result)
		{
			if (null != stSending)
			{
				try
				{
					stSending.Close();
				}
				catch (Exception)
				{
				}
				stSending = null;
			}
			if (SharedUpload && null != itemSending)
			{
				LogUpload(result);
				if (bytesSent == bytesDesired)
					stats.Increment(Strings.UploadFinished, 1);
			}
			SharedUpload = false;
			itemSending = null;
		}

		protected void ResponseComplete()
		{
			ResponseEnded("OK");
			if (KeepAlive)
				ReadRequest();
			else
				Close(string.Format("Response {0} sent, session over", StatusCode));
		}
		#endregion

		#region Responses
		/// <summary>
		/// A status line with a small HTML page, as PushProxy and Thumbnail answer.
		/// </summary>
		public void RespondNoContent(NameValueCollection nvResponse, int statusCode, string title, string message)
		{
			nvResponse.Set(WebHelpers.HeaderStrings.ContentType, "text/html");
			Respond(nvResponse, statusCode, Raw.String2Buf(ServentWebserver.SimpleWebPage(title, message)));
		}

		protected void Respond(NameValueCollection nvResponse, int statusCode, byte[] body)
		{
			if (null == body)
				body = new byte[0];
			stSending = null;
			itemSending = null;
			bytesDesired = body.Length;
			bytesSent = 0;
			bool withBody = !(null != ri && ri.IsHead) && body.Length > 0;
			SendHeaders(nvResponse, statusCode, body.Length, false);
			if (withBody)
			{
				cbSending = body.Length;
				ss.Write(cpBodySent, this, body, 0, body.Length, true);
			}
		}

		/// <summary>
		/// Writes the status line and headers. With bodyFollows the body is pumped from stSending
		/// once they are out; when neither a file nor a body follows, the response ends there.
		/// </summary>
		protected void SendHeaders(NameValueCollection nvResponse, int statusCode, long contentLength, bool bodyFollows)
		{
			StatusCode = statusCode;
			stats.Increment(string.Format("Upload Status: {0}", statusCode), 1);
			nvResponse.Set(WebHelpers.HeaderStrings.ContentLength, contentLength.ToString());
			nvResponse.Set(WebHelpers.HeaderStrings.Connection, KeepAlive ? WebHelpers.HeaderValues.Connection.KeepAlive : WebHelpers.HeaderValues.Connection.Closed);
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", statusCode, HttpWorkerRequest.GetStatusDescription(statusCode));
			foreach (string name in nvResponse.Keys)
			{
				string[] vals = nvResponse.GetValues(name);
				if (null != vals)
					foreach (string val in vals)
						sb.AppendFormat("{0}: {1}\r\n", name, val);
			}
			sb.Append("\r\n");
			string s = sb.ToString();
			if (tsGeneral.TraceVerbose || ServentWebserver.Vs.TraceHeaders)
				WriteBlock(string.Format("outgoing response to {0}", RemoteMachineServiceIDReadable), s);
			byte[] ba = Raw.String2Buf(s);
			state = State.Sending;
			tcLastData = Environment.TickCount;
			bool bodyInline = !bodyFollows && bytesDesired > 0 && !(null != ri && ri.IsHead);
			// An inline body (Respond) is written right after the headers; its completion ends the
			// response, so the headers' completion must not.
			ss.Write(cpHeadersSent, new Stuff.Pair(this, bodyFollows ? (object)true : bodyInline ? null : (object)false), ba, 0, ba.Length, !bodyInline);
		}

		private static void HeadersSent_s(SocketSleeve.Return r)
		{
			Stuff.Pair p = (Stuff.Pair)r.UserData;
			ConnectionWebserver c = (ConnectionWebserver)p.a;
			if (!r.Success)
			{
				c.Close("Response headers could not be sent");
				return;
			}
			if (null == p.b)
				return;
			if ((bool)p.b)
				c.SendBodyNext();
			else
				c.ResponseComplete();
		}
		#endregion

		#region GIV
		/// <summary>
		/// Answers a push: connects to the requester, sends "GIV index:servent-id/name" and then
		/// serves the request that comes back on the same connection.
		/// </summary>
		public void ConnectToGiv(IPEndPoint ipep, Push push)
		{
			origin = Origin.Out;
			pushGiv = push;
			ipepRemote = ipep;
			state = State.Connecting;
			ss.Connect(cpGivConnect, this, ipep, Vs.TimeoutConnect);
		}

		private static void GivConnect_s(SocketSleeve.Return r)
		{
			ConnectionWebserver c = (ConnectionWebserver)r.UserData;
			if (r.Success)
				c.GivConnected();
			else
				c.Close("GIV connect failed");
		}

		protected void GivConnected()
		{
			try
			{
				FileSystem.IItem item = serventManager.fs.FindByIndex(null, pushGiv.FileIndex);
				if (null == item)
				{
					Close("Push for a file index not shared");
					return;
				}
				state = State.Negotiating;
				string giv = string.Format("GIV {0}:{1}/{2}\n\n", pushGiv.FileIndex, Raw.Buf2HexString(serventManager.ServentId), item.Name);
				byte[] ba = Raw.String2Buf(giv);
				ss.Write(cpGivSent, this, ba, 0, ba.Length, true);
			}
			catch (Exception e)
			{
				WriteException(e);
				Close("Exception while sending GIV");
			}
		}

		private static void GivSent_s(SocketSleeve.Return r)
		{
			ConnectionWebserver c = (ConnectionWebserver)r.UserData;
			if (!r.Success)
			{
				c.Close("GIV could not be sent");
				return;
			}
			c.stats.Increment(Strings.GivSent, 1);
			c.ReadRequest();
		}
		#endregion

		#region Download proxy
		/// <summary>
		/// The index names a file of a firewalled source whose hit this servent passed on as its
		/// own: a push goes to the Gnutella connection the hit came from, and the request waits
		/// for the source's GIV.
		/// </summary>
		protected void DownloadProxyCircuitStart(NameValueCollection nvResponse, int index, byte[] request)
		{
			int indexRemote;
			DownloadProxy.Item dpi = serventManager.downloadProxy.Find(index, out indexRemote);
			ConnectionGnutellaGnet g = null;
			if (null != dpi)
			{
				ServentGnutella sg = (ServentGnutella)serventManager.GetServent(typeof(ServentGnutella));
				if (null != sg)
					foreach (ConnectionGnutellaGnet c in sg.connections.ToList(typeof(ConnectionGnutellaGnet)))
						if (dpi.UserData is int && c.ID == (int)dpi.UserData && c.ActiveConnection)
						{
							g = c;
							break;
						}
			}
			if (null == g)
			{
				KeepAlive = false;
				RespondNoContent(nvResponse, 404, "Not Found", "The source of this file is no longer reachable.");
				return;
			}
			Push p = new Push();
			p.FileIndex = indexRemote;
			p.ServentId = dpi.ServentID;
			p.Addr = g.ServentAddress;
			p.Port = serventManager.LocalServerPortActual;
			bytesDesired = 0;
			bytesSent = 0;
			lock (downloadProxyInfo)
			{
				downloadProxyInfo.push = p;
				downloadProxyInfo.FileIndexProxy = index;
				downloadProxyInfo.request = request;
				downloadProxyInfo.WaitForGIV = true;
			}
			state = State.Active_Wait;
			g.SendData(p.GenerateHeader(null), p);
		}

		/// <summary>
		/// The source's GIV arrived on ssGiv: the waiting request goes to it, and from then on the
		/// two connections are relayed to each other.
		/// </summary>
		public void DownloadProxyCircuitConnect(SocketSleeve ssGiv)
		{
			lock (downloadProxyInfo)
			{
				if (!downloadProxyInfo.WaitForGIV || State.Closed == state)
				{
					ssGiv.Close();
					return;
				}
				downloadProxyInfo.WaitForGIV = false;
				downloadProxyInfo.ssGiv = ssGiv;
			}
			ssGiv.itrace = this;
			ssGiv.Name = "Download Proxy Source";
			state = State.Sending;
			tcLastData = Environment.TickCount;
			byte[] request = Raw.String2Buf(ProxyRequestToSource(Raw.Buf2String(downloadProxyInfo.request)));
			ssGiv.Write(cpCircuitRequestSent, this, request, 0, request.Length, true);
		}

		private static void CircuitRequestSent_s(SocketSleeve.Return r)
		{
			ConnectionWebserver c = (ConnectionWebserver)r.UserData;
			if (!r.Success)
			{
				c.Close("Download proxy source hung up");
				return;
			}
			SocketSleeve.ExtensionCord ec = new SocketSleeve.ExtensionCord(c.ss, c.downloadProxyInfo.ssGiv);
			ec.transformer = new SocketSleeve.ExtensionCord.Transformer(c.CircuitTransform);
			ec.ChitChat();
		}

		/// <summary>
		/// Requests on their way to the source name the source's own file index.
		/// </summary>
		protected string ProxyRequestToSource(string request)
		{
			return request.Replace(ProxyPath(downloadProxyInfo.FileIndexProxy), ProxyPath(downloadProxyInfo.push.FileIndex));
		}

		protected static string ProxyPath(int index)
		{
			return string.Format("/get/{0}/", index);
		}

		protected byte[] CircuitTransform(bool toA, byte[] buf)
		{
			tcLastData = Environment.TickCount;
			if (toA)
			{
				Interlocked.Add(ref ServentWebserver.bytesTransferred, buf.Length);
				ServentWebserver.tcTransfer = tcLastData;
				bytesSent += buf.Length;
				return buf;
			}
			string s = Raw.Buf2String(buf);
			if (s.IndexOf(ProxyPath(downloadProxyInfo.FileIndexProxy)) < 0)
				return buf;
			return Raw.String2Buf(ProxyRequestToSource(s));
		}

		/// <summary>
		/// The source did not answer the push in time.
		/// </summary>
		public void DownloadProxyCircuitCompleteKill()
		{
			lock (downloadProxyInfo)
			{
				if (!downloadProxyInfo.WaitForGIV)
					return;
				downloadProxyInfo.WaitForGIV = false;
			}
			KeepAlive = false;
			NameValueCollection nvResponse = new NameValueCollection();
			nvResponse.Add(WebHelpers.HeaderStrings.Server, serventManager.UserAgent);
			RespondNoContent(nvResponse, 503, "Service Unavailable", "The source of this file did not answer the push.");
		}
		#endregion

		#region Connection
		public override bool Close(string dbgmsg)
		{
			bool ret = base.Close(dbgmsg);
			if (ret)
			{
				if (null != queueItem)
				{
					ws.DownloadQueue.Remove(queueItem);
					queueItem = null;
				}
				ResponseEnded(dbgmsg);
				SocketSleeve ssGiv = downloadProxyInfo.ssGiv;
				if (null != ssGiv)
					ssGiv.Close();
			}
			return ret;
		}

		public override void Maintenance(MaintenanceFlags flags, int tc)
		{
			base.Maintenance(flags, tc);
			if (State.Sending == state && tc - tcLastData > Vs.TimeoutStalled)
				Close("Stalled");
		}

		public override TransferStats GetTransferStats()
		{
			return new TransferStats(bytesDesired, bytesSent, ss.datarateWrite.Rate);
		}

		public override string Message
		{
			get
			{
				if (null != queueItem)
					return "Upload " + queueItem.Message;
				if (null != downloadProxyInfo.ssGiv || downloadProxyInfo.WaitForGIV)
					return "Download proxy";
				FileSystem.IItem item = itemSending;
				if (null != item)
					return string.Format("Uploading: Content={0}", item.Name);
				if (null != ri)
					return string.Format("{0} {1}", ri.Verb, ri.Obj);
				return "";
			}
		}
		#endregion
	}
}
