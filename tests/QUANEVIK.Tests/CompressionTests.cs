using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using QUANEVIK.Servent;
using Xunit;

namespace QUANEVIK.Tests
{
	public class CompressionTests
	{
		/// <summary>
		/// A deflated Gnutella connection: each write is sync-flushed, so the peer inflates all of it
		/// before anything more is sent.
		/// </summary>
		[Fact]
		public void DeflatedConnectionDeliversEachWriteBeforeTheNext()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TcpClient client = new TcpClient();
			client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
			TcpClient server = listener.AcceptTcpClient();
			listener.Stop();
			Stream stOut = new Compression.DeflateStream(client.GetStream(), false, true);
			Stream stIn = new Compression.InflateStream(server.GetStream(), false);
			try
			{
				byte[] small = Encoding.ASCII.GetBytes("a small message, one query or one pong");
				byte[] text = new byte[30000];
				for (int i = 0; i < text.Length; i++)
					text[i] = (byte)('a' + (i * 7 % 26));
				// Random bytes do not shrink, so the deflated write is larger than the stream's
				// 8 KB buffers on both sides.
				byte[] noise = new byte[20000];
				new Random(6346).NextBytes(noise);

				foreach (byte[] m in new byte[][] { small, text, noise, small })
				{
					stOut.Write(m, 0, m.Length);
					Assert.Equal(m, ReadExactly(stIn, m.Length));
				}
			}
			finally
			{
				client.Close();
				server.Close();
			}
		}

		/// <summary>
		/// Reads count bytes, or fails after 10 s: without the flush the read would wait forever.
		/// </summary>
		static byte[] ReadExactly(Stream st, int count)
		{
			Task<byte[]> t = Task.Run(() =>
			{
				byte[] buf = new byte[count];
				int got = 0;
				while (got < count)
				{
					int n = st.Read(buf, got, count - got);
					if (n <= 0)
						break;
					got += n;
				}
				Array.Resize(ref buf, got);
				return buf;
			});
			Assert.True(t.Wait(10000), "the inflated data did not arrive");
			return t.Result;
		}
	}
}
