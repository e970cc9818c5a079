/*
 * Vendor message whose one-byte payload holds a maximum hop count. It is valid only when the whole
 * buffer is 9 bytes.
 */
using System.Xml;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.VendorMessages
{
	public class HopsFlow : VendorMessage
	{
		#region Members
		public static readonly new Identification Id = new Identification("RSLL", 0x1000, 0x0002);
		/// <summary>
		/// 8-byte header plus one byte, so 9.
		/// </summary>
		protected const int SpecLength = SpecLengthMin + 1 + 0;
		#endregion

		protected class Offsets2
		{
			public const int MaxHops = SpecLengthMin;
		}

		protected override void ToStringAVPairs(XmlTextWriter w)
		{
			base.ToStringAVPairs(w);
			w.WriteAttributeString("MaxHops", MaxHops.ToString());
		}

		public static VendorMessage CreateProc(byte[] bRaw)
		{
			return new HopsFlow(bRaw);
		}

		private HopsFlow(byte[] bRaw) : base(bRaw)
		{
		}

		public HopsFlow() : base(Id, 1)
		{
		}

		public override bool Validate()
		{
			return base.Validate() && (SpecLength == bRaw.Length);
		}
		
		public byte MaxHops													// hop count
		{
			// Reads and writes the byte straight after the header.
			get { return bRaw[Offsets2.MaxHops]; }
			set { bRaw[Offsets2.MaxHops] = value; }
		}
	}
}
