/*
 * Abstract base for network message payloads that holds the raw bytes, builds descriptor headers
 * that point back at the payload, and exposes lazily built extensions. Construct is the factory.
 * It picks the concrete payload class from a header's descriptor type and passes it the raw bytes.
 * Validate walks the same Extensions collection that subclasses supply through ExtensionsGet.
 */
using System;
using System.Collections;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.Extensions;

namespace QUANEVIK.Servent
{
	public abstract class Payload
	{
		protected byte [] bRaw;
		public abstract DescriptorHeader.PayloadDescriptor GetDescriptor();
		public readonly int tcCreated = Environment.TickCount;
		protected ICollection Extensions_p=null;

		protected Payload() {}

		public virtual byte[] GetRawData() { return bRaw;}
		public int Length { get { return GetRawData().Length;} }

		public DescriptorHeader GenerateReturnHeader(DescriptorHeader dh)
		{
			DescriptorHeader h = new DescriptorHeader(dh.DescriptorIDBasePtr,this);
			// The reply TTL is one more than the larger of the incoming TTL and hop count, capped
			// at 255 before the byte cast. For example, TTL 3 with Hops 4 gives 5, and Hops 255
			// gives 255 rather than wrapping. Hops restarts at 0.
			h.TTL = (byte)System.Math.Min(255,1+Math.Max(dh.TTL,dh.Hops));
			h.Hops = 0;
			return h;
		}
		public DescriptorHeader GenerateHeader(byte[] DescriptorID,byte TTL)
		{
			DescriptorHeader h = new DescriptorHeader(DescriptorID,this);
			h.TTL = TTL;
			return h;
		}

		public DescriptorHeader GenerateHeader(byte[] DescriptorID) { return new DescriptorHeader(DescriptorID,this);}

		public DescriptorHeader GenerateHeader() { return new DescriptorHeader(null,this);}


		protected virtual ICollection ExtensionsGet() {return Stuff.Ks.listEmpty;}

		public ICollection Extensions 
		{
			get
			{
				// The first read calls ExtensionsGet and caches the result. Later reads return the
				// same collection, so a subclass's parsing runs only once per payload.
				if (null== Extensions_p) Extensions_p = ExtensionsGet();
				return Extensions_p;
			}
		}

		/// <summary>
		/// Any extension with zero TotalLength fails validation. So does any exception thrown while
		/// the extensions are being built or enumerated.
		/// </summary>
		public virtual bool Validate()
		{
			try
			{
				foreach (IExtension ext in this.Extensions)
				{
					if (0==ext.TotalLength)
						return false;
				}
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		public static Payload Construct(DescriptorHeader dh, byte [] bRaw)
		{
			Payload p = null;
			switch (dh.Type)
			{
				case DescriptorHeader.PayloadDescriptor.Ping: p = Ping.Create(bRaw); break;
				case DescriptorHeader.PayloadDescriptor.Pong: p = new Pong(bRaw); break;
				case DescriptorHeader.PayloadDescriptor.Route: p = new Route(bRaw); break;
				case DescriptorHeader.PayloadDescriptor.Query: p = new Query(bRaw); break;
				case DescriptorHeader.PayloadDescriptor.QueryHit: p = new QueryHit(bRaw); break;
			} 
			// For any descriptor type not listed in the switch, this returns null.
			return p;
		}	
	} // class
} // namespace
