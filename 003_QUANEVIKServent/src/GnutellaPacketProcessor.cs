/*
 * Splits a byte stream into Gnutella descriptors. Each is a fixed-size header, then a payload
 * whose length the header gives, which becomes a typed payload chosen by the header's type. Parse
 * collects packets until the stream ends cleanly. Any error adds one Packet that carries the
 * exception and stops parsing, so earlier packets are kept and an error, if there is one, is the
 * last entry.
 */
using System;
using System.Collections;
using System.IO;
using QUANEVIK.ZALDETOR; // Only for chunky ...

namespace QUANEVIK.Servent
{
	public class GnutellaPacketProcessor
	{
		/// <summary>
		/// Holds either a header and payload or, for a failed parse, only the exception.
		/// </summary>
		public class Packet
		{
			readonly public DescriptorHeader dh;
			readonly public Payload p;
			readonly public Exception ex;
			/// <summary>
			/// Header bytes followed by payload bytes in one new array.
			/// </summary>
			public byte[] ToArray()
			{
				byte[] bot = new byte[(uint)(dh.GetRawData().Length + p.GetRawData().Length)];
				dh.GetRawData().CopyTo(bot, 0);
				p.GetRawData().CopyTo(bot, dh.GetRawData().Length);
				return bot;
			}
			public Packet(DescriptorHeader dh, Payload p)
			{
				this.dh = dh;
				this.p = p;
			}
			public Packet(Exception ex)
			{
				this.ex = ex;
			}
		}
		public static IList Parse(JBT.BufferOffset bo)
		{
			return GnutellaPacketProcessor.Parse(new JBT.ChunkyStream(new JBT.ChunkyStream.ChunkBufferOffset(bo)));
		}
		public static IList Parse(Stream st)
		{
			ArrayList pl = new ArrayList();
			try
			{
				while (true)
				{
					byte[] b = new byte[(uint)DescriptorHeader.SpecLength];
					int cb = st.Read(b, 0, b.Length);
					// A zero-byte read before any header byte is the normal end of input.
					if (cb == 0) break;
					// Read may return fewer bytes than asked for, so this loops until the header
					// is full or the stream ends.
					while (cb < b.Length)
					{
						int n = st.Read(b, cb, b.Length - cb);
						if (n <= 0) break;
						cb += n;
					}
					if (b.Length != cb) throw new Exception("Incomplete Descriptor Header");
					DescriptorHeader dh = new DescriptorHeader(b, false);
					b = ReadPayload(st, (uint)dh.PayloadLength);
					if (b == null) throw new Exception("Incomplete Packet");
					Payload p;
					switch (dh.Type)
					{
						case DescriptorHeader.PayloadDescriptor.Ping: p = new Ping(b); break;
						case DescriptorHeader.PayloadDescriptor.Pong: p = new Pong(b); break;
						case DescriptorHeader.PayloadDescriptor.Bye: p = new Bye(b); break;
						case DescriptorHeader.PayloadDescriptor.Route: p = new Route(b); break;
						case DescriptorHeader.PayloadDescriptor.Query: p = new Query(b); break;
						case DescriptorHeader.PayloadDescriptor.QueryHit: p = new QueryHit(b); break;
						case DescriptorHeader.PayloadDescriptor.Push: p = new Push(b); break;
						// Vendor messages go through a factory; a null result is dropped without
						// ending the parse.
						case DescriptorHeader.PayloadDescriptor.VendorMessage: p = QUANEVIK.Servent.VendorMessages.VendorMessage.Create(b); break;
						default: throw new Exception("Unknown packet type");
					}
					if (p != null) pl.Add(new Packet(dh, p));
				}
			}
			catch (Exception ex)
			{
				pl.Add(new Packet(ex));
			}
			return pl;
		}
		/// <summary>
		/// Returns exactly length bytes, or null if the stream ends first; reads in chunks of at
		/// most 64 KiB, and a length of 0 gives an empty array.
		/// </summary>
		private static byte[] ReadPayload(Stream st, uint length)
		{
			MemoryStream ms = new MemoryStream();
			byte[] chunk = new byte[Math.Min(length, 0x10000u)];
			while ((uint)ms.Length < length)
			{
				int cb = st.Read(chunk, 0, (int)Math.Min((uint)chunk.Length, length - (uint)ms.Length));
				if (cb <= 0) return null;
				ms.Write(chunk, 0, cb);
			}
			return ms.ToArray();
		}
	}
}
