using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent;
using QUANEVIK.Servent.Proxies;

namespace QUANEVIK.Servent
{
	public class ServentWebserver : ServentBase
	{
		public class Vs
		{
			public const string Whitelist = "NonBlacklist";
			public static bool TraceHeaders = true;
			public static int KeepAliveNextRequestTicks = 10000;
			public static int RequestsInSessionMax = 32;
			public static bool KeepAliveTrace = false;
			public static bool NoNewUploadsWhileDownloading = true;
		}

		public class Limits
		{

			public static int UploadHighWater = 5;
			/// <summary>
			/// Per-address upload cap, never below 1. ConnectToGiv compares the per-address count
			/// against it.
			/// </summary>
			public static int UploadSingleAddress // Must be <= UploadHighWater
			{
				get{return UploadSingleAddress_p;}
				set{UploadSingleAddress_p = Math.Max(1,value);}
			}
			static int UploadSingleAddress_p = 2;

			public static int NonQueueSlots // Must be <= UploadHighWater
			{
				// Clamped so that QueueSlots can't go negative. For example, with 5 high water and
				// 1 non-queue slot there are 4 queue slots.
				get{return Math.Min(NonQueueSlots_p,UploadHighWater);}
				set{NonQueueSlots_p=value;}
			}
			static int NonQueueSlots_p = 1;

			public static int QueueSlots
			{
				get{return Math.Max(0,UploadHighWater-NonQueueSlots);}
			}
		}

		public bool ShareFilesAllowed = true;
		/// <summary>
		/// Sharing is active only when it is allowed and at least one upload slot exists.
		/// </summary>
		public bool ShareFilesActivated // Like a "Running" property
		{
			get{return ShareFilesAllowed && Limits.UploadHighWater>0;}
		}

		public DirectoryBrowser directoryBrowser;

		public readonly ActiveQueue DownloadQueue = new ActiveQueue();
		/// <summary>
		/// Upload log rotates through upload_{0}.csv in Logs\Upload under the current directory.
		/// The other values 131072, 8 and true are passed to RotatingFile as they stand.
		/// </summary>
		public QUANEVIK.ZALDETOR.RotatingFile log = new RotatingFile(Environment.CurrentDirectory + Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar + "Upload" + Path.DirectorySeparatorChar + "upload_{0}.csv",131072,8,true);

		public static long bytesTransferred = 0;
		public static int tcTransfer = 0;

		public readonly ArrayList Handlers = new ArrayList();

		public bool AllowDirectoryBrowsing = true;

		public ServentWebserver(ServentManager serventManager, Stats statsParent) : base(serventManager,statsParent, true)
		{
			// Built-in handlers are registered at construction, before Run.
			Handlers.Add(PushProxy.Vs.ServiceOffered);
			Handlers.Add(Thumbnail.Vs.ServiceOffered);
		}

		public override void Run()
		{
			try
			{
				base.Run();
				directoryBrowser = new DirectoryBrowser(this, serventManager.fs);
			}
			catch(Exception ex)
			{
				this.WriteException(ex);
				// The exception is logged here and then rethrown to the caller.
				throw ex;
			}
		}

		/// <summary>
		/// When check is true, this only reports whether the buffer starts like an HTTP request.
		/// When it is false, it also hands the socket to a new connection.
		/// </summary>
		public override bool IncomingConnection(bool check, Socket s, byte[] buf)
		{
			ConnectionWebserver handler;
			string bufAscii = Raw.Buf2String(buf,0,Math.Min(buf.Length,10),null);
			string [] verbs = Stuff.RegexMatches(bufAscii,rMethod,false);
			// Exactly one "word " match is required, and it must be a standard HTTP verb.
			if (1 == verbs.Length)
			{
				string verb = verbs[0];
				if (WebHelpers.VerbStrings.IsStandardVerb(verb))
				{
					if (!check)
					{
						handler = new ConnectionWebserver(this,s,stats);
						handler.state = Connection.State.Negotiating;
						handler.IncomingMethod(verb,buf);
					} // if
					return true;
				} // if
			} // else
			return false;
		}

		protected override void Watermark()
		{
			base.Watermark();
			int milli_now = Environment.TickCount;
			foreach(ConnectionWebserver c in connections.ToList(typeof(ConnectionWebserver)))
			{
				// Proxied downloads still waiting for a GIV past the GIV timeout are killed by age
				// since creation.
				if (c.downloadProxyInfo!=null && c.downloadProxyInfo.WaitForGIV)
					if (c.tcCreated + DownloadProxy.Timeouts.GIV < milli_now)
						c.DownloadProxyCircuitCompleteKill();
			}
		}

