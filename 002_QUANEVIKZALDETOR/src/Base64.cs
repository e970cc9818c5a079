/*
 * Wraps System.Convert's standard base64 conversion, with an extra overload that encodes only a
 * slice of a buffer.
 */
using System;

namespace QUANEVIK.ZALDETOR {
	public class Base64 {
		public static string Encode(byte[] buf) {return Encode(buf, 0, buf.Length);}
		public static string Encode(byte[] buf, int offset, int length) {return System.Convert.ToBase64String(buf, offset, length);}
		public static byte[] Decode(string s) {return System.Convert.FromBase64String(s);}
	}
}
