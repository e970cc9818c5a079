/*
 * Handles GUESS-style Gnutella traffic over UDP as one connection object that refuses to close.
 * The constructor hooks IncomingData onto the unicast UDP server and, when present, the servM
 * server, so every datagram they receive is parsed into packets. A ServicePing gets a ServicePong
 * sent straight back to the sending endpoint, and a QueryHit is handed to the servent. Outgoing
 * packets go through SendPacket, which looks up the endpoint a descriptor came from in the
 * servent's descriptor ID cache and sends on the unicast socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.IO;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class ConnectionGnutellaGuess:Connection,IConnectionGnutella
	{
		/// <summary>
		/// Passed unchanged to ReceivedQueryHit for each incoming query hit.
		/// </summary>
		public int RelayHeaderDelta=-1;

		protected readonly ServentGnutella serventGnutella;
		/// <summary>
		/// SendPacket always sends on the unicast server's socket, whereas pong replies reuse
		/// whichever socket received the ping.
		/// </summary>
		protected Socket s { get { return serventManager.servU.TheSocket; } }

		public ConnectionGnutellaGuess(ServentGnutella serventGnutella, JBT.Stats statsServent):base(serventGnutella, serventGnutella.connections, new Stats((Stats)statsServent))
		{
			type=Type.Gnutella;
			origin=Origin.Out;
			this.serventGnutella=serventGnutella;
			ActiveConnection=true;
			serventManager.servU.OnIncomingData+=new SocketServerUdp.IncomingData(IncomingData);
			if (serventManager.servM!=null)
				serventManager.servM.OnIncomingData+=new SocketServerUdp.IncomingData(IncomingData);
		}

		public override string Message { get { return "GUESS"; } }
		public override int RemoteMachineID { get { return 0; } }
		public override int RemoteMachineServiceID { get { return 0; } }
		public override string RemoteMachineServiceIDReadable { get { return "*.*"; }}

		/// <summary>
		/// Logs the request and returns false, so the connection stays registered and its UDP
		/// handlers stay subscribed.
		/// </summary>
		public override bool Close(string dbgmsg)
		{
			WriteLine(String.Format("Wanted to close the ConnectionGnutellaGuess: {0}", dbgmsg));
			return false;
		}

		protected void IncomingData(object sender, EndPoint ep, BufferOffset boData)
		{
			SocketServerUdp sender2=(SocketServerUdp)sender;
			int tc=Environment.TickCount;
			IList l=GnutellaPacketProcessor.Parse(boData);
			stats.Increment("Incoming Packets", l.Count, tc);
			foreach(GnutellaPacketProcessor.Packet pr in l)
			{
				// A packet that failed to parse ends handling of the whole datagram, so packets
				// after it in that datagram are not processed.
				if (pr.ex!=null)
				{
					return;
				}
				byte[] bFinal=null;
				GnutellaPacketProcessor.Packet pOut=null;

				serventGnutella.TraceTransmitingData(ep, csThis, pr.dh, pr.p, false, null);
				if (pr.p is QUANEVIK.Servent.VendorMessages.ServicePing)
				{
					VendorMessages.ServicePong pong=VendorMessages.ServicePong.Create(serventManager);
					// The pong's header is generated from the ping's header, so the reply answers
					// that specific ping.
					pOut=new GnutellaPacketProcessor.Packet(pong.GenerateReturnHeader(pr.dh), pong);
				}
				else if (pr.p is QueryHit)
				{
					serventGnutella.ReceivedQueryHit(this, pr.dh, pr.p.GetRawData(), this, RelayHeaderDelta);
				}
				if (pOut!=null)
				{
					serventGnutella.TraceTransmitingData(null, csThis, pOut.dh, pOut.p, true, this);
					bFinal=pOut.ToArray();
					// Sent asynchronously to ep, the endpoint the ping came from, on the socket
					// that received it.
					sender2.TheSocket.BeginSendTo(bFinal, 0, bFinal.Length, SocketFlags.None, ep, null, null);
				}
			}
		}

		public void Flush()
		{
		}

		public bool SendPacket(SendPacketInfo spi, EndPoint ep)
		{
			s.BeginSendTo(spi.bAll, 0, spi.bAllLength, SocketFlags.None, ep, null, null);
			stats.Increment(spi.sStat, 1, spi.tcCreated);
			return true;
		}

		public bool SendPacket(SendPacketInfo spi)
		{
			object oOriginEPDebug;
			// The descriptor ID maps back to the connection and endpoint that first sent it; if
			// either is unknown, nothing is sent and false is returned.
			Connection c=serventGnutella.DescriptorIdCache.FindOriginator(spi.dh.DescriptorIDBasePtr, out oOriginEPDebug);
			EndPoint ep=oOriginEPDebug as EndPoint;
			if (c==null||oOriginEPDebug==null)
				return false;
			return SendPacket(spi, ep);
		}
	}
}
