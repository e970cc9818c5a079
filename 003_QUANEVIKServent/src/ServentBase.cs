/*
 * Common base for servents that handles per-instance IDs, prefixed trace output, a child Stats
 * node, and an optional background "watermark" thread. A subclass that passes UsesWatermark gets a
 * thread that is created in the constructor and started by Run. That thread repeatedly calls the
 * overridable Watermark, and WatermarkTickle can wake it early. ToString builds an XML-like
 * element from ToStringAVPairs and ToStringChildNodes, which subclasses can extend. User agent,
 * vendor code and product version are static, so every servent shares them.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Resources;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent;
using QUANEVIK.Servent.Proxies;

namespace QUANEVIK.Servent
{
	public abstract class ServentBase: IServent, ITraceMini, IDisposable
	{
		public class Vs
		{
			public static TraceSwitch tsNetwork = new TraceSwitch("Swapper Network","");
			public static TraceSwitch tsGeneral = new TraceSwitch("Swapper General","");
			public static bool LogManyStats = false; // Second class log items
			public static bool AllowSelfLoops = false; // Primarily for testing
			static Vs()
			{
				tsGeneral.Level = TraceLevel.Warning;
				tsNetwork.Level = TraceLevel.Warning;
			}
		}

		public class Timeouts
		{
			/// <summary>
			/// How often, in milliseconds, does the Watermark thread need to look at stuff?
			/// </summary>
			public static int WatermarkSleepNormal = 1000*5;

			/// <summary>
			/// There are some critical server-side activities that have to occur this often
			/// Queue-Position message updates is one of them.
			/// </summary>
			public static int WatermarkSleepMandatory = 1000;
		}

		public class IOStrings
		{
			/// <summary>
			/// For example, Create("Any", true) gives "Incoming Any's".
			/// </summary>
			public static string Create(object o, bool Incoming) => string.Format("{0} {1}'s",Incoming?"Incoming":"Outgoing",o);
			public static readonly string AnyIn = Create("Any",true);
			public static readonly string AnyOut = Create("Any",false);
			public static readonly string QueryIn = Create(DescriptorHeader.PayloadDescriptor.Query,true);
		}

		public static ResourceManager rGeneral = new ResourceManager("QUANEVIK.Servent.general",System.Reflection.Assembly.GetExecutingAssembly());
		static int s_ID = 0;
		/// <summary>
		/// Interlocked makes IDs unique across threads, so the first servent gets 1, the next 2,
		/// and so on.
		/// </summary>
		readonly int ID_p = System.Threading.Interlocked.Increment(ref s_ID);
		public int ID { get { return ID_p; } }

		public virtual string Name 
		{
			get{return string.Format("Serv#{0:G5} {1}",ID,this.GetType().ToString());}
		}

		readonly string TracePrefix;

		readonly Stats stats_p;
		public Stats stats	{get{return stats_p;}}

		public readonly DateTime dtCreated = DateTime.Now;
		public readonly int tcCreated = Environment.TickCount;

		protected DbgMutex m = new DbgMutex();
		public ServentManager serventManager;

		protected int WatermarkSleepNormal = Timeouts.WatermarkSleepNormal;
		protected int WatermarkSleepMandatory = Timeouts.WatermarkSleepMandatory;

		public readonly SimpleEvent ConnectionStateChangedEvent = new SimpleEvent();
		protected readonly Thread tWatermark = null;

		internal ConnectionList connections = new ConnectionList();

		public static readonly VendorList vendors;

		/// <summary>
		/// These statics back instance properties, so setting UserAgent on one servent changes it
		/// for all of them.
		/// </summary>
		public static string UserAgent_s = "Unknown";
		public static string VendorCode_s = "????";
		public static Version ProductVer_p = new Version();

		public int Watermark_Calls=0;

		/// <summary>
		/// used for Watermark thread that this Servent implements
		/// </summary>
		private AutoResetEvent evtWatermark = null;

		/// <summary>
		/// The vendor list is loaded once, before any servent is constructed.
		/// </summary>
		static ServentBase()
		{
			vendors = new VendorList();
			vendors.Load();
		}

		/// <summary>
		/// The watermark thread is only created here. It does not start until Run, and it is a
		/// background thread, so it does not keep the process alive.
		/// </summary>
		public ServentBase(ServentManager serventManager,Stats statsParent, bool UsesWatermark)
		{
			TracePrefix = string.Format("Serv#{0:G5} ",ID);

			WriteLine(string.Format("{0} was constructed",this.GetType()));

			stats_p = new Stats(statsParent);

			this.serventManager = serventManager; // Bad circular reference?
			if (UsesWatermark)
			{
				evtWatermark = new AutoResetEvent(false);
				tWatermark = new Thread(new ThreadStart(WatermarkShim));
				tWatermark.Name = "Servent.Watermark." + ID;
				tWatermark.IsBackground = true;
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Disposal only triggers a full Save. It does not stop the watermark thread.
		/// </summary>
		public virtual void Dispose()
		{
			Save(true);
		}

		#endregion

		public virtual IList GetConnections(Type type)
		{
			return connections.ToList(type);
		}

		public virtual IList GetDiscoveredHosts()
		{
			return Stuff.Ks.listEmpty;
		}

		public virtual IList Search(int MinSpeed, string Criteria, ICollection Extensions)
		{
			return Stuff.Ks.listEmpty;
		}

		public virtual void Save(bool full)
		{
		}
		public override string ToString()
		{
			return ToString(false);
		}
		public virtual string ToStringAVPairs(bool verbose)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat( " ID=\"{0}\"",ID);
			sb.AppendFormat(" dtCreated=\"{0}\"",dtCreated);
			return sb.ToString();
		}
		public virtual string ToStringChildNodes(bool verbose)
		{
			if (verbose)
			{
				StringBuilder sb = new StringBuilder();
				if (stats.Count>0)
					sb.AppendFormat("{0}\n",stats);
				if (null != connections)
					sb.AppendFormat("{0}\n",connections.ToString(true));
				return sb.ToString();
			}
			else
				return "";
		}
		/// <summary>
		/// With no child text this gives a self-closing element such as &lt;Servent ID="1"
		/// dtCreated="..." /&gt;. Otherwise the children are indented between opening and closing
		/// tags.
		/// </summary>
		public virtual string ToString(bool verbose)
		{
			string childs = ToStringChildNodes(verbose);
			StringBuilder sb = new StringBuilder();
			sb.Append("<Servent");
			sb.Append(ToStringAVPairs(verbose));
			if (childs.Length > 0)
			{
				sb.Append(">\n");
				sb.Append(Format.Indent(childs));
				sb.Append("\n</Servent>");
			}
			else
				sb.Append(" />");
			return sb.ToString();
		}

		public string UserAgent
		{
			get{return UserAgent_s;}
			set{UserAgent_s=value;}
		}

		public virtual string VendorCode
		{
			get{return VendorCode_s;}
			set
			{
				// Values that are not exactly four characters are silently ignored.
				if (4==value.Length)
					VendorCode_s = value;
			}
		}
		public virtual Version ProductVer
		{
			get{return ProductVer_p;}
			set{ProductVer_p=value;}
		}

		public virtual bool IncomingConnection(bool check, Socket s, byte[] buf)
		{
			return false;
		}

		/// <summary>
		/// This throws for servents built without the watermark thread. Otherwise it signals the
		/// event that the thread waits on.
		/// </summary>
		public  void WatermarkTickle()
		{
			if (null == tWatermark)
				throw new System.InvalidOperationException(string.Format("{0} did not declare that it uses the watermark thread!",this.GetType()));
			this.evtWatermark.Set();
		}
		/// <summary>
		/// This loop never ends, and it lives as long as the background thread. An exception from
		/// Watermark is logged and the loop goes on to the next call.
		/// </summary>
		protected void WatermarkShim()
		{
			int total_ms=0;
			int i = 1;
			while(true)
			{
				int tc = Environment.TickCount;
				Watermark_Calls++;
				try 
				{
					Watermark();
				}
				catch(Exception e)
				{
					this.WriteException(e);
				}
				tc = Environment.TickCount-tc;
				total_ms+=tc;
				stats.Increment("Watermark " + ID +" calls",1,tc);
				stats.Increment("Watermark " + ID +"  ticks",tc,tc);
				// This is the running average over all calls, for example 30 ms in total over 3
				// calls gives 10.
				stats.Set("Watermark " + ID +"  ticks/call",total_ms/i);
				// Each cycle first sleeps the mandatory interval, about 1 s. It then clears the
				// event and waits up to the normal interval, about 5 s, for a tickle. A tickle
				// that arrives during the sleep is cleared by Reset, so only tickles during the
				// wait shorten the gap.
				Thread.Sleep(WatermarkSleepMandatory);
				this.evtWatermark.Reset();
				this.evtWatermark.WaitOne(WatermarkSleepNormal,false);
				i++;
			}
		}
		protected virtual void Watermark()
		{
		}
		public virtual void Run()
		{
			WriteLine(string.Format("{0} was run",this.GetType()));
			if (null != tWatermark)
				tWatermark.Start();
		}

		public void WriteBlock(string title, string s)
		{
			DebugMessages.WriteBlock(TracePrefix + title, s);
		}
		public void WriteLine(string s)
		{
			DebugMessages.WriteLine(TracePrefix + s);
		}

		public void WriteException(Exception ex, string s)
		{
			DebugMessages.WriteException(ex, TracePrefix + "\n" + s);
		}
		public void WriteException(Exception ex)
		{
			DebugMessages.WriteException(ex, TracePrefix);
		}

		public class LogMessage
		{
			public readonly string Message;
			public readonly DateTime dt = System.DateTime.Now;
			public LogMessage(string Message) { this.Message = Message;	}
		}
	}
}
