using System;
using System.Text;
using System.Collections;
using System.Threading;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// A list of Pong payloads of bounded length that largely keeps MRU pongs.
	/// </summary>
	public class PongList
	{
		/// <summary>
		/// Lonely and LowWater are not used in this class; HighWater caps both the stack and the
		/// table.
		/// </summary>
		public class Limits
		{
			public static ushort Lonely=64;
			public static ushort LowWater=256;
			public static ushort HighWater=512;
		}
		
		public JBT.Stats stats=new JBT.Stats();

		private ReaderWriterLock rwl=new ReaderWriterLock();
		
		private Hashtable ht=new Hashtable((int)Limits.HighWater);
		private Stacky s=new Stacky((int)Limits.HighWater);
		
		public QUANEVIK.ZALDETOR.AddressMask am=new QUANEVIK.ZALDETOR.AddressMask();
		public QUANEVIK.ZALDETOR.AddressMask amBanned=null;

		protected Pong[] nopongs=new Pong[0];

		public PongList()
		{
			am.Masks.AddRange(QUANEVIK.ZALDETOR.AddressMask.NonRouteable);
			am.Masks.Add(new QUANEVIK.ZALDETOR.AddressMask.Item("127.0.0.1"));
		}

		public int Count //# of stored pongs
		{
			get
			{
				return s.Count;
			}
		}
		
		
		/// <summary>
		/// Returns the stored entry for this host, or the given pong unchanged if a mask rejects
		/// it. The table and stack must always hold the same pongs.
		/// </summary>
		public Pong FindOrAdd(Pong p)
		{
			Pong pInTable=null;

			int iID=p.MachineServiceID();
			long addr=p.AddrRaw;
			
			{
				//check if we're supposed to ignore
				System.Net.IPAddress item=am.IsHit(addr);
				if (null!=item)
				{
					stats.Increment(string.Format("Would not add host that hit ignore mask of {0}", item), 1);
					return p;
				}
			}

			if (null!=amBanned)
			{
				//check if we're supposed to not add because we're banned
				System.Net.IPAddress item=amBanned.IsHit(addr);
				if (null!=item)
				{
					stats.Increment(string.Format("Would not add host that hit banned mask of {0}", item), 1);
					return p;
				}
			}

			rwl.AcquireWriterLock(-1);
			try
			{
				if (ht.Contains(iID))
				{
					// we have this pong in our list and we want to merge new pongery with the old.
					pInTable=(Pong)ht[iID];
					pInTable.Merge(p);
				}
				else
				{
					//never had it before
					ht[iID]=p;
					pInTable=p;
					// The stack may push out its oldest pong when full; that pong must leave the
					// table too, or the two drift apart.
					p=(Pong)s.Push(p); //leave this part last!
					
					//check for push out
					if (null!=p)
					{
						//we pushed one out, erase it from our ht
						ht.Remove(p.MachineServiceID());
					}
				}
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
			
			// Released after the catch, so an exception inside does not leave the lock held.
			rwl.ReleaseWriterLock();

			return pInTable;
		}

		public IList FindAnyN(int n)
		{
			IList pongs=Stuff.Ks.listEmpty;
			
			rwl.AcquireReaderLock(-1);

			// -1 means all stored pongs; other values are capped at Count.
			n=Math.Min(n, s.Count);
			pongs = ((-1==n) ? s.List() : s.Peek(n));

			rwl.ReleaseReaderLock();

			return pongs;
		}
		
		
		/// <summary>
		/// Pops up to NumDesired pongs, most recent first, and removes each from both the stack and
		/// the table. Callers that want a pong kept must add it again.
		/// </summary>
		public Pong[] FindUnconnected(ConnectionList cl, int NumDesired, bool Best)
		{
			if (NumDesired==0 || s.Count==0)
				return nopongs;

			rwl.AcquireWriterLock(-1);
			
			Pong[] a=new Pong[Math.Min(NumDesired, s.Count)];
			for (int i=a.Length-1; i>=0; i--)
			{
				a[i]=(Pong)s.Pop();
				ht.Remove(a[i].MachineServiceID());
			}

			rwl.ReleaseWriterLock();
			
			return a;
		}

		public override string ToString()
		{
			StringBuilder sb=new StringBuilder();
			sb.Append("<PongList");

			sb.AppendFormat(" Count=\"{0}\"", ht.Count);
			
			sb.Append("/>");
			return sb.ToString();
		}
	}
}
