using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GWebCacheStandIn;
using QUANEVIK.Servent;
using Xunit;

namespace QUANEVIK.Tests
{
	public class GWebCacheTests
	{
		[Fact]
		public void HostUpdatedAtTheWebCacheComesBackFromItsHostFile()
		{
			// Binds to port 0 to learn a free port, then frees it for the cache. Another process
			// could take it in between.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			string saved = Environment.CurrentDirectory;
			string dir = Path.Combine(Path.GetTempPath(), "GWebCacheTests" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			WebCache cache = new WebCache(port);
			cache.Start();
			try
			{
				// The user's copy of the cache list in the settings folder, as the program reads it.
				Environment.CurrentDirectory = dir;
				// One cache per line: the URL, then 0.
				File.WriteAllText(Path.Combine(dir, "GWebCacheServers.csv"), String.Format("http://127.0.0.1:{0}/, 0\r\n", port));
				GWebCache gwc = new GWebCache(ServentBase.rGeneral);

				gwc.BeginUpdate(IPAddress.Parse("127.0.0.1"), 6348, "QUAN", "1.0.0.0");
				// The update runs asynchronously; the loop polls the cache for up to 15 s.
				int tcStop = Environment.TickCount + 15000;
				while (cache.Hosts.Length == 0 && Environment.TickCount < tcStop)
					Thread.Sleep(50);
				Assert.Equal(new string[] { "127.0.0.1:6348" }, cache.Hosts);

				ICollection got = null;
				ManualResetEvent done = new ManualResetEvent(false);
				// True when a request was started. The callback arrives on another thread, hence
				// the event.
				Assert.True(gwc.BeginGetHosts(delegate(ICollection AddrPorts) { got = AddrPorts; done.Set(); }, IPAddress.Parse("127.0.0.1"), 6350, "QUAN", "1.0.0.0"));
				Assert.True(done.WaitOne(15000));
				Assert.Equal(new object[] { "127.0.0.1:6348" }, new ArrayList(got).ToArray());
			}
			finally
			{
				cache.Dispose();
				Environment.CurrentDirectory = saved;
				Directory.Delete(dir, true);
			}
		}
	}
}
