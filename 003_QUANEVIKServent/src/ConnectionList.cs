/*
 * Keeps a lock-guarded list of connections, hands out cached snapshots of it, counts members by
 * type and state, and drives their periodic maintenance. Every instance registers itself through a
 * weak reference in a static list. Once Run has started the background pump thread, that thread
 * wakes every PumpSleep milliseconds and calls Maintenance on each connection of each list still
 * alive. Snapshots are cached per type filter, and Add and Remove clear that cache, so readers
 * share one array or list until membership changes.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class ConnectionList
	{
		#region Connection Pump
		/// <summary>
		/// Milliseconds the pump sleeps after each sweep; with 300, a sweep starts roughly every
		/// 300 ms plus the time the sweep itself takes.
		/// </summary>
		public static int PumpSleep=300;

		private static ArrayList	ConnectionLists=ArrayList.Synchronized(new ArrayList());
		private static Thread		tPump=null;
		public static void Run()
		{
			// Only the first call starts a thread; later calls return at once.
			if (tPump!=null)
				return;
			tPump=new Thread(new ThreadStart(Pump));
			tPump.Name="ConnectionList Pump";
			tPump.IsBackground=true;
			tPump.Start();
		}

		/// <summary>
		/// Used as the cache key when no type filter is given, since a Hashtable key cannot be
		/// null; ToList2 treats it as all connections.
		/// </summary>
		static Type KeyTypeNull=typeof(int);

		public ConnectionList()
		{
			// Held weakly so the pump's registry does not keep an otherwise unused list alive.
			ConnectionLists.Add(new WeakReference(this));
		}

		ReaderWriterLock	rwl=new ReaderWriterLock();
		ArrayList			a=new ArrayList();
		readonly Hashtable ToListCache=new Hashtable();

		public IList ToList(Type type)
		{
			return ToList(type, false);
		}

		public IList ToList(bool Fresh)
		{
			return ToList(null, Fresh);
		}

		/// <summary>
		/// With Fresh false, a cached snapshot is returned if one exists; the same instance goes to
		/// every caller until Add or Remove clears the cache, so callers should not modify it.
		/// </summary>
		public IList ToList(Type type, bool Fresh)
		{
			if (type==null)
				type=KeyTypeNull;
			if (Fresh==false)
			{
				IList il=(IList)Stuff.HashTableFind(ToListCache, type, null);
				if (il!=null)
				{
					return il;
				}
			}
			return ToList2(type);
		}

		protected IList ToList2(Type type)
		{
			IList l=null;
			rwl.AcquireReaderLock(-1);
			try
			{
				// Unfiltered requests get a fixed-size Connection array; filtered ones get an
				// ArrayList of connections whose type is the given type or derives from it.
				if (type==null || type==KeyTypeNull)
				{
					l=new Connection[a.Count];
					a.CopyTo((Connection[])l, 0);
				}
				else
				{
					l=new ArrayList(a.Count);
					foreach(Object o in a)
					{
						Type ot=o.GetType();
						if (ot == type || ot.IsSubclassOf(type))
							l.Add(o);
					}
				}
				// The snapshot is stored under a writer lock obtained by upgrading the reader
				// lock, then downgraded so the outer finally can release the reader lock.
				LockCookie lc=rwl.UpgradeToWriterLock(-1);
				try
				{
					Stuff.HashTableAdd(ToListCache, type, l);
				}
				finally
				{
					rwl.DowngradeFromWriterLock(ref lc);
				}
			}
			finally
			{
				rwl.ReleaseReaderLock();
			}
			return l;
		}

		public int CountActive()
		{
			int ctype, caddr;
			CountType(Connection.Type.Any, Connection.State.Active, 0, out ctype, out caddr);
			return ctype;
		}

		public void CountActive(Connection c, out int ctype, out int caddr)
		{
			CountType(c.type, Connection.State.Active, c.RemoteMachineID, out ctype, out caddr);
		}

		public int CountType(Connection.Type type)
		{
			int ctype, caddr;
			// State is tested as a flag mask, so a connection counts when its state shares any bit
			// with StopWaitAck.
			CountType(type, Connection.State.StopWaitAck, 0, out ctype, out caddr);
			return ctype;
		}

		/// <summary>
		/// ctype counts connections of the given type (any type for Any) whose state shares a flag
		/// with the state mask (any state for Any); caddr counts those among them whose
		/// RemoteMachineID equals the given one.
		/// </summary>
		public void CountType(Connection.Type type, Connection.State state, int RemoteMachineID, out int ctype, out int caddr)
		{
			ctype=caddr=0;
			rwl.AcquireReaderLock(-1);
			try
			{
				foreach(Connection c in a)
				{
					// Type?
					if (c.type==type || Connection.Type.Any==type)
					{
						// State?
						if ((c.state & state)!=0 || Connection.State.Any==state)
						{
							ctype++;
							try
							{
								// A connection whose RemoteMachineID throws is still counted in
								// ctype but not in caddr.
								if (c.RemoteMachineID==RemoteMachineID)
									caddr++;
							}
							catch(Exception)
							{
							}
						}
					}
				}
			}
			finally
			{
				rwl.ReleaseReaderLock();
			}
		}

		public int Count
		{
			get
			{
				return a.Count;
			}
		}

		public void Add(Connection c)
		{
			rwl.AcquireWriterLock(-1);
			try
			{
				a.Add(c);
				ToListCache.Clear();
			}
			finally
			{
				rwl.ReleaseWriterLock();
			}
		}

		public void Remove(Connection c)
		{
			rwl.AcquireWriterLock(-1);
			try
			{
				a.Remove(c);
				ToListCache.Clear();
			}
			finally
			{
				rwl.ReleaseWriterLock();
			}
		}

        public Connection FindByRemoteMachineServiceID(int RemoteMachineServiceID)
		{
			Connection cReturn=null;
			// Scans under the exclusive writer lock and returns the first match, or null if none
			// matches or every comparison throws.
			rwl.AcquireWriterLock(-1);
			try
			{
				foreach(Connection c in a)
				{
					try
					{
                        if (RemoteMachineServiceID==c.RemoteMachineServiceID)
						{
							cReturn=c;
							break;
						}
					}
					catch(Exception)
					{
					}
				}
			}
			finally
			{
				rwl.ReleaseWriterLock();
			}
			return cReturn;
		}

		public override string ToString()
		{
			return ToString(false);
		}

		public string ToString(bool ShowConnections)
		{
			Stats s=new Stats(null);
			IList l=ToList(null);
			StringBuilder sb=new StringBuilder();
			sb.Append("<ConnectionList");
		    sb.AppendFormat(" Count=\"{0}\">\n", l.Count);
			foreach(Connection c in l)
			{
				s.Increment(String.Format("{0}", c.state), 1);
				if (ShowConnections==true)
					sb.AppendFormat("\t{0}\n", c.ToString(false));
			}
			// The per-state tally is appended only when the snapshot holds at least one
			// connection.
			if (s.Count>0)
				sb.Append(Format.Indent(s));
			sb.Append("\n</ConnectionList>");
			return sb.ToString();
		}
		#endregion

		#region Connection Pump Impl
		private static void Pump()
		{
			while(true)
			{
				try
				{
					int tc=Environment.TickCount;
					// TickCount is read once per sweep, so every connection in that sweep is given
					// the same tc.
					for(int i=ConnectionLists.Count-1; i>=0; i--)
					{
						WeakReference wr=(WeakReference)ConnectionLists[i];
						if (wr.IsAlive)
						{
							ConnectionList l=(ConnectionList)wr.Target;
							if (l!=null)
							{
								ICollection c=l.ToList(null);
								foreach(Connection cs in c)
								{
									try
									{
										// If Maintenance throws, the exception is logged and that
										// connection is closed; the sweep carries on with the next
										// one.
										cs.Maintenance(0, tc);
									}
									catch(Exception e)
									{
										DebugMessages.WriteException(e);
										cs.Close("Exception during pump");
									}
								}
							}
						}
					}
				}
				catch(Exception e)
				{
					// This outer catch keeps the pump thread looping after any other failure.
					DebugMessages.WriteException(e);
				}
				Thread.Sleep(PumpSleep);
			}
		}
		#endregion
	}
}
