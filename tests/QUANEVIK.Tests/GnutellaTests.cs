using System.Collections;
using QUANEVIK.Servent;
using QUANEVIK.ZALDETOR;
using Xunit;

namespace QUANEVIK.Tests
{
	[Collection("Servents")]
	public class GnutellaTests
	{
		readonly WebserverFixture f;

		public GnutellaTests(WebserverFixture f)
		{
			this.f = f;
		}

		/// <summary>
		/// The first active connection, or null while the handshake is still running.
		/// </summary>
		static ConnectionGnutellaGnet Active(WebserverFixture.Servents s)
		{
			foreach (ConnectionGnutellaGnet c in s.sm.GetConnections(typeof(ConnectionGnutellaGnet)))
				if (c.ActiveConnection)
					return c;
			return null;
		}

		[Fact]
		public void TwoServentsHandshakeWithDeflateExchangePingPongAndAnswerAQuery()
		{
			// Only an ultrapeer takes incoming peers, and Automatic needs Windows NT.
			f.server.sg.ultraPeerAffinity = AlwaysNeverAutomatic.Always;
			// Hands the client the server's address as if it came from a pong, which gives it a
			// host to connect to.
			f.client.sg.CreateAndAppendPong("127.0.0.1", (ushort)f.server.sm.LocalServerPortActual, true);
			WebserverFixture.WaitFor(() => null != Active(f.client) && null != Active(f.server), "the 0.6 handshake");
			ConnectionGnutellaGnet c = Active(f.client);
			// deflate here means compression was negotiated in the handshake.
			Assert.Equal("deflate", c.HeadersRemote.Get("Content-Encoding"));
			WebserverFixture.WaitFor(() => c.stats.GetVal(ServentBase.IOStrings.Create(DescriptorHeader.PayloadDescriptor.Pong, true), 0) > 0, "a pong");

			QueryFilter qf = new QueryFilter(f.client.sm.queryFilters, new Query(0, "song", null));
			// Hits are raised on network threads.
			ArrayList hits = ArrayList.Synchronized(new ArrayList());
			qf.eventHit.OnSimpleEventHandler += delegate(object sender, SimpleEvent.SimpleEventArgs e) { hits.Add(e.state); };
			qf.Pause = false;
			// Only hits for the IDs of the queries this search sent reach the filter's handler.
			foreach (DescriptorHeader dh in f.client.sm.Search(0, "song", null))
				qf.WatchDescriptorID(dh.DescriptorIDBasePtr);
			WebserverFixture.WaitFor(() => hits.Count > 0, "a query hit");
			QueryFilter.HitInfo hi = (QueryFilter.HitInfo)hits[0];
			Assert.Equal("song one.mp3", ((QueryHit.Result)new ArrayList(hi.results)[0]).FileName);
		}
	}
}
