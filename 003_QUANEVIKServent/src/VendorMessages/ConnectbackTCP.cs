/*
 * Vendor message whose two-byte payload holds a TCP port. PhoneHome queues a background connect to
 * that port at a given address; the worker sends two zero bytes and then closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Xml;

using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent;

namespace QUANEVIK.Servent.VendorMessages
{
	public class ConnectbackTCP : VendorMessage
	{
		#region Members
		public static readonly Identification Id = new Identification("RSLL", 0x1002, 0x0001);
		#endregion

		/// <summary>
		/// Two zero bytes; byte order makes no difference for zero.
		/// </summary>
		private static readonly byte[] BufNN = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)0));

		protected static readonly InvokeQueueAsyncCall iqac = new InvokeQueueAsyncCall();
		protected static readonly WaitCallback wcConnect = new WaitCallback(Connect);

		protected override void ToStringAVPairs(XmlTextWriter w)
		{
			base.ToStringAVPairs (w);
			w.WriteAttributeString("Port", Port.ToString());
		}

		public static VendorMessage CreateProc(byte[] bRaw)
		{
			return new ConnectbackTCP(bRaw);
		}

		private ConnectbackTCP(byte[] bRaw) : base(bRaw)
		{
		}

		public ConnectbackTCP(int Port) : base(Id, 2)
		{
			this.Port = Port;
		}

		public int Port
		{
			// The port sits right after the 8-byte header.
			get { return Raw.ReadUInt16FromBuf(bRaw, 8); }
			set { Raw.WriteUInt16ToBuf(bRaw, 8, (ushort)value); }
		}

		public void PhoneHome(IPAddress ipaddr)
		{
			iqac.QueueUserWorkItem(wcConnect, new IPEndPoint(ipaddr, Port), true);
		}

		protected static void Connect(object state)
		{
			IPEndPoint ep = (IPEndPoint)state;
			Socket s = new Socket(
				AddressFamily.InterNetwork, 
				SocketType.Stream, 
				ProtocolType.Tcp
				);
			// The finally block closes the socket whether or not Connect or Send throws. The
			// exception itself is not caught here.
			try
			{
				s.Connect(ep);
				s.Send(BufNN, 0, BufNN.Length, SocketFlags.None);
			}
			finally
			{
				s.Close();
			}
		}
	}
}
