/*
 * Adds SocketSleeve-based plumbing to Connection: the constructor wraps the socket in a
 * SocketSleeve, and closing, maintenance, remote-address properties and diagnostic output are
 * routed through it. When state is set to Active, a reverse DNS lookup of the remote address is
 * queued. Its static callback reaches the connection through a weak reference, stores the host
 * name and calls the ResolveRemoteHostCb2 hook for derived classes. The remote endpoint is read
 * live from the sleeve with a fallback to ipepRemote, and the machine-service ID derived from it
 * is fixed once the connection reaches Finishing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// Helper functions for derived classes that use SocketSleeve.
	/// </summary>
	public abstract class ConnectionSocketSleeve:Connection
	{
		public readonly SocketSleeve ss;

		public ConnectionSocketSleeve(IServent servent, ConnectionList connections, Stats stats, Socket s):base(servent, connections, stats)
		{
			ss=new SocketSleeve(s, this);
			m_p=ss.m;
		}

		/// <summary>
		/// The sleeve is closed only when the base close reports success; an
		/// ObjectDisposedException from it is ignored.
		/// </summary>
		public override bool Close(string dbgmsg)
		{
			if (base.Close(dbgmsg))
			{
				try
				{
					ss.Close();
				}
				catch(ObjectDisposedException)
				{
				}
				return true;
			}
			return false;
		}

		public override void Maintenance(MaintenanceFlags flags, int tc)
		{
			base.Maintenance(flags, tc);
			if (ss!=null)
				ss.Maintenance(tc);
		}

		protected bool RemoteMachineServiceIDFound=false;
		private int RemoteMachineServiceID_p=0;

		protected string RemoteHostName=null;
		public override string RemoteMachineServiceIDReadable
		{
			get
			{
				IPEndPoint ep=RemoteHost;
				// Falls back to the empty endpoint so formatting never dereferences null;
				// RemoteHostName stays null until reverse DNS completes.
				ep=ep==null?SocketSleeve.Vs.ipepEmpty:ep;
				return Format.Host(RemoteHostName, ep.Address.ToString(), ep.Port, false);
			}
		}

		public override int RemoteMachineID
		{
			get
			{
				return Connection.RemoteMachineIDFromAddr(RemoteHost.Address.Address);
			}
		}

		public override int RemoteMachineServiceID
		{
			get
			{
				// Recomputed from the current endpoint on each read until state reaches Finishing
				// or later; the value computed then is kept for all later reads.
				if (!RemoteMachineServiceIDFound)
				{
					RemoteMachineServiceID_p=MachineServiceID.IDFromIPEP(RemoteHost);
					if (state>=State.Finishing)
						RemoteMachineServiceIDFound=true;
				}
				return RemoteMachineServiceID_p;
			}
		}

		protected IPEndPoint ipepRemote=SocketSleeve.Vs.ipepEmpty;
		public override IPEndPoint RemoteHost
		{
			get
			{
				// If reading the endpoint from the sleeve throws, ipepRemote is returned instead.
				IPEndPoint ep=ipepRemote;
				try
				{
					ep=ss.RemoteHost;
				}
				catch(Exception)
				{
					ep=ipepRemote;
				}
				return ep;
			}
		}

		#region DNS Reversal
		protected static AsyncCallback resolveRemoteHostCb=new AsyncCallback(ResolveRemoteHostCb);

		protected static void ResolveRemoteHostCb(IAsyncResult ar)
		{
			if(ar.IsCompleted)
			{
				// Finish runs first, so the DNS queue is told the call ended even when the
				// connection is gone or EndResolve throws.
				InvokeQueueAsyncCall.Vs.iqacDns.Finish();
				WeakReference wr=(WeakReference)ar.AsyncState;
				try
				{
					// The weak reference lets a connection be collected while its lookup is
					// pending; in that case only a stat is counted.
					if (wr.IsAlive)
					{
						ConnectionSocketSleeve c=(ConnectionSocketSleeve)wr.Target;
						IPHostEntry iphe=Dns.EndResolve(ar);
						c.RemoteHostName=iphe.HostName;
						c.ResolveRemoteHostCb2();
						Stats.Vs.statsDebug.Increment("ResolveRemoteHostCb Connection ALIVE", 1);
					}
					else
					{
						Stats.Vs.statsDebug.Increment("ResolveRemoteHostCb Connection DEAD", 1);
					}
				}
				catch(Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}
		}

		protected virtual void ResolveRemoteHostCb2()
		{
		}
		#endregion
		
		override public Connection.State state
		{
			get
			{
				return base.state;
			}
			set
			{
				base.state=value;
				// Runs on each assignment of Active, so the lookup and the Active Connections stat
				// repeat if Active is set again.
				if (State.Active==state)
				{
					// Cache Value
					{
						IPEndPoint ep=ss.RemoteHost;
					}
					#region Reverse IP
					// Queued through the DNS call queue rather than started directly, with the
					// connection passed as a weak reference for the callback.
					InvokeQueueAsyncCall.Vs.iqacDns.QueueCall(null, typeof(Dns), "BeginResolve", RemoteHost.Address.ToString(), resolveRemoteHostCb, new WeakReference(this));
					#endregion
					if (Connection.tsGeneral.TraceVerbose)
						WriteLine(String.Format("{0} now Active", this));
					stats.Increment("Active Connections", 1);
				}
			}
		}

		public override string ToStringAVPairs(bool verbose)
		{
			System.Text.StringBuilder sb=new System.Text.StringBuilder();
			sb.Append(base.ToStringAVPairs(verbose));
			long rRate=ss.datarateRead.Rate;
			long wRate=ss.datarateWrite.Rate;
			// DataRate is added only when the read or write rate is nonzero, shown as a read/write
			// ratio in bytes per second.
			if (0!=rRate||0!=wRate)
			{
				sb.AppendFormat(
					" DataRate=\"{0}\"",
					Format.Ratio(Format.BytesPerSecond(rRate), Format.BytesPerSecond(wRate)));
			}
			return sb.ToString();
		}

		public override string ToStringChildNodes(bool verbose)
		{
			System.Text.StringBuilder sb=new System.Text.StringBuilder();
			sb.Append(base.ToStringChildNodes(verbose));
			// The sleeve's own dump is included only in verbose output.
			if (verbose)
			{
				sb.Append(Format.Indent(ss));
				sb.Append("\n");
			}
			return sb.ToString();
		}
	}
}
