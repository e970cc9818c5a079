/*
 * Captures a packet ready to send: its header, payload, encoded bytes and their length, the stat
 * label for its type, and a creation tick. It also records in advance whether the packet is a
 * Ping, Pong or Push that carries extensions, and, for queries that are not native XML, the
 * query's XOR words.
 */
using System;
using System.Collections;

namespace QUANEVIK.Servent
{
	public class SendPacketInfo
	{
		public readonly DescriptorHeader.PayloadDescriptor dht;
		public readonly byte Hops;
		public readonly ICollection XORWords;
		public readonly bool ggeppingpongpush;
		public readonly string sStat;
		public readonly int bAllLength;
		public readonly byte[] bAll;
		public readonly DescriptorHeader dh;
		public readonly Payload p;
		public readonly int tcCreated=Environment.TickCount;

		public SendPacketInfo(DescriptorHeader dh, Payload p, byte[] bAll, int bAllLength)
		{
			Hops=dh.Hops;
			dht=dh.Type;
			sStat=ServentBase.IOStrings.Create(dht, false);
			this.bAllLength=bAllLength;
			this.bAll=bAll;
			this.dh=dh;
			this.p=p;

			ggeppingpongpush=((DescriptorHeader.PayloadDescriptor.Ping==dht ||
				DescriptorHeader.PayloadDescriptor.Pong==dht ||
				DescriptorHeader.PayloadDescriptor.Push==dht) &&
				p.Extensions.Count>0);

			if (DescriptorHeader.PayloadDescriptor.Query==dht)
			{
				Query q=(Query)p;
				// Stays null for every other payload type.
				XORWords=q.IsNativeXmlQuery ? null : q.XORWords;
			}
		}
	}
}
