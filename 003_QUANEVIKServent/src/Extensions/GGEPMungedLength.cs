/*
 * Encodes and decodes a length as one to three bytes of six data bits each, most significant group
 * first. Write sets 0x80 on every byte but the last and 0x40 on the last; Read shifts in six bits
 * per byte until a byte with 0x40 set, reporting the bytes consumed through fieldlen.
 */
using System;
using System.Diagnostics;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Extensions
{
	public class GGEPMungedLength
	{
		private class Vs
		{
			public const Byte Continue = 0x80;
			public const Byte Last = 0x40;
			public const Byte DataMask = 0x3F;
			public const Byte DataBits = 0x6;

			/// <summary>
			/// Values below 64 fit in one byte and values below 4096 fit in two; Bytes3 (262144)
			/// bounds Test's loop.
			/// </summary>
			public static readonly Int32 Bytes1 = (Int32)Math.Pow(0x2, 6);
			public static readonly Int32 Bytes2 = (Int32)Math.Pow(0x2, 12);
			public static readonly Int32 Bytes3 = (Int32)Math.Pow(0x2, 18);
		}

		public static UInt32 Read(Byte[] buffer, Int32 offset, out UInt16 fieldlen)
		{
			fieldlen = 0;
			UInt32 len = 0;

			Byte byte1;
			do
			{
				// Caps the read at three bytes, and rejects a negative offset or a read past the
				// buffer's end.
				if (fieldlen >= 0x3 || offset < 0 || offset + fieldlen >= buffer.Length)
					throw new IndexOutOfRangeException();

				byte1 = buffer[offset + fieldlen++];

				len <<= 0x6;
				// Only the 0x40 flag ends the loop; 0x80 is not checked. Example: bytes 129, 64
				// give 1, then 1<<6|0 = 64, with fieldlen 2.
				len |= (UInt32)(byte1 & (0x40 - 1));
			}
			while ((byte1 & 0x40) != 0x40);

			return len;
		}

		/// <summary>
		/// Returns the byte count written; the buffer needs up to three bytes of room at offset.
		/// </summary>
		public static UInt16 Write(Byte[] buffer, Int32 offset, UInt32 val)
		{
			Byte field1, field2, field3;
			if ((Int64)val < Vs.Bytes1)
			{
				field1 = (Byte)((val & Vs.DataMask) | Vs.Last);
				buffer[offset + 0] = field1;
				return 0x1;
			}
			else if ((Int64)val < Vs.Bytes2)
			{
				field1 = (Byte)(((val >> 0x6) & Vs.DataMask) | Vs.Continue);
				field2 = (Byte)((val & Vs.DataMask) | Vs.Last);
				buffer[offset + 0] = field1;
				buffer[offset + 1] = field2;
				return 0x2;
			}
			else
			{
				field1 = (Byte)(((val >> 0xC) & Vs.DataMask) | Vs.Continue);
				field2 = (Byte)(((val >> 0x6) & Vs.DataMask) | Vs.Continue);
				field3 = (Byte)((val & Vs.DataMask) | Vs.Last);
				buffer[offset + 0] = field1;
				buffer[offset + 1] = field2;
				buffer[offset + 2] = field3;
				return 0x3;
			}
		}

		/// <summary>
		/// Calls to Test are dropped unless DEBUG is defined.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Test()
		{
			Byte[] test = new Byte[10];
			for (Int32 i = Vs.Bytes3 - 1; i >= 0; i--)
			{
				GGEPMungedLength.Write(test, 0, (UInt16) i);
			}
			UInt16 step = GGEPMungedLength.Write(test, 0, 0);
			Byte[] test1 = new Byte[1];
			test1[0] = 64;
			Raw.ArrayCmp(test1, test, 1);

			step = GGEPMungedLength.Write(test, 0, 63);
			test1 = new Byte[1];
			test1[0] = 127;
			Raw.ArrayCmp(test1, test, 1);

			step = GGEPMungedLength.Write(test, 0, 64);
			test1 = new Byte[2];
			test1[0] = 129;
			test1[1] = 64;
			Raw.ArrayCmp(test1, test, 1);

			step = GGEPMungedLength.Write(test, 0, 4095);
			test1 = new Byte[2];
			test1[0] = 191;
			test1[1] = 127;
			Raw.ArrayCmp(test1, test, 1);

			step = GGEPMungedLength.Write(test, 0, 4096);
			Raw.ArrayCmp(new Byte[] { 129, 128, 64 }, test, 1);

			step = GGEPMungedLength.Write(test, 0, 262143);
			Raw.ArrayCmp(new Byte[] { 191, 191, 127 }, test, 1);
		}
	}
}
