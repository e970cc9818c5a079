// Stand-in for ComponentOne C1.C1Zip.ZLib.ZStream (the commercial C1.C1Zip is not available here).
// It keeps the zlib stream shape that QUANEVIK.Servent's Compression.cs uses and hands the work on to
// DotNetZip's Ionic.Zlib.ZlibCodec. The data is zlib format (RFC 1950 header), as Gnutella's deflate
// connections, GGEP and QRP need.
using System;
using Ionic.Zlib;

namespace C1.C1Zip.ZLib
{
	/// <summary>
	/// A zlib stream: the caller sets next_in/avail_in and next_out/avail_out, calls deflate or inflate,
	/// and reads back how far the indexes moved.
	/// </summary>
	public class ZStream
	{
		public const int Z_DEFAULT_COMPRESSION = -1;
		public const int Z_SYNC_FLUSH = 2;
		public const int Z_OK = 0;
		public const int Z_STREAM_END = 1;
		public const int Z_BUF_ERROR = -5;

		public byte[] next_in;
		public int next_in_index;
		public int avail_in;
		public long total_in;

		public byte[] next_out;
		public int next_out_index;
		public int avail_out;
		public long total_out;

		private readonly ZlibCodec codec = new ZlibCodec();

		public int deflateInit(int level)
		{
			CompressionLevel cl = level == Z_DEFAULT_COMPRESSION ? CompressionLevel.Default : (CompressionLevel)level;
			return codec.InitializeDeflate(cl, true);
		}

		/// <summary>
		/// Returns Z_OK while a call consumes input or produces output, and Z_STREAM_END once a call
		/// finds nothing left to do: all input taken and everything flushed. Compression.DeflateStream
		/// writes out after each Z_OK and ends the write at Z_STREAM_END.
		/// </summary>
		public int deflate(int flush)
		{
			Put();
			long inBefore = codec.TotalBytesIn;
			long outBefore = codec.TotalBytesOut;
			int ret = codec.Deflate((FlushType)flush);
			Take();
			if (ret == Z_OK && codec.TotalBytesIn == inBefore && codec.TotalBytesOut == outBefore)
				return Z_STREAM_END;
			return ret;
		}

		public int deflateEnd()
		{
			return codec.EndDeflate();
		}

		public int inflateInit()
		{
			return codec.InitializeInflate(true);
		}

		public int inflate(int flush)
		{
			Put();
			int ret = codec.Inflate((FlushType)flush);
			Take();
			return ret;
		}

		public int inflateEnd()
		{
			return codec.EndInflate();
		}

		private void Put()
		{
			codec.InputBuffer = next_in;
			codec.NextIn = next_in_index;
			codec.AvailableBytesIn = avail_in;
			codec.OutputBuffer = next_out;
			codec.NextOut = next_out_index;
			codec.AvailableBytesOut = avail_out;
		}

		private void Take()
		{
			next_in_index = codec.NextIn;
			avail_in = codec.AvailableBytesIn;
			total_in = codec.TotalBytesIn;
			next_out_index = codec.NextOut;
			avail_out = codec.AvailableBytesOut;
			total_out = codec.TotalBytesOut;
		}
	}
}
