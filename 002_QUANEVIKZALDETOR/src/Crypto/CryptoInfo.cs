using System;

namespace QUANEVIK.ZALDETOR.Crypto
{
	/// <summary>
	/// Key material for DataEnvelope: a symmetric Key and IV given as bytes. The callers pass null
	/// as password, which is not used.
	/// </summary>
	public class CryptoInfo
	{
		public readonly byte[] Key;
		public readonly byte[] IV;

		public CryptoInfo(string password, byte[] key, byte[] iv)
		{
			this.Key = key;
			this.IV = iv;
		}
	}
}
