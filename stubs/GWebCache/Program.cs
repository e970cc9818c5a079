// A small working stand-in for a Gnutella web cache: starts WebCache on 127.0.0.1 at the port given as
// the first argument (default 8246) and logs each request with its answer until it is stopped.
using System;
using System.Threading;

namespace GWebCacheStandIn
{
	/// <summary>
	/// Console entry point: GWebCache.exe [port].
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : WebCache.DefaultPort;
			WebCache cache = new WebCache(port);
			cache.Start();
			Console.WriteLine("GWebCache stand-in at http://127.0.0.1:{0}/ (stop with Ctrl+C)", port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
