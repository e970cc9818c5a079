using System;

namespace QUANEVIK.ZALDETOR.Crypto
{
	/// <summary>
	/// Key material for DataEnvelope: either a password (the key and IV are then derived from it)
	/// or a symmetric Key and IV given as bytes.
	/// </summary>
	public class CryptoInfo
	{
		/// <summary>
		/// Null when Key and IV are used as given.
		/// </summary>
		public readonly string Password;
		public readonly byte[] Key;
		public readonly byte[] IV;

		public CryptoInfo(string password, byte[] key, byte[] iv)
		{
			this.Password = password;
			this.Key = key;
			this.IV = iv;
		}
	}
}