		public bool ConnectToGiv(IPEndPoint ipep,Push push)
		{
			bool ok = false;
			if (null!=push)
			{
				int i,j;
				// i counts all uploads that are sending or receiving, and j counts those to this
				// remote machine. Both limits must have room before a push is answered.
				connections.CountType(Connection.Type.Upload,Connection.State.Sending|Connection.State.Receiving,Connection.RemoteMachineIDFromAddr(ipep.Address.Address),out i,out j);
				if (j<Limits.UploadSingleAddress && i<Limits.UploadHighWater)
				{
					// Make a new outgoing connection
					ConnectionWebserver conn;
					conn = new ConnectionWebserver(this, null, stats);
					conn.ConnectToGiv(ipep,push);
					ok=true;
				}
			} // GIV entry found
			return ok;
		}

		static Regex rMethod = new Regex("(\\w+) ", RegexOptions.Compiled);

		#region HTTP Packet Generators
		public static string SimpleWebPage(string title, string message)
		{
			return string.Format(
@"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.0 Transitional//EN"">
<html>
<head>
<title>{0}</title>
<LINK REL=""STYLESHEET"" TYPE=""text/css"" HREF=""{2}"">
</head>
<body>
{1}
</body>
</html>"
				,title,message,ServentBase.rGeneral.GetString("URLDirectoryBrowseCSS"));
		}
		#endregion

		#region Request2FileHandler
		/// <summary>
		/// Go looks at an inbound request, maps it to a file name and responds with that file
		/// </summary>
		public class Request2FileHandler: IHandler
		{
			public string Name {get{return Name_p;}}
			protected string Name_p;
			public delegate string TranslateDelegate(WebHelpers.RequestInfo ri);
			protected TranslateDelegate td=null;

			public Request2FileHandler(string Name,TranslateDelegate td) : this(Name)
			{
				if (null == td) throw new ArgumentNullException("td");
				this.td = td;
			}
			protected Request2FileHandler(string Name)
			{
				this.Name_p = Name;
			}

			/// <summary>
			/// Returns false when no file maps to the request, so another handler may try.
			/// Otherwise it responds with the file and returns true.
			/// </summary>
			public virtual bool Go(ServentWebserver ws, ConnectionWebserver conn, WebHelpers.RequestInfo ri, NameValueCollection nvResponse)
			{
				string FileName = OnTranslate(ri);
				if(Stuff.StringHasNoData(FileName))
					return false;

				/* From http://lists.w3.org/Archives/Public/ietf-http-wg-old/1997JanApr/0067.html
				  The ETag response-header field value, an entity tag,
				  provides for an "opaque" cache validator.  This may allow more
				  reliable validation in situations where it is inconvenient to store
				  modification dates, where the one-second resolution of HTTP date
				  values is not sufficient, or where the origin server wishes to avoid
				  certain paradoxes that may arise from the use of modification dates.

				  The ETag response-header field has exactly the same semantics as the
				  Content-Location header field. That is, the ETag gives the entity-tag
				  for the entity returned in the message-body; Content-Location gives the
				  resource-location for the entity in the body.

				  E.g.,

				  Date: Mon, 10 Jan 1994  10:15:33 GMT
				  ETag: "4324ba817cb"

				  Hmm... I guess you can use Content-MD5 for a test, but not though-out.  So we use ETag for each unique URL.
				*/
				nvResponse.Add("ETag",string.Format("\"{0}\"",new LocalFileID(FileName).ID));
				conn.RespondItem(ri.Headers,nvResponse,new FileSystem.ItemLocal(null,FileName));
				return true;
			}

			protected virtual string OnTranslate(WebHelpers.RequestInfo ri)
			{
				if(null != td)
					return td(ri);
				return null;
			}
		}

		public class Uri2FileHandler: Request2FileHandler
		{
			/// <summary> This table maps URIs to a filename. </summary>
			public readonly Hashtable htFilenameByUri = new Hashtable();
			public Uri2FileHandler(string Name) : this(Name,null)
			{}

			public bool UriResStyle = false;
			public Uri2FileHandler(string Name,Hashtable ht) : base(Name)
			{
				td = new Request2FileHandler.TranslateDelegate(Translate);
				if (null != ht)
				{
					foreach(DictionaryEntry de in ht)
						htFilenameByUri[de.Key]=de.Value;
				}
			}

			/// <summary>
			/// Looks up the request path in htFilenameByUri. A null result means the request is not
			/// handled.
			/// </summary>
			string Translate(WebHelpers.RequestInfo ri)
			{
				string uri = ri.Obj;
				if(UriResStyle)
				{
					// This is a hack for UriRes, like http://host.example/foobar.txt?1
					foreach(DictionaryEntry de in ri.htParams)
					{
						if (null == de.Value)
						{
							uri = string.Format("{0}?{1}",uri,de.Key);
							break;
						}
					}
				}
				string FileName = (string) Stuff.HashTableFind(htFilenameByUri,uri,null);
				return FileName;
			}
		}
		#endregion

		public interface IHandler
		{
			string Name {get;}

			/// <summary>
			/// Go looks at an inbound request and calls the RespondXXX methods.
			/// conn may be null.
			/// </summary>
			bool Go(ServentWebserver ws, ConnectionWebserver conn, WebHelpers.RequestInfo ri, NameValueCollection nvResponse);
		}
	} // class
} // namespace
