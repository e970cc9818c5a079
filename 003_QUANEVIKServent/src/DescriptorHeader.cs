/*
 * Wraps a 23-byte message header kept in bRaw: a 16-byte descriptor ID, a payload type byte, a TTL
 * byte, a hop-count byte and a 4-byte payload length. The properties read and write these fields
 * in place. A header is either built fresh, with a random ID when none is given, or laid over
 * received bytes. RelayHeader derives the copy to forward.
 */
using System;
using System.Text;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class DescriptorHeader : Payload
		{
			/// <summary>
			/// 16 ID bytes plus type, TTL and hops plus 4 length bytes make 23.
			/// </summary>
			public static readonly int
					SpecLength = 23;
			
			public static byte HopsRelayMax = 6;

			/// <summary>
			/// 7, one more than HopsRelayMax.
			/// </summary>
			public static byte TTLInitial = (byte) (HopsRelayMax + 1);

			public static int TTLRelayMax = 8;

			internal enum Offsets
				{
					DescriptorID = 0x0,
					Type = 16,
					TTL = 17,
					Hops = 18,
					PayloadLength = 19
				};

			// PayloadDescriptors
			public enum	PayloadDescriptor
				{
					Ping				= 0x00,
					Pong				= 0x01,
					Bye					= 0x02,
					Route				= 0x30, // Route_Table_Update
					VendorMessage		= 0x31,
					Push				= 0x40,
					Query				= 0x80,
					QueryHit			= 0x81,
					DescriptorHeader	= 0xFE,
					Unknown				= 0xFF
				};

			public override	string			ToString()
				{
					StringBuilder sb = new StringBuilder();

					sb.AppendFormat("<DescriptorHeader Type=\"{0}\" TTL=\"{1}\" ",Type,TTL);
					sb.AppendFormat("Hops=\"{0}\" PayloadLength=\"{1}\"",Hops,PayloadLength);
					sb.AppendFormat(" DescriptorID=\"{0}\"/>",Raw.Buf2HexString(DescriptorID));

					return sb.ToString();
				}
			public			PayloadDescriptor	Type
				{
					get { return (PayloadDescriptor) bRaw[(int) Offsets.Type]; }
					set { bRaw[(int) Offsets.Type] = (byte) value; }
				}
			public			byte	TTL
				{
					get { return bRaw[(int) Offsets.TTL]; }
					set { bRaw[(int) Offsets.TTL] = value; }
				}
			public			byte	Hops
				{
					get { return bRaw[(int) Offsets.Hops]; }
					set { bRaw[(int) Offsets.Hops] = value; }
				}
			public			int		PayloadLength
				{
					get { return Raw.ReadInt32FromBuf(bRaw,(int) Offsets.PayloadLength); }
					set { Raw.WriteInt32ToBuf(bRaw,(int) Offsets.PayloadLength,value); }
				}

			public override PayloadDescriptor GetDescriptor()
				{
					return PayloadDescriptor.DescriptorHeader;
				}

			static long DescriptorIDCalls = 0, DescriptorIDBasePtrCalls = 0;

			/// <summary>
			/// The getter returns a new 16-byte copy; the setter copies the first 16 bytes of value
			/// into the header.
			/// </summary>
			public			byte []	DescriptorID
				{
					get
						{
							System.Threading.Interlocked.Increment(ref DescriptorIDCalls);
							byte [] DescriptorID = new byte[DescriptorId.SpecLength];
							Array.Copy(bRaw,(int) Offsets.DescriptorID,DescriptorID,0,DescriptorId.SpecLength);
							return DescriptorID;
						}
					set
						{
							Array.Copy(value,0,bRaw,(int) Offsets.DescriptorID,DescriptorId.SpecLength);
						}
				}
			/// <summary>
			/// Returns the header buffer itself, not a copy; the ID sits at offset 0, so the
			/// buffer's first 16 bytes are the ID.
			/// </summary>
			public			byte []	DescriptorIDBasePtr
				{
					get
						{
							System.Threading.Interlocked.Increment(ref DescriptorIDBasePtrCalls);
							return bRaw;
						}
				}

					/// <summary>
					/// With Copy false the header shares the caller's array, so writes through
					/// either show in both; with Copy true the first 23 bytes are copied.
					/// </summary>
					public	DescriptorHeader(byte [] bRaw,bool Copy)
						{
							if (Copy)
							{
								this.bRaw = new byte[checked((uint) DescriptorHeader.SpecLength)];
								Array.Copy(bRaw,0,this.bRaw,0,this.bRaw.Length);
							}
							else
							{
								this.bRaw = bRaw;
							}
						}

					/// <summary>
					/// A new header for payload p with TTL 7 and zero hops.
					/// </summary>
					public	DescriptorHeader(byte [] DescriptorID,Payload p)
						: this(DescriptorID,p.GetDescriptor(),p.Length,TTLInitial,0)
						{}

					public	DescriptorHeader(byte [] DescriptorID,
											 PayloadDescriptor Type,
											 int PayloadLength,
											 byte TTL,
											 byte Hops)
						{
							bRaw = new byte [checked((uint) DescriptorHeader.SpecLength)];

							this.TTL = TTL;
							this.Hops = Hops;
							this.PayloadLength = PayloadLength;

							this.Type = Type;

							this.DescriptorID = (DescriptorID == null) 
												? new DescriptorId(true).GetRawData()
												: DescriptorID;
						}

							/// <summary>
							/// Returns a copy for forwarding, or null when TTL plus Delta is not
							/// positive. TTL is capped at 8 and hops at 255. With Delta -1, TTL 3
							/// and Hops 4 become 2 and 5, TTL 20 becomes 8, and TTL 1 gives null.
							/// </summary>
							public	DescriptorHeader RelayHeader(int Delta)
								{
									DescriptorHeader ret = null;

									if (TTL + Delta > 0)
									{
										ret = new DescriptorHeader(bRaw,true);
										ret.TTL = (byte) Math.Min(TTL + Delta,TTLRelayMax);
										ret.Hops = (byte) Math.Min(Hops - Delta,255);
									}

									return ret;
								}
		}
}
