using System;
using System.IO;
using System.Text;

namespace QUANEVIK.ZALDETOR {
	/// <summary>
	/// Byte-buffer helpers: ASCII text, hex and printable dumps for logs, little-endian integers
	/// (Gnutella's wire order), copies and compares, and the nibble and XOR helpers of the query
	/// routing protocol (QRP).
	/// </summary>
	public class Raw {
		#region Text
		public static byte[] String2Buf(string s) {
			return Encoding.ASCII.GetBytes(s);
		}

		public static string Buf2String(byte[] buf) {
			return Buf2String(buf, 0, buf.Length, null);
		}
		/// <summary>A null decoder decodes as ASCII.</summary>
		public static string Buf2String(byte[] buf, Decoder d) {
			return Buf2String(buf, 0, buf.Length, d);
		}
		public static string Buf2String(byte[] buf, int offset, int count) {
			return Buf2String(buf, offset, count, null);
		}
		/// <summary>
		/// Callers share static decoders across threads, so a given decoder is used by one thread
		/// at a time.
		/// </summary>
		public static string Buf2String(byte[] buf, int offset, int count, Decoder d) {
			if (d == null)
				return Encoding.ASCII.GetString(buf, offset, count);
			lock (d) {
				char[] chars = new char[d.GetCharCount(buf, offset, count)];
				d.GetChars(buf, offset, count, chars, 0);
				return new string(chars);
			}
		}

		/// <summary>
		/// Reads ASCII from offset up to the first NUL, the end of the buffer, or maxLen bytes,
		/// whichever comes first; an offset at or past the end reads as "".
		/// </summary>
		public static string Buf2AsciiSZ(byte[] buf, int offset) {
			return Buf2AsciiSZ(buf, offset, buf.Length - offset);
		}
		public static string Buf2AsciiSZ(byte[] buf, int offset, int maxLen) {
			int end = (int)Math.Min((long)offset + maxLen, buf.Length);
			int i = offset;
			while (i < end && buf[i] != 0)
				i++;
			if (i <= offset)
				return "";
			return Encoding.ASCII.GetString(buf, offset, i - offset);
		}
		#endregion

		#region Streams and copies
		public static Stream Buf2Stream(byte[] buf, bool writable) {
			return new MemoryStream(buf, writable);
		}
		public static Stream Buf2Stream(byte[] buf, int offset, int count, bool writable) {
			return new MemoryStream(buf, offset, count, writable);
		}

		/// <summary>Copies count bytes from src to dst, stopping early if src ends.</summary>
		public static void WriteStream(Stream dst, Stream src, int count) {
			byte[] buf = new byte[Math.Min(count, 65536)];
			while (count > 0) {
				int n = src.Read(buf, 0, Math.Min(buf.Length, count));
				if (n <= 0)
					break;
				dst.Write(buf, 0, n);
				count -= n;
			}
		}

		public static byte[] Xerox(byte[] buf) {
			return Xerox(buf, 0, buf.Length);
		}
		public static byte[] Xerox(byte[] buf, int offset, int count) {
			byte[] ret = new byte[count];
			Array.Copy(buf, offset, ret, 0, count);
			return ret;
		}

