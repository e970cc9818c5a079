/*
 * Implements Consistent Overhead Byte Stuffing. Encode rewrites a byte range so it holds no zero
 * bytes by cutting it at each zero into blocks led by a length code, and Decode undoes it.
 * EndBlock is the step Encode repeats to close each block.
 */
using System;
using System.Diagnostics;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Zero-Removal Encoding, used by the IPC servers
	/// This is VERY FAST - which is good, because it is efficient
	/// for remote ops where the payload is not well-known.
	/// </summary>
	public class COBS
	{
		public COBS()
		{
		}

		/// <summary>
		/// Back-fills the reserved code slot with blocksize+1, then reserves the next output byte
		/// as the new slot; a full 254-byte run gets code 255.
		/// </summary>
		protected static void EndBlock( BufferOffset bo , ref byte blocksize , ref int indexBlock , ref int indexOut )
		{
			bo.SetByte(indexBlock,(byte) (blocksize+1));
			indexBlock = indexOut++;
			blocksize = 0;
		}

		public static BufferOffset Encode( byte[] buffer , int offset , int size )
		{
			BufferOffset g = new BufferOffset(new byte[(int) (16+size*1.05)]);

			int indexBlock = 0;
			int indexOut = 1;
			byte blocksize = 0;

			size += offset;
			while ( offset < size )
			{
				byte c = buffer[offset++];
				if ( c == 0 ) EndBlock(g,ref blocksize,ref indexBlock,ref indexOut);
				else
				{
					g.SetByte(indexOut++,c);
					blocksize++;
					if ( blocksize == 254 ) EndBlock(g,ref blocksize,ref indexBlock,ref indexOut);
				}
			}
			EndBlock(g,ref blocksize,ref indexBlock,ref indexOut);
			// Drops the slot the final EndBlock reserved: input 11 00 22 encodes as 02 11 02 22,
			// leaving indexOut at 5 and size 4.
			g.size = indexOut-1;

			return g;
		}

		public static BufferOffset Decode( byte[] buffer , int offset , int size )
		{
			if ( offset < 0 || size < 0 || offset > buffer.Length - size )
				throw new ArgumentOutOfRangeException("size");

			BufferOffset rc = new BufferOffset(new byte[size]);

			if ( size == 0 )
				return rc;

			size += offset;
			int dstoffset = 0;
			while ( offset < size )
			{
				byte b = buffer[offset];
				if ( b == 0 || b > size - offset )
					throw new ArgumentException("Malformed COBS block length", "buffer");
				if ( b > 1 )
				{
					Array.Copy(buffer,offset+1,rc.buffer,dstoffset,b-1);
					dstoffset += b-1;
				}
				if ( b != 0xFF ) rc.SetByte(dstoffset++,0);
				offset += b;
			}
			// Each block with a code other than 255 appends a zero, so the last block adds one
			// that was not in the input, and it is trimmed here.
			rc.size = rc.GetByte(dstoffset-1) == 0 ? dstoffset-1 : dstoffset;
			return rc;
		}

		[Conditional("DEBUG")]
		public static void Test()
		{
			for (int j=0; j < 256; j++)
			{
				try
				{
					byte[] source = new byte[64+Stuff.random.Next(2048)];
					BufferOffset w = new BufferOffset(source);
					Stuff.random.NextBytes(source);
					BufferOffset x = Encode(source,0,source.Length);
				}
				catch(Exception g)
				{
					DebugMessages.WriteException(g);
				}
			}
		}
	}

}
