/*
 * Vendor message with an empty payload. It shares its identification with ServicePong, whose
 * creation procedure builds incoming pings.
 */
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.VendorMessages
{
	public class ServicePing : VendorMessage
	{
		#region Members
		public static readonly new Identification Id = new Identification("RSLL", 0x1001, 0x0001);
		#endregion

		public static VendorMessage CreateProc(byte[] bRaw)
		{
			return new ServicePing(bRaw);
		}

		private ServicePing(byte[] bRaw) : base(bRaw)
		{
		}

		public ServicePing() : base(Id, 0)
		{
		}
	}
}
