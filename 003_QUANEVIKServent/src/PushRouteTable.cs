/*
 * Remembers which connection a servent id was seen on, so that a Push for that id can be sent back
 * along the same connection. Routes go into a ring of four hash tables. When the table being
 * written grows past 6144 entries, writing moves on to the next table and clears it, which drops
 * the oldest generation. FindRoute checks the tables from newest to oldest and returns a
 * connection only if it is still listed and active.
 */
using System;
using System.Collections;

using System.Net.Sockets;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class PushRouteTable
	{
		public class Vs
		{
			public static int NumTables=4; //if we *have* to use more then four, rethink our plan
			public static int MaxTableLength=6*1024; // we kill old tables this long
		}
		
		private readonly Hashtable[] Tables;
		int WriteTable=0;

		private readonly QUANEVIK.ZALDETOR.Stats stats;
		private readonly ConnectionList connections;

		public PushRouteTable(QUANEVIK.ZALDETOR.Stats stats, ConnectionList connections)
		{
			Tables=new Hashtable[Vs.NumTables];
			for (int i=0; i<Tables.Length; i++)
			{
				Tables[i]=new Hashtable(Vs.MaxTableLength);
			}

			this.stats=stats;
			this.connections=connections;
		}

		public void AddRoute(QUANEVIK.Servent.Connection c, QUANEVIK.ZALDETOR.BufferOffset ServentId)
		{
			int hash=QUANEVIK.ZALDETOR.HashCodes.GetHashCode(ServentId.buffer, ServentId.offset, ServentId.size, true);

			// WriteTable only ever increases, so the modulo picks the current slot in the ring.
			Hashtable ht=Tables[WriteTable%Tables.Length];
			
			Stuff.HashTableSet(ht, hash, c.ID);
			
			// The slot after the current one holds the oldest routes, so clearing it before reuse
			// discards those first.
			if (ht.Count>Vs.MaxTableLength)
			{
				//we overflowed our length, so dump the entries and go on to the next table
				WriteTable++;
				try
				{
					stats.Increment("PushRouteTable: Recycled", 1);
					Tables[WriteTable%Tables.Length].Clear();
				}
				catch(Exception e)
				{}
			}
		}
		
		public Connection FindRoute(QUANEVIK.ZALDETOR.BufferOffset ServentId)
		{
			try
			{
				int hash=QUANEVIK.ZALDETOR.HashCodes.GetHashCode(ServentId.buffer, ServentId.offset, ServentId.size, true);

				for (int i=0; i<Tables.Length; i++)
				{
					//get the right table in reverse, but never a negative index
					int CurTableIndex=(WriteTable-i)%Tables.Length;
					// C# % keeps the sign of the left operand; for example, WriteTable 1 and i 2
					// give -1, which maps to slot 3.
					Hashtable CurTable=Tables[(CurTableIndex>=0) ? CurTableIndex : (Tables.Length + CurTableIndex)];
					
					int IDfound=(int)Stuff.HashTableFind(CurTable, hash, -1);
					// The first table that holds the hash decides the result; if that connection
					// is gone or inactive, null is returned without checking older tables.
					if (-1!=IDfound)
					{
						foreach (Connection c in connections.ToList(false))
						{
							if (c.ID==IDfound && c.ActiveConnection)
							{
								stats.Increment("PushRouteTable: Route Found", 1);
								return c;
							}
						}
						stats.Increment("PushRouteTable: Route Disconnected", 1);
						return null;
					}
				}
				
				stats.Increment("PushRouteTable: Route Missing", 1);
				return null;
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
			return null;
		}
	}
}
