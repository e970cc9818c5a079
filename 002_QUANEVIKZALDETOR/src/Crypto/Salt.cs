using System;
using System.Security.Cryptography;

namespace QUANEVIK.ZALDETOR.Crypto {
	/// <summary>Cryptographically random bytes, for salts, GUIDs and multipart boundaries.</summary>
	public class Salt {
		private static readonly RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

		public static byte[] CreateRandomBuf(int length) {
			byte[] buf = new byte[length];
			lock (rng) rng.GetBytes(buf);
			return buf;
		}
	}
}
