using System;
using System.Collections;
using System.Net;

namespace QUANEVIK.ZALDETOR {
	/// <summary>
	/// Content hash codes for byte arrays (GUIDs, URNs, servent ids), and the hash code providers
	/// that go with Comparers.ComparerArray and Comparers.ComparerIpEndpoint in a Hashtable.
	/// </summary>
	public class HashCodes {
		public static int GetHashCode(byte[] buf) {
			return GetHashCode(buf, 0, buf.Length, false);
		}
		public static int GetHashCode(byte[] buf, bool Thorough) {
			return GetHashCode(buf, 0, buf.Length, Thorough);
		}
		/// <param name="Thorough">
		/// false: the bytes XORed into the four bytes of the int (byte i into byte i%4), quick and
		/// fine for random data; true: every byte mixed in by position, so that reordered bytes
		/// hash differently (for callers that treat equal hashes as equal keys)
		/// </param>
		public static int GetHashCode(byte[] buf, int offset, int count, bool Thorough) {
			if (Thorough) {
				// FNV-1a
				uint h = 2166136261;
				for (int i = 0; i < count; i++) {
					h ^= buf[offset + i];
					h *= 16777619;
				}
				return (int)h;
			}
			uint x = 0;
			for (int i = 0; i < count; i++)
				x ^= (uint)buf[offset + i] << ((i & 3) << 3);
			return (int)x;
		}

		/// <summary>
		/// Hashes byte arrays by content. With a spec length only the first specLength bytes
		/// count, as in Comparers.ComparerArray(specLength); otherwise the whole array and its
		/// length.
		/// </summary>
		public class ProviderArray : IHashCodeProvider {
			private readonly int specLength;
			public ProviderArray() : this(-1) {}
			public ProviderArray(int specLength) {
				this.specLength = specLength;
			}
			public int GetHashCode(object obj) {
				byte[] buf = (byte[])obj;
				if (specLength == -1)
					return HashCodes.GetHashCode(buf, 0, buf.Length, false) ^ buf.Length;
				return HashCodes.GetHashCode(buf, 0, specLength, false);
			}
		}

		/// <summary>Hashes an IPEndPoint by address and port, as ComparerIpEndpoint compares.</summary>
		public class ProviderIpEndPoint : IHashCodeProvider {
			public int GetHashCode(object obj) {
				IPEndPoint ep = (IPEndPoint)obj;
				return ep.Address.Address.GetHashCode() ^ ep.Port;
			}
		}
	}
}
