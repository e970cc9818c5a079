/*
 * Encodes bytes as base32 with the A–Z, 2–7 alphabet, turning each 5-byte chunk into 8 characters.
 * A final partial chunk is copied into a zero-filled 5-byte buffer, and its unused trailing
 * characters are replaced with '='. Decode upper-cases the text and counts the characters before
 * the first '='. It derives the byte count as floor(5·n/8), then fills the output one 8-character
 * group at a time.
 */
using System;
using System.Text;

namespace QUANEVIK.ZALDETOR {
	public class Base32 {
		public const string Alphabet="ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
		public static readonly int[] ReverseAlphabet = Reverse(Alphabet);
		/// <summary>
		/// Characters outside the alphabet map to -1. The table has 256 slots, so only characters
		/// below 256 can be looked up.
		/// </summary>
		static int[] Reverse(string Alphabet) {
			int[] t=new int[256];
			for (int x=0; x<t.Length; x++) t[x]=-1;
			for (int x=0; x<Alphabet.Length; x++) t[Alphabet[x]]=x;
			return t;
		}
		public static readonly int BitsInIndex=5;
		public static readonly int BytesInChunk=5;
		public static char Padding='=';

		protected static string EncodeChunk(byte[] buf, int offset) {
			string s="";
			byte[] t=buf;
			int stripThis=0x28;
			// The test uses >=, so a final full 5-byte chunk also takes the copy path. There
			// stripThis becomes 40, which matches no case, so no padding is added. For 7 bytes,
			// the second chunk has 2 bytes left, so stripThis is 16.
			if (offset+BytesInChunk>=buf.Length) {
				t=new byte[BytesInChunk];
				Array.Copy(buf, offset, t, 0, buf.Length-offset);
				stripThis=8*(buf.Length-offset);
				offset=0;
			}
			int val=t[offset]>>3;
			s+=Alphabet[val];
			val=(t[offset]&7)<<2 | t[offset+1]>>6;
			s+=Alphabet[val];
			val=(t[offset+1]&62)>>1;
			s+=Alphabet[val];
			val=(t[offset+1]&1)<<4 | t[offset+2]>>4;
			s+=Alphabet[val];
			val=(t[offset+2]&15)<<1 | t[offset+3]>>7;
			s+=Alphabet[val];
			val=(t[offset+3]&124)>>2;
			s+=Alphabet[val];
			val=(t[offset+3]&3)<<3 | t[offset+4]>>5;
			s+=Alphabet[val];
			val=(t[offset+4]&31);
			s+=Alphabet[val];
			switch (stripThis) {
				// 1, 2, 3 or 4 leftover bytes need 2, 4, 5 or 7 significant characters; the rest
				// of the 8 become padding.
				case 8: s=s.Substring(0, 2)+"======"; break;
				case 16: s=s.Substring(0, 4)+"===="; break;
				case 24: s=s.Substring(0, 5)+"==="; break;
				case 32: s=s.Substring(0, 7)+"="; break;
			}
			return s;
		}
		public static string Encode(byte[] buf) {
			StringBuilder sb=new StringBuilder();
			for (int offset=0; offset<buf.Length; offset+=BytesInChunk) {
				sb.Append(EncodeChunk(buf, offset));
			}
			return sb.ToString();
		}
		protected static void DecodeChunk(byte[] buf, int boffset, string s, int offset) {
			int bufLength = buf.Length;
			byte a = (byte)ReverseAlphabet[s[offset]];
			byte b = (byte)ReverseAlphabet[s[offset+1]];
			// Each step returns as soon as the output buffer is full, so a short final group never
			// reads past its significant characters. For example, "MY======" gives count 2 and
			// 5·2/8 = 1 byte.
			buf[boffset] = (byte)(byte.MaxValue & a<<3 |(b>>2)); if (bufLength==boffset+1) return;
			byte c = (byte)ReverseAlphabet[s[offset+2]];
			byte d = (byte)ReverseAlphabet[s[offset+3]];
			buf[1+boffset] = (byte)(byte.MaxValue & (b<<6) | (c<<1) | (d>>4)); if (bufLength==boffset+2) return;
			byte e = (byte)ReverseAlphabet[s[offset+4]];
			buf[2+boffset] = (byte)(byte.MaxValue & (d<<4) | (e>>1)); if (bufLength==boffset+3) return;
			byte f = (byte)ReverseAlphabet[s[offset+5]];
			byte g = (byte)ReverseAlphabet[s[offset+6]];
			buf[3+boffset] = (byte)(byte.MaxValue & (e<<7) | (f<<2) | (g>>3));  if (bufLength==boffset+4) return;
			byte h = (byte)ReverseAlphabet[s[offset+7]];
			buf[4+boffset] = (byte)(byte.MaxValue & (g<<5) | (h));
		}
		public static byte[] Decode(string s) {
			s=s.ToUpper();
			int count = s.IndexOf('=');
			if (-1==count)
				count=s.Length;
			// Multiplying as long keeps 5·count from overflowing an int on very long input. For
			// example, 16 characters give 10 bytes.
			count= (int)(((long)5*count)/8);
			byte[] buf=new byte[count];
			for (int soffset=0,boffset=0; boffset < count; boffset+=BytesInChunk, soffset+=8) {
				DecodeChunk(buf, boffset, s, soffset);
			}
			return buf;
		}
	}
}
