// A small working stand-in for a Gnutella web cache (GWebCache, protocol 1; no web cache can be reached
// here). It listens on http://127.0.0.1:<port>/ and keeps in memory the hosts it is told: "?ip=addr:port"
// adds one, answered with "OK". "?hostfile=1" lists them, one per line, newest first, in the plain text
// QUANEVIK.Servent.GWebCache parses; "?urlfile=1" lists no other web caches.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace GWebCacheStandIn
{
	/// <summary>
	/// The web cache: an HttpListener on 127.0.0.1 and the hosts it was told.
	/// </summary>
	public class WebCache : IDisposable
	{
		public const int DefaultPort = 8246;
		public readonly int Port;
		readonly HttpListener listener = new HttpListener();
		readonly ArrayList hosts = new ArrayList();

		public WebCache(int Port)
		{
			this.Port = Port;
			listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", Port));
		}

		public void Start()
		{
			listener.Start();
			listener.BeginGetContext(new AsyncCallback(GotContext), null);
		}

		public void Dispose()
		{
			listener.Close();
		}

		/// <summary>
		/// The hosts it was told, newest first.
		/// </summary>
		public string[] Hosts
		{
			get
			{
				lock (this)
					return (string[])hosts.ToArray(typeof(string));
			}
		}

		void GotContext(IAsyncResult ar)
		{
			HttpListenerContext ctx;
			try
			{
				ctx = listener.EndGetContext(ar);
			}
			catch (Exception)
			{
				return; // closed
			}
			listener.BeginGetContext(new AsyncCallback(GotContext), null);
			string answer = Answer(ctx.Request.QueryString);
			Console.WriteLine("{0} {1} -> {2}", ctx.Request.RemoteEndPoint, ctx.Request.RawUrl, answer.Length == 0 ? "(nothing)" : answer.Replace("\r\n", " | "));
			byte[] buf = Encoding.ASCII.GetBytes(answer);
			ctx.Response.ContentType = "text/plain";
			ctx.Response.ContentLength64 = buf.Length;
			ctx.Response.OutputStream.Write(buf, 0, buf.Length);
			ctx.Response.Close();
		}

		/// <summary>
		/// A request names one job: hostfile, urlfile, or an update with ip.
		/// </summary>
		string Answer(NameValueCollection q)
		{
			if ("1" == q["hostfile"])
				return Lines(hosts);
			if ("1" == q["urlfile"])
				return "";
			string ip = q["ip"];
			if (null == ip)
				return "ERROR\r\n";
			// One line with a second colon (IPv6) would make clients drop the whole host file.
			if (!IsHostPort(ip))
				return "ERROR Invalid host\r\n";
			lock (this)
				AddNewest(hosts, ip);
			return "OK\r\n";
		}

		static bool IsHostPort(string s)
		{
			string[] parts = s.Split(':');
			IPAddress addr;
			int port;
			return 2 == parts.Length && IPAddress.TryParse(parts[0], out addr) && 4 == addr.GetAddressBytes().Length
				&& int.TryParse(parts[1], out port) && port > 0 && port < 65536;
		}

		static void AddNewest(ArrayList al, string s)
		{
			al.Remove(s);
			al.Insert(0, s);
		}

		string Lines(ArrayList al)
		{
			StringBuilder sb = new StringBuilder();
			lock (this)
				foreach (string s in al)
					sb.Append(s).Append("\r\n");
			return sb.ToString();
		}
	}
}
