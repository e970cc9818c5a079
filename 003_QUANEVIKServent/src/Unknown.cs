/*
 * Wraps a payload of unrecognised type, keeping its raw bytes and rendering them as a hex XML
 * element.
 */
using System.Text;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class Unknown : Payload
	{
		public static long TotalCreated;

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("<Unknown Length=\"{0}\"", Data.Length);
				sb.AppendFormat(" Data=\"{0}\" />", Raw.Buf2HexString(Data, false, false));
			return sb.ToString();
		}

		public byte []	Data       { get { return  bRaw; } }

		public override DescriptorHeader.PayloadDescriptor	GetDescriptor()	
		{
			return DescriptorHeader.PayloadDescriptor.Unknown;
		}
		public Unknown(byte []bRaw) 
		{
			// Interlocked keeps the shared creation count correct when several threads build
			// payloads.
			System.Threading.Interlocked.Increment(ref TotalCreated);

			this.bRaw      = bRaw;
		}
	}
}
