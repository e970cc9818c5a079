/*
 * Serves as the abstract base for a servent's network connections. Each instance takes a
 * sequential ID, picks one of a shared pool of mutexes by that ID, and adds itself to its
 * connection list while it is being built. State changes go through the state property, which
 * stamps the time, notifies the owning ServentBase and can count remote header names. Close moves
 * to Closed, and only the first call removes the connection from the list and hands a CLog to the
 * manager. Maintenance runs on a caller-supplied tick count. ToString assembles an XML-like
 * element from overridable attribute and child-node parts.
 */
using QUANEVIK.ZALDETOR;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Web;
using System.Diagnostics;
using System.Threading;
using static QUANEVIK.ZALDETOR.Stuff;

namespace QUANEVIK.Servent
{
  public abstract class Connection : ITraceMini, IDisposable
  {
    public static TraceSwitch tsNetwork = ServentBase.Vs.tsNetwork;
    public static TraceSwitch tsGeneral = ServentBase.Vs.tsGeneral;


    /// <summary>
    /// One bit a state, in life-cycle order, so a mask of several states can be counted at once.
    /// </summary>
    public enum State : byte { NoInit = 0, Connecting = 1, Negotiating = 2, Active_Wait = 4, Active = 8, Receiving = 0x10, Sending = 0x20, Finishing = 0x40, Closed = 0x80, Any = 0xFF,
      /// <summary>
      /// These aliases share values with earlier members, so Enum.ToString on such a value may
      /// print either name.
      /// </summary>
      Unknown = NoInit, StopWaitAck = Finishing, Finished = Closed };
    public enum Origin { NoInit, Out, In }
    public enum Type { NoInit, Unknown, Gnutella, Upload, Download, Any }
    private static int s_ID = 0;
    public readonly int ID;
    protected readonly string TracePrefix;
    public readonly IServent ServentParent;
    public ConnectionList connections;
    public Stats stats;
    /// <summary>
    /// There are 19 mutexes for all connections, picked by ID % 19, so IDs 1 and 20 lock the same
    /// one.
    /// </summary>
    private static readonly DbgMutex[] ms = new DbgMutex[19];
    protected DbgMutex m_p;

    public readonly int tcCreated = Environment.TickCount;
    /// <summary>
    /// Int32.MaxValue means the suicide check in Maintenance never fires until something lowers
    /// this value.
    /// </summary>
    protected int tcSuicide = Int32.MaxValue;

    public readonly DateTime dtCreated = DateTime.Now;
    public Origin origin = Origin.NoInit;
    public Type type = Type.NoInit;

    protected int tcState = Environment.TickCount;
    State state_p = State.NoInit;

    public readonly Connection[] csThis;
    protected int MaintenanceCalls = 0;
    private int tcFlushTask = 0;
    private IPAddress LocalAddr_p = null;
    /// <summary>
    /// Starts empty rather than null, which lets the UserAgent setter accept only the first
    /// non-empty value.
    /// </summary>
    private string UserAgent_p = "";


    static Connection()
    {
      for (int i = 0; i < ms.Length; i++) ms[i] = new DbgMutex();
    }
    protected DbgMutex m { get { return m_p; } }
    public Connection(ServentBase servent) : this((IServent)servent, servent.connections, servent.stats) { }
    public Connection(IServent servent, ConnectionList connections, Stats stats)
    {
      // Interlocked keeps IDs unique across threads, and the first ID is 1.
      ID = Interlocked.Increment(ref s_ID);
      csThis = new Connection[1] { this };
      m_p = ms[ID % ms.Length];
      // For example, ID 42 gives the prefix "Conn#42 ".
      TracePrefix = "Conn#" + String.Format("{0:G5} ", ID);
      this.connections = connections;
      this.stats = stats;
      ServentParent = servent;
      servent.stats.Increment("Connection Objects Created");
      // The connection is registered here, before the body of any derived constructor has run.
      connections.Add(this);
    }
    /// <summary>
    /// The finalizer counts only when stats was assigned.
    /// </summary>
    ~Connection() { if (null != stats) stats.Increment("Connection Objects Destructed"); }

    public virtual string Message { get { return ""; } }




    [Flags]
    public enum MaintenanceFlags { KillLame = 0x1, };
    public virtual void Maintenance(MaintenanceFlags flags, int tc)
    {
      MaintenanceCalls++;
      // tcFlushTask starts at 0. A call with tc = 25000 flushes and stores 25000, and the next
      // flush waits until tc exceeds 35000.
      if (tc - tcFlushTask > 10000)
      {
        FlushTask();
        tcFlushTask = tc;
      }
      // Close returns false after the first time, so a later pass that is still past the deadline
      // does nothing more.
      if (tc > tcSuicide) Close("Suicide");
    }

