/*
 * Wraps a Push payload in a raw buffer laid out as a 16-byte servent id, a 4-byte file index, a
 * 4-byte address and a 2-byte port. Any bytes past offset 26 are parsed as extensions. Properties
 * read and write that buffer directly. The parameterless constructor gives a zeroed 26-byte body
 * to fill in, while the byte-array constructor makes its own copy of the received bytes.
 */
using System;
using System.Text;
using System.Collections;
using System.Net;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class Push : Payload
	{
		protected enum Offsets
		{
			ServentId=0, //16
			FileIndex=16, //4
			Addr=20, //4
			Port=24, //2
			Extensions=26
		}
		public static readonly int SpecLength=(int)Offsets.Extensions;
		public static long TotalCreated;

		public override string ToString()
		{
			StringBuilder sb=new StringBuilder();
			sb.Append("<Push");

			sb.AppendFormat(" Addr=\"{0}\" Port=\"{1}\"", Addr, Port);
			sb.AppendFormat(" FileIndex=\"{0}\"", FileIndex);
			sb.AppendFormat(" ServentId=\"{0}\"", Raw.Buf2HexString(ServentId));

			if (Extensions.Count>0)
			{
				sb.Append(">\n");
				sb.Append(Format.Indent(QUANEVIK.Servent.Extensions.ExtensionBase.PrintMany(Extensions)));
				
				sb.Append("\n</Push>");
			}
			else
				sb.Append(" />");
			return sb.ToString();
		}
		
		protected override ICollection ExtensionsGet()
		{
			if (bRaw.Length>(int)Push.Offsets.Extensions)
			{
				QUANEVIK.ZALDETOR.BufferOffset bo=new BufferOffset(bRaw);
				bo.Advance((int)Push.Offsets.Extensions);

				return QUANEVIK.Servent.Extensions.ExtensionBase.LoadMany(bo, "Push");
			}
			else
			{
				return Stuff.Ks.listEmpty;
			}
		}

		public override QUANEVIK.Servent.DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.Push;
		}

		public Push(byte[] bRaw)
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			// Because the bytes are copied, later changes to the caller's array do not reach this
			// payload.
			this.bRaw=new byte[bRaw.Length];
			bRaw.CopyTo(this.bRaw, (int)Push.Offsets.ServentId);
		}
		
		public Push()
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			bRaw=new byte[SpecLength];
		}
		
		/// <summary>
		/// The getter returns a fresh 16-byte copy, so editing the result leaves the payload
		/// unchanged.
		/// </summary>
		public byte[] ServentId
		{
			get
			{
				byte[] dest=new byte[16];
				Array.Copy(bRaw, 0, dest, 0, 16);
				return dest;
			}
			set
			{
				if (null==value || value.Length!=16)
				{
					throw(new System.ArgumentException("ServentId MUST be 16 bytes"));
				}
				// Overwrites the first 16 bytes of bRaw in place.
				value.CopyTo(bRaw, 0); //erase ServentId[], no alloc for setting thus
			}
		}

		/// <summary>
		/// Describes the id region by buffer, offset 0 and length 16, which is the form
		/// PushRouteTable hashes.
		/// </summary>
		public BufferOffset ServentIdBO
		{
			get
			{
				return new BufferOffset(bRaw, (int)Push.Offsets.ServentId, 16);
			}
		}

		public int FileIndex
		{
			get
			{
				int x=Raw.ReadInt32FromBuf(bRaw, (int)Push.Offsets.FileIndex);
				return x;
			}
			set
			{
				int d=value;
				Raw.WriteInt32ToBuf(bRaw, (int)Push.Offsets.FileIndex, d);
			}
		}

		private long AddrRaw
		{
			get
			{
				return (uint)Raw.ReadInt32FromBuf(bRaw, (int)Push.Offsets.Addr);
			}
			set
			{
				Raw.WriteInt32ToBuf(bRaw, (int)Push.Offsets.Addr, (int)value);
			}
		}
		
		public System.Net.IPAddress Addr
		{
			get
			{
				return new IPAddress(AddrRaw);
			}
			set
			{
				int addr=(int)value.Address;
				AddrRaw=addr;
			}
		}
		
		/// <summary>
		/// Stored in 16 bits: the setter truncates, so 65536 would be written as 0.
		/// </summary>
		public int Port
		{
			get
			{
				return (ushort)Raw.ReadUInt16FromBuf(bRaw, (int)Push.Offsets.Port);
			}
			set
			{
				Raw.WriteUInt16ToBuf(bRaw, (int)Push.Offsets.Port, (ushort)value);
			}
		}

		/// <summary>
		/// A new endpoint is built from Addr and Port on each call.
		/// </summary>
		public IPEndPoint ep
		{
			get
			{
				return new IPEndPoint(Addr, Port);
			}
		}
	}
}
