/*
 * Represents a Ping payload whose whole raw body is an extension block, since extensions start at
 * offset zero and the fixed part is empty. Create hands back one shared empty instance for null or
 * empty input and wraps any other bytes as given; extensions are parsed from the buffer when they
 * are read.
 */
using System.Text;
using System.Collections;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class Ping : Payload
	{
		protected enum Offsets
		{
			Extensions=0,
		};
	
		/// <summary>
		/// Every caller that asks for an extension-free ping gets this one object, so changing it
		/// would affect all of them.
		/// </summary>
		private static Ping InstanceNoExtensions_p=new Ping();


		public const int SpecLength=0;
		public static long TotalCreated;

		private Ping()
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			bRaw=Stuff.Ks.byteArrayEmpty;
		}
		public Ping(byte[] bRaw)
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			this.bRaw=bRaw;
		}
		
		
		public override DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.Ping;
		}
	
		public override string ToString()
		{
			StringBuilder sb=new StringBuilder();
			sb.Append("<Ping");

			if (Extensions.Count>0)
			{
				sb.Append(">\n");
				sb.Append(Format.Indent(QUANEVIK.Servent.Extensions.ExtensionBase.PrintMany(Extensions)));
				
				sb.Append("\n</Ping>");
			}
			else
				sb.Append(" />");
			return sb.ToString();
		}

		protected override ICollection ExtensionsGet()
		{
			if (bRaw.Length>0)
			{
				JBT.BufferOffset bo=new BufferOffset(bRaw);
				bo.Advance((int)Ping.Offsets.Extensions);

				return QUANEVIK.Servent.Extensions.ExtensionBase.LoadMany(bo, "Ping");
			}
			else
			{
				return Stuff.Ks.listEmpty;
			}
		}

		/// <summary>
		/// Null and zero-length input both map to the shared instance, so no new object is created
		/// or counted in TotalCreated.
		/// </summary>
		public static Ping Create(byte[] bRaw)
		{
			if (null==bRaw || 0==bRaw.Length)
				return InstanceNoExtensions();
			else
				return new Ping(bRaw);
		}
		
		public static Ping InstanceNoExtensions()
		{
			return Ping.InstanceNoExtensions_p;
		}
		
		/// <summary>
		/// Valid when there is no body at all, or when the body parses into at least one extension;
		/// a non-empty body that yields none fails.
		/// </summary>
		public override bool Validate()
		{
			return ((0==bRaw.Length) || (Extensions.Count>0));
		}
	}
}
