using System;
using System.IO;
using System.Security.Cryptography;

namespace QUANEVIK.ZALDETOR.Crypto
{
	/// <summary>
	/// Symmetric encryption of a payload with a CryptoInfo (Rijndael, 128-bit block, CBC, PKCS7).
	/// An envelope is: one byte n, n random salt bytes, then the ciphertext. The salt is XORed into
	/// the IV, so equal plaintexts encrypt differently; n is stored so Decrypt needs no length.
	/// </summary>
	public class DataEnvelope
	{
		const int BlockBytes = 16;
		/// <summary>
		/// Rijndael's legal key lengths, longest first.
		/// </summary>
		static readonly int[] KeyLengths = new int[] { 32, 24, 16 };

		/// <summary>
		/// Encrypts data's window into a new envelope with n salt bytes.
		/// </summary>
		public static byte[] Encrypt(CryptoInfo ci, BufferOffset data, int n)
		{
			MemoryStream plain = new MemoryStream(data.buffer, data.offset, data.size, false);
			MemoryStream output = new MemoryStream();
			Encrypt(ci, plain, output, n);
			return output.ToArray();
		}

		/// <summary>
		/// Writes an envelope with n salt bytes holding plain (read from its position to its end)
		/// to output, which is left open.
		/// </summary>
		public static void Encrypt(CryptoInfo ci, Stream plain, Stream output, int n)
		{
			byte[] salt = Salt.CreateRandomBuf(n);
			output.WriteByte((byte) n);
			output.Write(salt, 0, n);
			CryptoStream cs = new CryptoStream(output, CreateAlgorithm(ci, salt).CreateEncryptor(), CryptoStreamMode.Write);
			byte[] buf = new byte[4096];
			int count;
			while ((count = plain.Read(buf, 0, buf.Length)) > 0)
			{
				cs.Write(buf, 0, count);
			}
			// Not closed: that would close output too.
			cs.FlushFinalBlock();
		}

		public static byte[] Decrypt(CryptoInfo ci, byte[] buf)
		{
			MemoryStream plain = (MemoryStream) Decrypt(ci, new MemoryStream(buf, false));
			return plain.ToArray();
		}

		/// <summary>
		/// Reads one envelope from input to its end and returns the plaintext as a MemoryStream at
		/// position 0; input is left open.
		/// </summary>
		public static Stream Decrypt(CryptoInfo ci, Stream input)
		{
			int n = input.ReadByte();
			if (n < 0)
			{
				throw new EndOfStreamException("DataEnvelope: empty input");
			}
			byte[] salt = new byte[n];
			int got = 0;
			while (got < n)
			{
				int count = input.Read(salt, got, n - got);
				if (count <= 0)
				{
					throw new EndOfStreamException("DataEnvelope: input ends inside the salt");
				}
				got += count;
			}
			CryptoStream cs = new CryptoStream(input, CreateAlgorithm(ci, salt).CreateDecryptor(), CryptoStreamMode.Read);
			MemoryStream plain = new MemoryStream();
			byte[] buf = new byte[4096];
			int read;
			while ((read = cs.Read(buf, 0, buf.Length)) > 0)
			{
				plain.Write(buf, 0, read);
			}
			plain.Position = 0;
			return plain;
		}

		/// <summary>
		/// The key is the longest legal prefix of ci.Key (64 bytes from the App give 32; a key
		/// shorter than 16 bytes is zero-padded) and the IV the first 16 bytes of ci.IV
		/// (zero-padded). The salt is then XORed into the IV.
		/// </summary>
		static SymmetricAlgorithm CreateAlgorithm(CryptoInfo ci, byte[] salt)
		{
			int keyLength = KeyLengths[KeyLengths.Length - 1];
			foreach (int l in KeyLengths)
			{
				if (l <= ci.Key.Length)
				{
					keyLength = l;
					break;
				}
			}
			byte[] key = Prefix(ci.Key, keyLength);
			byte[] iv = Prefix(ci.IV, BlockBytes);
			for (int i = 0; i < salt.Length; i++)
			{
				iv[i % BlockBytes] ^= salt[i];
			}
			RijndaelManaged r = new RijndaelManaged();
			r.BlockSize = BlockBytes * 8;
			r.Mode = CipherMode.CBC;
			r.Padding = PaddingMode.PKCS7;
			r.Key = key;
			r.IV = iv;
			return r;
		}

		/// <summary>
		/// The first length bytes of b, zero-padded when b is shorter.
		/// </summary>
		static byte[] Prefix(byte[] b, int length)
		{
			byte[] ret = new byte[length];
			Array.Copy(b, 0, ret, 0, Math.Min(b.Length, length));
			return ret;
		}
	}
}
