/*
 * Holds a 16-byte message identifier and folds identifiers into hash codes for tables and caches.
 * New random identifiers are marked with byte 8 set to 0xFF and byte 15 set to 1.
 */
using System;
using QUANEVIK.ZALDETOR;
using static QUANEVIK.ZALDETOR.Comparers;
using static QUANEVIK.ZALDETOR.HashCodes;

namespace QUANEVIK.Servent
{
	public class DescriptorId
		{
			public const int	SpecLength = 16;

			protected enum		Offsets
				{
					Modern			=  8,
					XOR				= 11,
					Factor0			= 12,
					Factor1			= 13,
					Product			= 14,
					Version			= 15
				}

			byte [] bRaw;

			public static System.Collections.Hashtable CreateHashtable(int estsize)
				{
					return new System.Collections.Hashtable(estsize,new ProviderArray(SpecLength),new ComparerArray(SpecLength));
				}
			public static System.Collections.Hashtable CreateHashtable()
				{
					return new System.Collections.Hashtable(new ProviderArray(SpecLength),new ComparerArray(SpecLength));
				}

			/// <summary>
			/// XORs each of the eight byte pairs and shifts the running value up 8 bits per step,
			/// so the first pair's XOR ends in the top byte. Only the first 16 bytes are read, so a
			/// whole header buffer with the ID at offset 0 also works.
			/// </summary>
			public static long GetHashCode(byte [] RawData)
				{
					long dwHashCode = 0;
					
					for (int i = 0; i < DescriptorId.SpecLength; i += 2)
					{
						dwHashCode <<= 8;
						long dwTemp = (uint) RawData[i] ^ (uint) RawData[i+1];
						dwHashCode = dwHashCode | (uint) dwTemp;
					}

					return dwHashCode;
				}

			public override int GetHashCode()
				{
					long dwHashCode = GetHashCode(bRaw);

					// Finally combine lo and hi to get the value
					int i1 = (int) (dwHashCode & 0xffffffff);
					// Folds the high 32 bits into the low 32.
					int i2 = (int) (dwHashCode >> 32);

					int hash = i1 ^ i2;

					return hash;
				}

			public	byte []					GetRawData()
				{
					return bRaw;
				}

			public byte Version
				{
					get { return (byte) bRaw[(int)Offsets.Version]; }
					set { bRaw[(int) Offsets.Version] = value; }
				}

			public bool Modern
				{
					get { return (0xFF == bRaw[(int) Offsets.Modern]); }
					set { bRaw[(int) Offsets.Modern] = value ? (byte) 0xFF : (byte) 0x00;	}
				}

			public bool IsOurServent()
				{
					return false;
				}

			public static bool IsOurServent(byte [] buf)
				{
					return false;
				}

			public	DescriptorId(bool NoNuts)
				{
					bRaw = new byte[DescriptorId.SpecLength];

					Stuff.random.NextBytes(bRaw);

					// 0xFF
					Modern = true;

					Version = 1;
				}

			/// <summary>
			/// Keeps the given array without copying it, and GetRawData returns that same array.
			/// </summary>
			public	DescriptorId(byte [] bRaw)
				{
					this.bRaw = bRaw;
				}

			private DescriptorId(byte [] bRaw,bool InternalCheck)
				{
					this.bRaw = bRaw;
				}
		}
}
