using System.Net;
using System.Net.Sockets;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// Utility to convert IPAddress+Port to an integer.  Not for general use.
	/// </summary>
	public class MachineServiceID
	{
		/// <summary>
		/// Folds address and port into one int by XOR; different endpoints can collide, so the
		/// result is a lookup key, not an identity.
		/// </summary>
		public static int IDFromIPEP(IPEndPoint ipep)
		{
			return ipep.Address.Address.GetHashCode() ^ ipep.Port.GetHashCode();
		}

		public static int IDFromAddrPort(IPAddress addr, ushort Port)
		{
			return addr.Address.GetHashCode() ^ Port.GetHashCode();
		}
		public static int IDFromAddrPort(long addr, ushort Port)
		{
			return addr.GetHashCode() ^ Port.GetHashCode();
		}
	}
}
