using System;
using System.Text;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// Payload layout: a two-byte code at offset 0, then ASCII message text from offset 2, ending
	/// at the first zero byte or the end of the buffer.
	/// </summary>
	public class Bye : Payload
	{
		public enum Codes
		{
			// Code 200x: The client can leave if it wants
			AppShutdown=200,
			UserRequest=201,

			// Code 21x: The client can leave, but must wait some time first
			TimeoutExpired=210,
			StatusChange=211,

			// Code 400: The client has made some kind of mistake and doesn't deserve to stay
			PayloadSize=400,
			AccessForbidden=403,
			UnknownMessages=404,
			InactivityTimeout=405,
			NoPingResponse=406,
			ExcessiveMessages=410,
			InvalidPayload=411,
			SecurityViolation=412,


			// Code 50x error: The server (us) has made some error and would like to disconnect kindly
			InternalServerError=500,
			SendQueueFull=502,
		}

		public const string Version="0.1";
		public static long TotalCreated=0;
		/// <summary>
		/// This one decoder is static and shared by every instance.
		/// </summary>
		public static Decoder d=Encoding.ASCII.GetDecoder();

		protected enum Offsets
		{
			Code=0,
			Message=2,
		}

		public override string ToString()
		{
			StringBuilder sb=new StringBuilder();
			sb.AppendFormat("<Bye Code=\"{0}\"",Code);
			sb.AppendFormat(" Message=\"{0}\"",Message);
			sb.Append(" />");
			return sb.ToString();
		}

		private int MessageLength_p=-1;
		private int MessageLength
		{
			get
			{
				if(-1==MessageLength_p)
				{
					// The zero search starts at offset 2, so a zero byte inside the code never
					// cuts the message short.
					int iZero=Array.IndexOf(bRaw,(byte)0,2);
					if(-1==iZero)
						iZero=bRaw.Length;
					// For example a 10-byte buffer with a zero at index 7 gives a message length
					// of 5.
					MessageLength_p=iZero-2;
				}
				return MessageLength_p;
			}
		}

		private string Message_p=null;
		public string Message
		{
			get
			{
				if(null==Message_p)
					Message_p=Raw.Buf2String(bRaw,2,MessageLength,d);
				return Message_p;
			}
		}

		public int Code
		{
			get
			{
				return Raw.ReadInt16FromBuf(bRaw,0);
			}
			set
			{
				Raw.WriteInt16ToBuf(bRaw,0,(short)value);
			}
		}

		public override DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.Bye;
		}

		public Bye(byte[] bRaw)
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			this.bRaw=bRaw;
		}

		public Bye(Bye.Codes code,string Message):this((int)code,Message){}
		/// <summary>
		/// Code is written after the buffer is built because the setter writes into bRaw; values
		/// outside the short range are truncated by the cast.
		/// </summary>
		public Bye(int Code,string Message)
		{
			System.Threading.Interlocked.Increment(ref TotalCreated);
			byte[] b=Encoding.ASCII.GetBytes(Message.ToCharArray());
			// 2 for Code, 1 for null terminator
			bRaw=new byte[2+b.Length+1];
			b.CopyTo(bRaw,2);
			this.Code=Code;
		}

		/// <summary>
		/// Valid only when the message decodes without throwing; the code itself is not checked.
		/// </summary>
		public override bool Validate()
		{
			try
			{
				string tryMessage=Message;
				return true;
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
				return false;
			}
		}
	}
}
