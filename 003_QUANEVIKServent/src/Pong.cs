/*
 * Wraps a Pong payload as a raw byte buffer, with a 14-byte fixed part (port, address, shared file
 * count, shared kilobytes) followed by optional extensions. Every property reads or writes that
 * buffer in place. The object also keeps local bookkeeping: connect attempts, successes,
 * last-touch tick, and the host-cache and real-pong flags. Merge combines this bookkeeping when
 * the same host turns up twice. MachineServiceID yields the key that identifies a host by address
 * and port.
 */
using System;
using System.Text;
using System.Collections;
using System.Net;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class Pong: Payload
	{
		/// <summary>
		/// Byte offsets into bRaw: Port takes 2 bytes, and Addr and the two counts take 4 bytes
		/// each.
		/// </summary>
		protected enum Offsets
		{
			Port=0,
			Addr=2,
			NumSharedFiles=6,
			NumSharedKBytes=10,
			Extensions=14,
		}
		
		public int tcConnectAttempt=0; // the time that the last connect attempt occurred
		public int ConnectAttempts=0;
		public int ConnectSuccesses=0;
		public int tcTouched=Environment.TickCount; // the last time that we've noted that this pong is alive

		public bool HostCache=false; //if true, this is a host cache instead of a pong
		public bool RealPong=false; //non-cache real pong!

		public const int SpecLength=(int)Offsets.Extensions;
		public static long TotalCreated;

		/// <summary>
		/// Built from received bytes, so it counts as a real pong; the given array is kept as the
		/// buffer.
		/// </summary>
		public Pong(byte[] bRaw)
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			this.bRaw=bRaw;
			RealPong=true;
		}
		
		public Pong(IPAddress addr, ushort Port, int NumSharedFiles, int NumSharedKBytes, BufferOffset boExtensions)
			: this(addr.Address, Port, NumSharedFiles, NumSharedKBytes, boExtensions)
		{}
		
		/// <summary>
		/// Allocates the fixed part plus room for the extension bytes and copies the extensions in
		/// first, then writes the header fields; a null boExtensions gives a bare 14-byte buffer.
		/// </summary>
		public Pong(long addr, ushort Port, int NumSharedFiles, int NumSharedKBytes, BufferOffset boExtensions)
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			bRaw=new byte[SpecLength + ((null==boExtensions) ? 0 : boExtensions.size)];
			if (null!=boExtensions)
				boExtensions.CopyTo(bRaw, SpecLength);
			
			RealPong=false;
			AddrRaw=addr;
			this.Port=Port;
			this.NumSharedFiles=NumSharedFiles;
			this.NumSharedKBytes=NumSharedKBytes;
		}

		protected override ICollection ExtensionsGet()
		{
			if (bRaw.Length>SpecLength)
			{
				QUANEVIK.ZALDETOR.BufferOffset bo=new BufferOffset(bRaw);
				bo.Advance(SpecLength);

				return QUANEVIK.Servent.Extensions.ExtensionBase.LoadMany(bo, "Pong");
			}
			else
			{
				return Stuff.Ks.listEmpty;
			}
		}
		
		public override string ToString()
		{
			StringBuilder sb=new StringBuilder();
			sb.Append("<Pong");

			sb.AppendFormat(" NumSharedFiles=\"{0}\" NumSharedKBytes=\"{1}\" ", NumSharedFiles, NumSharedKBytes);
			sb.AppendFormat(" Addr=\"{0}\" Port=\"{1}\"", Addr, Port);
			sb.AppendFormat(" ConnectAttempts=\"{0}\"", ConnectAttempts);
			sb.AppendFormat(" HostCache=\"{0}\"", HostCache);

			if (Extensions.Count>0)
			{
				sb.Append(">\n");
				sb.Append(Format.Indent(QUANEVIK.Servent.Extensions.ExtensionBase.PrintMany(Extensions)));
				
				sb.Append("\n</Pong>");
			}
			else
				sb.Append(" />");
			return sb.ToString();
		}

		public int NumSharedFiles
		{
			get
			{
				return Raw.ReadInt32FromBuf(bRaw, (int)Pong.Offsets.NumSharedFiles);
			}
			set
			{
				Raw.WriteInt32ToBuf(bRaw, (int)Pong.Offsets.NumSharedFiles, value);
			}
		}
		public int NumSharedKBytes
		{
			get
			{
				return Raw.ReadInt32FromBuf(bRaw, (int)Pong.Offsets.NumSharedKBytes);
			}
			set
			{
				Raw.WriteInt32ToBuf(bRaw, (int)Pong.Offsets.NumSharedKBytes, value);
			}
		}
		internal long AddrRaw
		{
			get
			{
				// Casting through uint keeps the result in 0..4294967295, so an address with the
				// top bit set does not turn into a negative long.
				return (uint)Raw.ReadInt32FromBuf(bRaw, (int)Pong.Offsets.Addr);
			}
			set
			{
				// Only the low 32 bits of the value are stored.
				Raw.WriteInt32ToBuf(bRaw, (int)Pong.Offsets.Addr, (int)value);
			}
		}
		public System.Net.IPAddress Addr
		{
			get
			{
				s_IPAddressCalls++;
				return new IPAddress(AddrRaw);
			}
			set
			{
				int addr=(int)value.Address;
				AddrRaw=addr;
			}
		}

		public static int s_IPAddressCalls=0;

		public override QUANEVIK.Servent.DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.Pong;
		}
		
		public ushort Port
		{
			get
			{
				return Raw.ReadUInt16FromBuf(bRaw, (int)Pong.Offsets.Port);
			}
			set
			{
				Raw.WriteUInt16ToBuf(bRaw, (int)Pong.Offsets.Port, value);
			}
		}

		public IPEndPoint ipep
		{
			get
			{
				return new IPEndPoint(AddrRaw, Port);
			}
		}
		
		public override bool Validate()
		{
			ushort ushPort=Port;
			return  ((0 != AddrRaw) &&
				(0 != ushPort) && // firewall me
				(0x50 != ushPort) && // block people from acting like they're a web server
				(0x3fffffff > NumSharedFiles) // protect my net from +FF, stupid near infinity sizes!
				);
		}
		
		/// <summary>
		/// Merging a pong into itself does nothing.
		/// </summary>
		public void Merge(Pong p)
		{
			if (this != p)
			{
				if (p.RealPong)
				{
					// Shared counts are taken from p only when p is a real pong that is newer than
					// this one, or when this one was synthesized; a synthesized entry absorbing
					// any real pong takes its counts.
					if (p.tcCreated > tcCreated || !RealPong)
					{
						NumSharedFiles=p.NumSharedFiles;
						NumSharedKBytes=p.NumSharedKBytes;
						RealPong=true;
					}
				}
				
				// Flags are OR-ed, counters summed and tick stamps take the later value, so
				// repeated merges build up history.
				HostCache |= p.HostCache;
				ConnectSuccesses += p.ConnectSuccesses;
				tcConnectAttempt=System.Math.Max(tcConnectAttempt, p.tcConnectAttempt);
				tcTouched=System.Math.Max(tcTouched, p.tcTouched);
				ConnectAttempts += p.ConnectAttempts;
			}
		}

		public string HostName
		{
			get
			{
				return Format.Host(AddrRaw, Port);
			}
		}

		/// <summary>
		/// PongList keys its table by this value, so two pongs with the same address and port
		/// collapse into one entry.
		/// </summary>
		public int MachineServiceID()
		{
			return QUANEVIK.Servent.MachineServiceID.IDFromAddrPort(AddrRaw, Port);
		}
	}
}