    protected virtual void FlushTask()
    {
      stats.Increment("FlushTask");
    }
    public virtual TransferStats GetTransferStats() { return null; }

    public class TransferStats
    {
      public long BytesDesired;
      public long BytesProcessed;
      public long Rate;
      /// <summary>
      /// The result is a fraction, not a percentage: 250 of 1000 bytes gives 0.25. A BytesDesired
      /// of 0 yields NaN or infinity.
      /// </summary>
      public double Percent { get { return ((double)BytesProcessed) / BytesDesired; } }
      public TransferStats(long BytesDesired, long BytesProcessed, long Rate)
      {
        this.BytesDesired = BytesDesired;
        this.BytesProcessed = BytesProcessed;
        this.Rate = Rate;
      }
    }

    public virtual State state
    {
      get { return state_p; }
      set
      {
        // Assigning the current state again is a no-op, with no new timestamp and no event.
        if (value != state_p)
        {
          tcState = System.Environment.TickCount;
          state_p = value;
          // Only a ServentBase parent is notified; other IServent parents get no event.
          ServentBase sb = servent as ServentBase;
          if (null != sb) sb.ConnectionStateChangedEvent.NotifySimpleEvent(sb, this);

          if (ServentBase.Vs.LogManyStats)
            if (null != HeadersRemote)
              try
              {
                // Each remote header name is counted in the parent stats when the state becomes
                // Active or Active_Wait. Any exception is logged and swallowed so the state change
                // still holds.
                if (state_p == State.Active || state_p == State.Active_Wait) foreach (string s in HeadersRemote.Keys) stats.Parent.Increment("Header " + s, 1, tcState);
              }
              catch (Exception e)
              {
                DebugMessages.WriteException(e);
              }
        }
      }
    }


    public bool ActiveConnection
    {
      get { return State.Active == state; }
      // Setting false does not just change the state; it closes the connection.
      set { if (value) state = State.Active; else Close("someone set ActiveConnection=false"); }
    }


    public virtual bool Close(String dbgmsg)
    {
      State saveState = state;
      // State is set to Closed before the check, so a repeated Close sees Closed as the previous
      // state and returns false.
      state = State.Closed;

      if (State.Closed != saveState)
      {
        if (tsGeneral.TraceVerbose) WriteLine("Closed [" + this + "] because [" + dbgmsg + "].  Stats\n" + stats);
        stats.Increment("Closed> State:" + saveState + " Msg:" + dbgmsg);
        servent.stats.Increment("Connection Objects Closed");
        connections.Remove(this);
        CLog cl = new CLog(this, dbgmsg);
        serventManager.NewLog(cl);
        return true;
      }
      return false;
    }

    public class CLog : ServentBase.LogMessage
    {
      public readonly int cID;
      public readonly Connection.Type cType;
      public readonly string cRemoteMachineServiceIDReadable;
      public readonly WeakReference wrc;
      /// <summary>
      /// The constructor copies the ID, type and host text. Holding the connection only by weak
      /// reference lets it be collected, and ToString reports whether it is still alive.
      /// </summary>
      public CLog(Connection c, string Message) : base(Message) { cID = c.ID; cType = c.type; cRemoteMachineServiceIDReadable = c.RemoteMachineServiceIDReadable; wrc = new WeakReference(c); }
      public override string ToString() { StringBuilder sb = new StringBuilder(); sb.Append("<CLog "); sb.AppendFormat("Time=\"{0}\" ", dt); sb.AppendFormat("ID=\"{0}\" ", cID); sb.AppendFormat("Alive=\"{0}\" ", wrc.IsAlive); sb.AppendFormat("Type=\"{0}\" ", cType); sb.AppendFormat("Host=\"{0}\" ", cRemoteMachineServiceIDReadable); sb.AppendFormat("Message=\"{0}\" ", Message); sb.Append("/>"); return sb.ToString(); }
    }


    public virtual void Dispose() { }
    /// <summary>
    /// The address is reduced to its 64-bit hash, so distinct addresses can map to the same ID.
    /// </summary>
    public static int RemoteMachineIDFromAddr(long Addr) { return Addr.GetHashCode(); }

