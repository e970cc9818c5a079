/*
 * Remembers which connection each descriptor ID came from, along with optional user data. Entries
 * are kept in a cache sized 8192 and keyed by the ID's 64-bit fold, so IDs whose folds match share
 * one entry.
 */
using System;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Caching;

namespace QUANEVIK.Servent
{
	public class DescriptorIdList
		{
			private ICache c = null;

			public DescriptorIdList()	
				{
					c = new CacheBins(8192);
				}

			public Connection FindOriginator(byte [] DescriptorID)
				{
					object UserData;
					return FindOriginator(DescriptorID,out UserData);
				}

			public Connection FindOriginator(byte [] DescriptorID,out object UserData)
				{
					UserData = null;

					object o;
					c.Find(DescriptorId.GetHashCode(DescriptorID),out o);

					if (o == null)
						return null;
					
					Stuff.Pair p = (Stuff.Pair) o;

					UserData = p.b;

					// The weak reference lets a closed connection be collected; in that case null
					// is returned, though UserData is still handed back.
					WeakReference wr = (WeakReference) p.a;

					if (wr.IsAlive)
						return (Connection) wr.Target;
					else
						return null;
				}

			public void Add(byte [] DescriptorID,Connection Originator)
				{
					Add(DescriptorID,Originator,null);
				}

			public void Add(byte [] DescriptorID,Connection Originator,object UserData)
				{
					WeakReference wr = new WeakReference(Originator);

						c.Add(DescriptorId.GetHashCode(DescriptorID),new Stuff.Pair(wr,UserData));
				}
		}
}
