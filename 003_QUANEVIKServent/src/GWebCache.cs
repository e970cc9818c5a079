/*
 * Keeps a list of web cache servers loaded from a CSV file, ranks it by bias, and uses it over
 * HTTP to fetch peer addresses and new cache URLs. BeginGetHosts takes servers in list order. Each
 * request it queues downloads a host file, hands the parsed addresses to the caller's
 * CompletionProc, and, if any came back, chains a download of the server file, whose new URLs are
 * appended to the list. BeginUpdate separately sends an update request to one server, on a timer.
 * All downloads run through one InvokeQueueAsyncCall sized by Vs.MaxSimultaneous, and each request
 * chain ends in a Finish call.
 */
using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Resources;
using System.Text;
using System.Threading;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class GWebCache
	{
		public class Vs
		{
			/// <summary>
			/// Tuning values shared by all instances; stats is set as the parent of each instance's
			/// queue statistics.
			/// </summary>
			public static readonly Stats stats = new Stats();
			/// <summary>
			/// Caps: at most 20 host rows and 7 server rows are read per download, the stored list
			/// is trimmed to 768 entries, and 5 requests run at once.
			/// </summary>
			public static int MaxHostsPerCall = 20;
			public static int MaxServersPerCall = 7;
			public static int MaxServers = 768;
			public static int UpdatesAttemptsPerCall = 1;
			public static int MaxSimultaneous = 5;
			/// <summary>
			/// When set, discovered servers whose URL port is not 80 are counted as unusable and
			/// dropped.
			/// </summary>
			public static bool OnlyUseServersFromPort80 = true;
			public class Timeouts
			{
				/// <summary>
				/// Millisecond delays for UpdateNeeded: 300000 is five minutes after construction,
				/// and 1800000 is thirty minutes between later updates.
				/// </summary>
				public static int UpdateInitial = 300000;
				public static int UpdateSubsequent = 1800000;
			}
		}
		/// <summary>
		/// Called once per host-file download with the parsed address:port strings, which may be
		/// empty.
		/// </summary>
		public delegate void CompletionProc(System.Collections.ICollection AddrPorts);
		const string Filename = @"GWebCacheServers.csv";
		protected readonly InvokeQueueAsyncCall iqac;
		#region Management
		ArrayList servers = new ArrayList();
		/// <summary>
		/// Position of the next server BeginGetHosts will try; the shown code only moves it
		/// forward, so each server is handed out once per instance.
		/// </summary>
		int serverindex = 0;
		private readonly string Filepath;
		public GWebCache(ResourceManager rm)
		{
			this.iqac = new InvokeQueueAsyncCall(Vs.MaxSimultaneous);
			this.iqac.stats.Parent = Vs.stats;
			this.cbServerFile = new AsyncCallback(this.ServerFileCallback);
			this.cbHostFile = new AsyncCallback(this.HostFileCallback);
			this.wcGo = new WaitCallback(this.Go);
			this.wcUpdate = new WaitCallback(this.Update);
			this.cbUpdate = new AsyncCallback(this.UpdateCallback);

			// The list lives in the current working directory, so its location depends on where
			// the process is started.
			Filepath = Stuff.ConcatPaths(Environment.CurrentDirectory, Filename);
			byte[] bResourcedCSV = (byte[])ServentBase.rGeneral.GetObject(Filename);
			byte[] bFilesCSV = Stuff.FileReadOrCreate(Filepath, true, bResourcedCSV);
			string sFilesCSV = Raw.Buf2String(bFilesCSV);
			// Groups rows by bias; each key reads back as a list of the servers stored under it.
			HashtableDuplicateIndex hdi = new HashtableDuplicateIndex();
			foreach (IList il in CSV.ParseText(sFilesCSV))
			{
				ServerItem si;
				// A row whose URL or bias cannot be read is skipped rather than failing the whole
				// load.
				try
				{
					si = new ServerItem((string)il[0]);
					if (il.Count > 1) si.Bias = (int)Stuff.ParseInt32((string)il[1], 0);
					hdi[si.Bias] = si;
				}
				catch (Exception)
				{
					continue;
				}
			}
			// Keys are sorted ascending and walked from the end, so higher bias comes first; for
			// biases 5, 0, 5 the two bias-5 servers are added in shuffled order, then the bias-0
			// one.
			ArrayList alK = new ArrayList(hdi.Keys);
			alK.Sort();
			for (int i = alK.Count - 1; i >= 0; i--)
			{
				object obj = alK[i];
				IList ils = (IList)hdi[obj];
				Stuff.ShuffleList(ils, Stuff.random);
				this.servers.AddRange(ils);
			}
			// Trimming drops the lowest-bias tail, and the file is rewritten only in that case.
			if (this.servers.Count > Vs.MaxServers)
			{
				this.servers.RemoveRange(Vs.MaxServers, this.servers.Count - Vs.MaxServers);
				Save();
			}
		}
		/// <summary>
		/// Writes one "BaseURL, Bias" line per server, the same two columns the constructor reads
		/// back; errors are logged, and the stream is closed either way.
		/// </summary>
		public void Save()
		{
			Stream wr = null;
			try
			{
				File.Delete(Filepath);
				wr = File.Create(Filepath);
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < this.servers.Count; i++)
				{
					ServerItem si = (ServerItem)this.servers[i];
					sb.AppendFormat("{0}, {1}\r\n", si.BaseURL, si.Bias);
				}
				byte[] buf = Raw.String2Buf(sb.ToString());
				wr.Write(buf, 0, buf.Length);
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
			if (wr != null) wr.Close();
		}
		/// <summary>
		/// Exact, case-sensitive string match over the whole list; ServerFileCallback holds the
		/// lock on servers around it.
		/// </summary>
		private bool ContainsServer(string BaseURL)
		{
			for (int i = 0; i < this.servers.Count; i++)
			{
				if (((ServerItem)this.servers[i]).BaseURL == BaseURL) return true;
			}
			return false;
		}
		#endregion
		#region Get
		protected static void AddArgNameValuePair(ArrayList a, string name, object val)
		{
			string ssp = String.Format("{0}={1}", System.Web.HttpUtility.UrlEncode(name), System.Web.HttpUtility.UrlEncode(val.ToString()));
			a.Add(ssp);
		}

		/// <summary>
		/// Builds baseURL?args: Req=1 when Req is given, ip as host:port only when both port and
		/// address are nonzero, client always, and version only when nonempty. With Req null the
		/// result is the plain update request.
		/// </summary>
		protected string CreateURL(string baseURL, IPAddress LocalHost, int LocalPort, string VendorCode, string Version, string Req)
		{
			ArrayList alArgs = new ArrayList();
			if (Req != null) AddArgNameValuePair(alArgs, Req, 1);
			if (LocalPort != 0 && LocalHost.Address != 0) AddArgNameValuePair(alArgs, "ip", JBT.Format.Host(LocalHost.ToString(), LocalPort));
			AddArgNameValuePair(alArgs, "client", VendorCode);
			if (Version.Length > 0) AddArgNameValuePair(alArgs, "version", Version);
			string url = String.Format("{0}?{1}", baseURL, JBT.Format.List(alArgs, "&"));
			return url;
		}
		protected readonly WaitCallback wcUpdate;
		private readonly AsyncCallback cbUpdate;
		/// <summary>
		/// TickCount-based deadline; UpdateNeeded turns true once it passes.
		/// </summary>
		private int tcUpdateNext = Environment.TickCount + GWebCache.Vs.Timeouts.UpdateInitial;
		public bool UpdateNeeded
		{
			get
			{
				return Environment.TickCount > tcUpdateNext;
			}
		}
		/// <summary>
		/// The deadline is pushed forward first, so even with no servers the next attempt waits a
		/// full UpdateSubsequent period.
		/// </summary>
		public void BeginUpdate(IPAddress LocalHost, int LocalPort, string VendorCode, string Version)
		{
			this.tcUpdateNext = Environment.TickCount + Vs.Timeouts.UpdateSubsequent;
			if (this.servers.Count == 0) return;
			ArrayList alS;
			// Sorts a copy taken under the lock, so additions from ServerFileCallback don't
			// disturb the sort.
			lock (this.servers) alS = new ArrayList(this.servers);
			alS.Sort(ServerItemUpdatabilityComparer.Comparer());
			// With UpdatesAttemptsPerCall at 1, only the front of the sorted copy is considered.
			int cnt = Math.Min(alS.Count, Vs.UpdatesAttemptsPerCall);
			for (int i = 0; i < cnt; i++)
			{
				ServerItem si = (ServerItem)alS[i];
				// The comparer orders by UpdateAttempted first, so an already-tried item here ends
				// the loop; one whose host-file get was tried and failed ends the whole call.
				if (si.UpdateAttempted) break;
				if (!si.GetSuccessful && si.GetAttempted) return;
				string baseURL = si.BaseURL;
				// Set before queuing, so the check above sees it on later calls while this request
				// is still in flight.
				si.UpdateAttempted = true;
				Args a = (GWebCache.Args)(new Args(CreateURL(baseURL, LocalHost, LocalPort, VendorCode, Version, "hostfile"), CreateURL(baseURL, LocalHost, LocalPort, VendorCode, Version, "urlfile"), CreateURL(baseURL, LocalHost, LocalPort, VendorCode, Version, null), null, si));
				this.iqac.QueueUserWorkItem(this.wcUpdate, a, false);
			}
		}
		protected void Update(object state)
		{
			iqac.stats.Increment("UpdateCallback Started", 1);
			GWebCache.Args a = (GWebCache.Args)state;
			JBT.DownloadURL.Begin(cbUpdate, a.UpdateURL, a);
		}
		/// <summary>
		/// Only the status code is recorded; download errors are swallowed so that Finish still
		/// runs.
		/// </summary>
		private void UpdateCallback(IAsyncResult ar)
		{
			iqac.stats.Increment("UpdateCallback Seen", 1);
			try
			{
				JBT.DownloadURL.Result dr = JBT.DownloadURL.End(ar, false);
				iqac.stats.Increment(String.Format("UpdateCallback StatusCode = {0}", dr.StatusCode), 1);
			}
			catch (Exception)
			{
			}
			iqac.Finish();
		}

		#region Get Hosts
		protected readonly WaitCallback wcGo;
		private readonly AsyncCallback cbHostFile;
		private readonly AsyncCallback cbServerFile;
		/// <summary>
		/// Returns false once the index has passed the end of the list; otherwise it queues one
		/// host-file request and returns true. A server whose request throws while being queued is
		/// skipped, and the next one is tried.
		/// </summary>
		public bool BeginGetHosts(CompletionProc cp, IPAddress LocalHost, int LocalPort, string VendorCode, string Version)
		{
			do
			{
				if (this.serverindex >= this.servers.Count) return false;
				try
				{
					ServerItem si;
					// Increment returns the new value, so subtracting one claims the current index
					// and advances it in one step.
					lock (this.servers) si = (ServerItem)this.servers[Interlocked.Increment(ref this.serverindex) - 1];
					BeginGetHosts(cp, si, LocalHost, LocalPort, VendorCode, Version);
					break;
				}
				catch (Exception)
				{
				}
			} while (true);
			return true;
		}
		protected void BeginGetHosts(CompletionProc cp, ServerItem si, IPAddress LocalHost, int LocalPort, string VendorCode, string Version)
		{
			string baseURL = si.BaseURL;
			GWebCache.Args a = (GWebCache.Args)(new Args(CreateURL(baseURL, LocalHost, LocalPort, VendorCode, Version, "hostfile"), CreateURL(baseURL, LocalHost, LocalPort, VendorCode, Version, "urlfile"), CreateURL(baseURL, LocalHost, LocalPort, VendorCode, Version, null), cp, si));
			this.iqac.QueueUserWorkItem(this.wcGo, a, false);
		}
		private class Args
		{
			public readonly string HostFileURL;
			public readonly string ServerFileURL;
			public readonly string UpdateURL;

			public readonly CompletionProc cp;
			public readonly ServerItem si;
			public Args(string HostFileURL, string ServerFileURL, string UpdateURL, CompletionProc cp, ServerItem si)
			{
				this.HostFileURL = HostFileURL;
				this.ServerFileURL = ServerFileURL;
				this.UpdateURL = UpdateURL;

				this.cp = cp;
				this.si = si;
			}
		}

		/// <summary>
		/// Worker step queued by BeginGetHosts; the reply arrives in HostFileCallback.
		/// </summary>
		protected void Go(object state)
		{
			iqac.stats.Increment("HostFileCallback Started", 1);
			GWebCache.Args a = (GWebCache.Args)state;
			JBT.DownloadURL.Begin(cbHostFile, a.HostFileURL, a);
		}
		private void HostFileCallback(IAsyncResult ar)
		{
			iqac.stats.Increment("HostFileCallback Seen", 1);

			GWebCache.Args a = null;
			ArrayList al = new ArrayList();
			try
			{
				JBT.DownloadURL.Result dr = JBT.DownloadURL.End(ar);
				a = (GWebCache.Args)dr.state;
				if (dr.DownloadSuccessful)
				{
					IList il = CSV.ParseText(dr.ContentsAsString);
					// Reads at most the first MaxHostsPerCall rows, walking backwards; with 30
					// rows, that is rows 19 down to 0.
					for (int i = Math.Min(Vs.MaxHostsPerCall, (il.Count)) - 1; i >= 0; i--)
					{
						IList s = (IList)il[i];
						// Each row must be one field with at most one colon; any bad row throws,
						// and the catch empties the whole result.
						if (s.Count != 1) throw new Exception("Parse Error");
						string s0 = (string)s[0];
						if (s0.IndexOf(":") != s0.LastIndexOf(":")) throw new Exception("Parse Error");
						al.Add(s[0]);
					}
				}
			}
			catch (Exception ex)
			{
				QUANEVIK.ZALDETOR.DebugMessages.WriteException(ex);
				al.Clear();
			}
			try
			{
				// The caller is called even when nothing was parsed; its exceptions are ignored.
				a.cp(al);
				iqac.stats.Increment("AddrPorts", al.Count);
			}
			catch(Exception)
			{
			}
			// With no addresses the chain ends here; otherwise the server-file download continues
			// it, and ServerFileCallback calls Finish.
			if (al.Count == 0 || a == null)
			{
				iqac.stats.Increment("HostFileCallback Empty", 1);
				iqac.Finish();
			}
			else
			{
				iqac.stats.Increment("HostFileCallback Productive", 1);
				a.si.GetSuccessful = true;
				JBT.DownloadURL.Begin(cbServerFile, a.ServerFileURL, a);
			}
			// Read together with GetSuccessful by the comparer: attempted but not successful marks
			// a get that came back empty or failed.
			if (a != null) a.si.GetAttempted = true;
		}
		private void ServerFileCallback(IAsyncResult ar)
		{
			iqac.stats.Increment("ServerFileCallback Seen", 1);
			try
			{
				JBT.DownloadURL.Result dr = JBT.DownloadURL.End(ar);
				ArrayList al = new ArrayList();
				IList il = CSV.ParseText(dr.ContentsAsString);
				for (int i = Math.Min(Vs.MaxServersPerCall, (il.Count)) - 1; i >= 0; i--)
				{
					IList s = (IList)il[i];
					if (s.Count != 1) throw new Exception("Parse Error");
					string server = (string)s[0];
					int iHaveDot = server.IndexOf(".");
					int iHaveColon = server.IndexOf(":");
					if (iHaveDot > -1 && iHaveColon > -1 && iHaveDot < iHaveColon) server = "http://" + server;
					Uri u = new Uri(server);
					if (!Vs.OnlyUseServersFromPort80 || u.Port == 80) al.Add(server);
					else iqac.stats.Increment("NewServers Unusable", 1);
				}
				int cntNewServers = 0;
				// New URLs are appended under the lock, so BeginGetHosts reaches them after the
				// existing ones; nothing is saved here.
				lock (this.servers) foreach (string s in al)
				{
					if (ContainsServer(s)) continue;
					servers.Add(new ServerItem(s));
					cntNewServers++;
				}
				iqac.stats.Increment("NewServers", cntNewServers);
			}
			catch (Exception ex)
			{
				QUANEVIK.ZALDETOR.DebugMessages.WriteException(ex);
			}
			iqac.Finish();
			DebugMessages.WriteBlock("GWC STATS", iqac.stats);
		}
		#endregion
		#endregion
		#region Inner classes
		/// <summary>
		/// Per-server state. Bias comes from the CSV, and the three flags drive the ordering used
		/// by BeginUpdate.
		/// </summary>
		protected class ServerItem
		{
			public string BaseURL;
			public bool GetAttempted;
			public bool GetSuccessful;
			public bool UpdateAttempted;
			public int Bias;
			public ServerItem(string BaseURL)
			{
				this.BaseURL = BaseURL;
			}
			public override string ToString()
			{
				return this.BaseURL;
			}
		}
		/// <summary>
		/// Orders by UpdateAttempted, then by whether a host-file get was tried and failed; the
		/// single instance is created on first use and reused.
		/// </summary>
		protected class ServerItemUpdatabilityComparer : IComparer
		{
			private static IComparer s_c;
			public static IComparer Comparer()
			{
				if (s_c == null) s_c = new ServerItemUpdatabilityComparer();
				return s_c;
			}
			public int Compare(object o1, object o2)
			{
				ServerItem si1 = (ServerItem)o1;
				ServerItem si2 = (ServerItem)o2;
				int i = QUANEVIK.ZALDETOR.Stuff.Compare(si1.UpdateAttempted, si2.UpdateAttempted);
				if (i == 0) i = QUANEVIK.ZALDETOR.Stuff.Compare(!si1.GetSuccessful && si1.GetAttempted, !si2.GetSuccessful && si2.GetAttempted);
				return i;
			}
		}
		#endregion
	}
}