		/// <summary>True when both arrays have the same length and bytes (or are both null).</summary>
		public static bool ArrayCmp(byte[] a, byte[] b) {
			if (a == b)
				return true;
			if (a == null || b == null || a.Length != b.Length)
				return false;
			return ArrayCmp(a, b, a.Length);
		}
		/// <summary>True when the first count bytes match; false if either array is shorter.</summary>
		public static bool ArrayCmp(byte[] a, byte[] b, int count) {
			if (a == null || b == null || a.Length < count || b.Length < count)
				return false;
			for (int i = 0; i < count; i++) {
				if (a[i] != b[i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// The byte analogue of Stuff.StringReplaceSection: a new buffer with length bytes at
		/// offset replaced by replacement.
		/// </summary>
		public static byte[] BufReplaceSection(byte[] buf, int offset, int length, byte[] replacement) {
			byte[] ret = new byte[buf.Length - length + replacement.Length];
			Array.Copy(buf, 0, ret, 0, offset);
			Array.Copy(replacement, 0, ret, offset, replacement.Length);
			Array.Copy(buf, offset + length, ret, offset + replacement.Length, buf.Length - offset - length);
			return ret;
		}
		#endregion

		#region Hex and printable dumps
		/// <summary>Two hex digits per byte; an odd trailing digit is ignored.</summary>
		public static byte[] HexString2Buf(string hex) {
			byte[] buf = new byte[hex.Length / 2];
			for (int i = 0; i < buf.Length; i++)
				buf[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			return buf;
		}

		/// <summary>Plain upper-case hex, two digits per byte, which HexString2Buf reads back.</summary>
		public static string Buf2HexString(byte[] buf) {
			return Buf2HexString(buf, 0, buf.Length, false, false);
		}
		public static string Buf2HexString(byte[] buf, bool Spaces, bool LowerCase) {
			return Buf2HexString(buf, 0, buf.Length, Spaces, LowerCase);
		}
		/// <param name="Spaces">Put a space between bytes</param>
		/// <param name="LowerCase">Use a-f instead of A-F</param>
		public static string Buf2HexString(byte[] buf, int offset, int count, bool Spaces, bool LowerCase) {
			StringBuilder sb = new StringBuilder(count * 3);
			string format = LowerCase ? "x2" : "X2";
			for (int i = 0; i < count; i++) {
				if (Spaces && i > 0)
					sb.Append(' ');
				sb.Append(buf[offset + i].ToString(format));
			}
			return sb.ToString();
		}

		/// <summary>Printable ASCII as is, every other byte as '.'.</summary>
		public static string Buf2ASCIIString(byte[] buf) {
			return Buf2ASCIIString(buf, 0, buf.Length, false, false);
		}
		public static string Buf2ASCIIString(byte[] buf, bool Spaces) {
			return Buf2ASCIIString(buf, 0, buf.Length, Spaces, false);
		}
		/// <param name="Spaces">Put a space between characters</param>
		/// <param name="KeepLineBreaks">Keep CR and LF instead of showing them as '.'</param>
		public static string Buf2ASCIIString(byte[] buf, long offset, long count, bool Spaces, bool KeepLineBreaks) {
			StringBuilder sb = new StringBuilder((int)count * (Spaces ? 2 : 1));
			for (long i = 0; i < count; i++) {
				if (Spaces && i > 0)
					sb.Append(' ');
				byte b = buf[offset + i];
				if ((b >= 0x20 && b < 0x7f) || (KeepLineBreaks && (b == '\r' || b == '\n')))
					sb.Append((char)b);
				else
					sb.Append('.');
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads a Network Monitor style hex dump, one line per up to 16 bytes:
		/// "00000010  45 00 00 3C 1A 2B 00 00 80 06 ...   E..&lt;.+......".
		/// On each line a leading offset column is skipped, then byte pairs are read up to the
		/// first token that is not a byte (the ASCII column).
		/// </summary>
		public static byte[] NetmonText2Buf(string text) {
			MemoryStream ms = new MemoryStream();
			char[] blanks = new char[] {' ', '\t'};
			foreach (string line in text.Replace("\r", "").Split('\n')) {
				string[] tokens = line.Split(blanks, StringSplitOptions.RemoveEmptyEntries);
				int i = 0;
				if (tokens.Length > 1 && (tokens[0].EndsWith(":") || tokens[0].Length > 2) && IsHex(tokens[0].TrimEnd(':')))
					i = 1;
				for (int n = 0; i < tokens.Length && n < 16; i++, n++) {
					if (tokens[i].Length != 2 || !IsHex(tokens[i]))
						break;
					ms.WriteByte(Convert.ToByte(tokens[i], 16));
				}
			}
			return ms.ToArray();
		}
		private static bool IsHex(string s) {
			if (s.Length == 0)
				return false;
			foreach (char c in s) {
				if (!Uri.IsHexDigit(c))
					return false;
			}
			return true;
		}
		#endregion

		#region Little-endian integers
		public static short ReadInt16FromBuf(byte[] buf, int offset) {
			return (short)(buf[offset] | buf[offset + 1] << 8);
		}
		public static void WriteInt16ToBuf(byte[] buf, int offset, short val) {
			buf[offset] = (byte)val;
			buf[offset + 1] = (byte)(val >> 8);
		}
		public static ushort ReadUInt16FromBuf(byte[] buf, int offset) {
			return (ushort)(buf[offset] | buf[offset + 1] << 8);
		}
		public static void WriteUInt16ToBuf(byte[] buf, int offset, ushort val) {
			buf[offset] = (byte)val;
			buf[offset + 1] = (byte)(val >> 8);
		}
		public static int ReadInt32FromBuf(byte[] buf, int offset) {
			return buf[offset] | buf[offset + 1] << 8 | buf[offset + 2] << 16 | buf[offset + 3] << 24;
		}
		public static void WriteInt32ToBuf(byte[] buf, int offset, int val) {
			buf[offset] = (byte)val;
			buf[offset + 1] = (byte)(val >> 8);
			buf[offset + 2] = (byte)(val >> 16);
			buf[offset + 3] = (byte)(val >> 24);
		}
		public static long ReadInt64FromBuf(byte[] buf, int offset) {
			return (uint)ReadInt32FromBuf(buf, offset) | (long)ReadInt32FromBuf(buf, offset + 4) << 32;
		}
		public static void WriteInt64ToBuf(byte[] buf, int offset, long val) {
			WriteInt32ToBuf(buf, offset, (int)val);
			WriteInt32ToBuf(buf, offset + 4, (int)(val >> 32));
		}

		/// <summary>Reverses the byte order, e.g. 0x11223344 becomes 0x44332211.</summary>
		public static int SwapEndianInt32(int val) {
			uint u = (uint)val;
			return (int)((u >> 24) | ((u >> 8) & 0xff00) | ((u << 8) & 0xff0000) | (u << 24));
		}
		#endregion

		#region QRP helpers
		/// <summary>The high 4 bits as a signed value, -8 to 7 (QRP patch entries, packed versions).</summary>
		public static sbyte GetHiSNibble(byte b) {
			return (sbyte)((sbyte)b >> 4);
		}
		/// <summary>The low 4 bits as a signed value, -8 to 7.</summary>
		public static sbyte GetLoSNibble(byte b) {
			return (sbyte)((sbyte)(b << 4) >> 4);
		}
		/// <summary>Packs two nibbles, hi first; the inverse of GetHiSNibble/GetLoSNibble.</summary>
		public static byte MakeByte(int hi, int lo) {
			return (byte)(((hi & 0x0f) << 4) | (lo & 0x0f));
		}

		/// <summary>
		/// The QRP word hash before scaling: the bytes read as little-endian 4-byte groups, all
		/// XORed together. A count that is not a multiple of 4 reads as if padded with zeros.
		/// </summary>
		public static uint XORBytes(byte[] buf) {
			return XORBytes(buf, 0, buf.Length);
		}
		public static uint XORBytes(byte[] buf, int offset, int count) {
			uint x = 0;
			for (int i = 0; i < count; i++)
				x ^= (uint)buf[offset + i] << ((i & 3) << 3);
			return x;
		}
		#endregion
	}
}
