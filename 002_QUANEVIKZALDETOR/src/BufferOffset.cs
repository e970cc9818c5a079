/*
 * Describes a region of a byte array by its buffer, offset and size, so callers can compare,
 * combine, advance, read and write inside it without copying. Most members work directly on the
 * shared array. ToArray, Clone and GetBytes(offset, length) return copies, but GetBytes() hands
 * back the array itself when the view covers all of it. Integer access goes through Raw, relative
 * to the view's start, and ToString dumps the region as ASCII and hex.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace QUANEVIK.ZALDETOR {
	public class BufferOffset {
		public int size;
		public int offset;
		public byte[] buffer;
		public void Set(byte[] buffer, int offset, int size) {this.buffer=buffer; this.offset=offset; this.size=size;}
		public BufferOffset() {Set(null, 0, 0);}
		public BufferOffset(BufferOffset bo) {Set(bo.buffer, bo.offset, bo.size);}
		/// <summary>
		/// The new view starts where bo started and then moves forward by Advancement, with the
		/// same clamping as Advance.
		/// </summary>
		public BufferOffset(BufferOffset bo, int Advancement) {
			Set(bo.buffer, bo.offset, bo.size);
			Advance(Advancement);
		}
		public BufferOffset(byte[] buffer) {Set(buffer, 0, buffer.Length);}
		public BufferOffset(byte[] buffer, int offset, int size) {Set(buffer, offset, size);}
		public bool Compare(BufferOffset bo) {
			if (bo.size==size) {
				// The sizes must match first; then bytes are compared from the end of each view.
				for (int x=size-1; x>=0; x--) {
					if (buffer[x+offset]!=bo.buffer[x+bo.offset]) return false;
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// When one side is empty, the other BufferOffset object is returned itself, not copied. A
		/// new array is allocated only when both sides have bytes.
		/// </summary>
		public static BufferOffset Combine(BufferOffset bo1, BufferOffset bo2) {
			BufferOffset ret;
			if (bo1.size==0)
				ret=bo2;
			else if (bo2.size==0)
				ret=bo1;
			else {
				ret=new BufferOffset(new byte[bo1.size+bo2.size]);
				bo1.CopyTo(ret.buffer, 0);
				bo2.CopyTo(ret.buffer, bo1.size);
			}
			return ret;
		}
		public void CopyTo(byte[] buf, int offset) {CopyTo(buf, offset, this.size);}
		public void CopyTo(byte[] buf, int offset, int amt) {
			// An empty view skips the copy, so a view made by the default constructor, with a null
			// buffer, can still be copied.
			if (0<this.size)
				Array.Copy(this.buffer, this.offset, buf, offset, amt);
		}
		public void Advance(int length) {
			// Both values are clamped. Offset 10 and size 5 in a 20-byte array, advanced by 8,
			// become offset 18 and size 0.
			offset=Math.Min(buffer.Length, offset+length);
			size=Math.Max(0, size-length);
		}
		public int IndexOf(object val) {return IndexOf(val, 0);}
		public int IndexOf(object val, int startIndex) {
			// The search starts at the view's start plus startIndex. A hit past the view's end
			// counts as not found. With offset 4 and size 3, a match at array index 5 returns 1.
			int ret=Array.IndexOf(buffer, val, offset+startIndex);
			if (ret<0 || ret>=offset+size) return -1;
			return ret-offset;
		}
		public void SetByte(int offset, byte val) {
			buffer[this.offset+offset]=val;
		}
		public byte GetByte(int offset) {return buffer[this.offset+offset];}
		public byte[] GetBytes() {
			// When the view spans the whole array, the array itself is returned, so writes to the
			// result change this buffer.
			if (0==offset && buffer.Length==size) return buffer;
			return GetBytes(0, size);
		}
		public byte[] ToArray() {
			byte[] t=new byte[size];
			CopyTo(t, 0);
			return t;
		}
		public BufferOffset Clone() {return new BufferOffset(ToArray());}
		public byte[] GetBytes(int offset, int length) {
			byte[] t=new byte[length];
			Array.Copy(buffer, this.offset+offset, t, 0, length);
			return t;
		}
		public void SetInt(int offset, int val) {Raw.WriteInt32ToBuf(buffer, this.offset+offset, val);}
		public int GetInt(int offset) { return Raw.ReadInt32FromBuf(buffer, this.offset+offset);}
		/// <summary>
		/// index counts 4-byte slots, so offset 8 with index 2 touches bytes from 16 onward within
		/// the view.
		/// </summary>
		public void SetIntAtIndex(int offset, int index, int val) {SetInt(offset+4*index, val);}
		public int GetIntAtIndex(int offset, int index) {return GetInt(offset+4*index);}
		// Misc Conversion
		public Stream ToStream() {return Raw.Buf2Stream(buffer, offset, size, false);}
		// Presentation
		public override string ToString() {return ToString("BufferOffset");}
		/// <summary>
		/// Produces an XML-like element holding the offset and size, an ASCII dump, a "----"
		/// separator and a hex dump. Each dump is wrapped at 60 characters and indented.
		/// </summary>
		public string ToString(string Name) {
			StringBuilder sb=new StringBuilder();
			sb.AppendFormat("<{0}", Name);
			sb.AppendFormat(" offset=\"{0}\"", offset);
			sb.AppendFormat(" size=\"{0}\"", size);
			sb.Append(">\n");
			sb.Append(Format.Indent(Format.InsertLineBreaks(Raw.Buf2ASCIIString(buffer, (long)offset, (long)size, false, false), 60)));
			sb.Append("\n");
			sb.Append(Format.Indent("----"));
			sb.Append("\n");
			sb.Append(Format.Indent(Format.InsertLineBreaks(Raw.Buf2HexString(buffer, offset, size, false, false), 60)));
			sb.Append("\n");
			sb.AppendFormat("</{0}>", Name);
			return sb.ToString();
		}
	}
}