    public virtual IServent servent { get { return ServentParent; } }
    /// <summary>
    /// If the parent is neither a ServentManager nor a ServentBase, the cast throws
    /// InvalidCastException.
    /// </summary>
    public virtual ServentManager serventManager { get { return null != (ServentParent as ServentManager) ? (ServentManager)ServentParent : ((ServentBase)ServentParent).serventManager; } }
    public abstract int RemoteMachineID { get; }
    public abstract int RemoteMachineServiceID { get; }
    public abstract String RemoteMachineServiceIDReadable { get; }
    public virtual IPEndPoint RemoteHost { get { return SocketSleeve.Vs.ipepEmpty; } }
    public virtual NameValueCollection HeadersRemote { get { return null; } }

    protected IPAddress LocalAddr(SocketSleeve ss)
    {
      if (null == LocalAddr_p)
        try
        {
          IPEndPoint lh = ss.LocalHost;
          // An unspecified local address (value 0) is replaced by Ks.addrLocalHost. Only a
          // successful lookup is cached, so after an exception later calls try again.
          LocalAddr_p = 0 == lh.Address.Address ? Ks.addrLocalHost : lh.Address;
        }
        catch (Exception)
        {
          return SocketSleeve.Vs.ipepEmpty.Address;
        }
      return LocalAddr_p;
    }

    public virtual IPAddress ServentAddress { get { return serventManager.ServentAddress; } }

    public virtual string UserAgent
    {
      get { return UserAgent_p; }
      set
      {
        // The first non-empty value wins and is counted once in the parent stats; null, empty and
        // later values are ignored.
        if (null != value && 0 < value.Length && 0 == UserAgent_p.Length)
        {
          UserAgent_p = value;
          stats.Parent.Increment("User Agent: " + UserAgent_p);
        }
      }
    }

    public virtual String ToStringAVPairs(bool verbose)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat(" ID=\"{0}\"", ID);
      sb.AppendFormat(" ServentID=\"{0}\"", ServentParent.ID);
      sb.AppendFormat(" state=\"{0}\"", state);
      sb.AppendFormat(" origin=\"{0}\"", origin);
      sb.AppendFormat(" type=\"{0}\"", type);
      sb.AppendFormat(" tcCreated=\"{0}\"", tcCreated);
      sb.AppendFormat(" RemoteMachineServiceID=\"{0}\"", RemoteMachineServiceIDReadable);
      // UserAgent starts as an empty string, so an empty User-Agent attribute is written unless an
      // override returns null.
      if (null != UserAgent) sb.AppendFormat(" User-Agent=\"{0}\"", UserAgent);
      return sb.ToString();
    }
    public virtual String ToStringChildNodes(bool verbose)
    {
      StringBuilder sb = new StringBuilder();
      if (verbose)
      {
        NameValueCollection HeaderCollection = HeadersRemote;
        // The RemoteHeaders block appears only when verbose and at least one header exists.
        if ((null != HeaderCollection) && (0 < HeaderCollection.Count))
        {
          sb.Append("\t<RemoteHeaders>\n");
          sb.Append(Format.NameValueCollection(HeaderCollection, "\t\t<name=\"{0}\" val=\"{1}\"/>\n"));
          sb.Append("\t</RemoteHeaders>\n");
        }
        if (0 < stats.Count) { sb.Append(Format.Indent(stats)); sb.Append("\n"); }
      }
      return sb.ToString();
    }
    public virtual String ToString(bool verbose)
    {
      // Child nodes are built first so the code can choose between a self-closing element and an
      // open and close pair, for example "<Namespace.Class ID="3" ... />" when nothing is nested.
      String childNodes = ToStringChildNodes(verbose);
      StringBuilder sb = new StringBuilder();
      // GetType() gives the full runtime type name, so derived classes appear under their own
      // element name.
      sb.AppendFormat("<{0}", GetType());
      sb.Append(ToStringAVPairs(verbose));
      if (0 < childNodes.Length)
      { sb.Append(">\n"); sb.Append(Format.Indent(childNodes)); sb.AppendFormat("\n</{0}>", GetType()); }
      else
        sb.Append(" />");

      return sb.ToString();
    }

    public override string ToString()
    {
      // The default form is the non-verbose one, with attributes only.
      return ToString(false);
    }


    public void WriteBlock(String title, String s)
    {
      // Every trace helper adds TracePrefix so lines from different connections can be told apart.
      DebugMessages.WriteBlock(TracePrefix + title, s);
    }
    public void WriteLine(String s)
    {
      DebugMessages.WriteLine(TracePrefix + s);
    }
    public void WriteException(System.Exception ex, String s)
    {
      DebugMessages.WriteException(ex, TracePrefix + "\n" + s);
    }
    public void WriteException(Exception ex)
    {
      DebugMessages.WriteException(ex, TracePrefix);
    }
  }
}
