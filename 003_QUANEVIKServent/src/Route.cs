/*
 * Route stores one routing-table message in a raw byte array: the variant at byte 0, then either a
 * Reset header (table length and infinity) or a Patch header (sequence number, sequence size,
 * compressor, entry bits) followed by data. RouteTable keeps an array of signed TTL bytes, indexed
 * by a multiplicative hash of each word's XOR value. Incoming routes pass through AddRoute, which
 * queues patches in sequence until SeqNo reaches SeqSize. Complete then joins the queued data with
 * Route.DataPlain and adds it as deltas to the table. Going out, Patches packs the table,
 * compresses it and splits it into numbered Patch routes.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using QUANEVIK.ZALDETOR;
namespace QUANEVIK.Servent {
	/// <summary>
	/// Every field property reads or writes bRaw in place, so a Route is only a typed view over its
	/// array; which fields mean anything depends on the variant byte.
	/// </summary>
	public class Route : Payload {
		public enum Variant {
			Reset=0x0,
			Patch=0x1
		};
		/// <summary>
		/// Cap passed to Compression.Deflate in DataPlain; it equals
		/// RouteTable.Vs.MaxInputTableLength.
		/// </summary>
		public const int UncompressedMaxLen=131072;
		// Used for debugging purposes.
		//	Can keep a tally of how many routes exist.
		public static long TotalCreated=0;

		public override string ToString() {
			StringBuilder sb=new StringBuilder();
			sb.AppendFormat("<Route Variant=\"{0}\"",variant);
			switch(variant) {
				case Variant.Reset: {
					sb.AppendFormat(" TableLength=\"{0}\" Infinity=\"{1}\" />", TableLength,Infinity);
					break;
				}
				case Variant.Patch: {
					sb.AppendFormat(" SeqNo=\"{0}\" SeqSize=\"{1}\"",SeqNo,SeqSize);
					sb.AppendFormat(" EntryBits=\"{0}\" Compressor=\"{1}\"",EntryBits,compressor);
					sb.AppendFormat(" DataRaw=\"{0}\">",DataRaw.size);
					var b=DataRaw;
					sb.AppendFormat("\n\t{0}",Raw.Buf2HexString(b.buffer,b.offset,b.size,false,false));
					sb.Append("\n</Route>");
					break;
				}
				default: {
					sb.Append("/>");
					break;
				}
			}
			return sb.ToString();
		}

		public override DescriptorHeader.PayloadDescriptor GetDescriptor() {
			return DescriptorHeader.PayloadDescriptor.Route;
		}
		/// <summary>
		/// The Reset and Patch layouts share byte positions 1 to 5, so TableLength in a Reset
		/// covers the bytes that SeqNo through EntryBits use in a Patch; read fields only for the
		/// matching variant.
		/// </summary>
		protected enum Offsets {
			Variant=0x00,
			// Reset
			TableLength=0x01,
			Infinity=0x05,
			// Patch
			SeqNo=0x1,
			SeqSize=0x2,
			Compressor=0x3,
			EntryBits=0x04,
			Data=0x5,
		};
		public enum Compressor {
			None=0,
			Deflate=1
		};
		public class RouteException : Exception {
			public RouteException(string Message) : base(Message) {}
		}

		/// <summary>
		/// The array is stored as given, so later property writes change the caller's buffer too.
		/// </summary>
		public Route(byte[] bRaw) {
			// Interlocked keeps the tally exact when routes are built on several threads.
			Interlocked.Increment(ref TotalCreated);
			this.bRaw=bRaw;
		}

		// for reset defs
		public Route(byte Infinity, int TableLength) {
			Interlocked.Increment(ref TotalCreated);
			bRaw=new byte[6];  // always build a 6 long array
			// Byte 0 holds the variant, bytes 1 to 4 hold TableLength through Raw.WriteInt32ToBuf,
			// and byte 5 holds Infinity, which fills all six bytes.
			variant=Variant.Reset;
			this.TableLength=TableLength;
			this.Infinity=Infinity;
		}

		// for patch defs
		public Route(byte SeqNo, byte SeqSize, Compressor compressor, byte EntryBits, byte[] DataRaw, int offset, int Length) {
			Interlocked.Increment(ref TotalCreated);
			// Five header bytes come before the data, which starts at Offsets.Data, so DataRaw
			// later spans exactly Length bytes.
			bRaw=new byte[5+Length];
			variant=Variant.Patch;
			this.SeqNo=SeqNo;
			this.SeqSize=SeqSize;
			this.compressor=compressor;
			this.EntryBits=EntryBits;
			DataRaw_set(DataRaw,offset,Length);
		}

		public Variant variant {
			get {
				return (Variant)bRaw[(int)Offsets.Variant];
			}
			set {
				bRaw[(int)Offsets.Variant]=(byte)value;
			}
		}

		public int TableLength {
			get {
				return Raw.ReadInt32FromBuf(bRaw,(int)Offsets.TableLength);
			}
			set {
				Raw.WriteInt32ToBuf(bRaw,(int)Offsets.TableLength,value);
			}
		}
		public byte Infinity {
			get {
				return bRaw[(int)Offsets.Infinity];
			}
			set {
				bRaw[(int)Offsets.Infinity]=value;
			}
		}

		public byte SeqNo {
			get {
				return bRaw[(int)Offsets.SeqNo];
			}
			set {
				bRaw[(int)Offsets.SeqNo]=value;
			}
		}
		public byte SeqSize {
			get {
				return bRaw[(int)Offsets.SeqSize];
			}
			set {
				bRaw[(int)Offsets.SeqSize]=value;
			}
		}
		public byte EntryBits {
			get {
				return bRaw[(int)Offsets.EntryBits];
			}
			set {
				bRaw[(int)Offsets.EntryBits]=value;
			}
		}
		public Compressor compressor {
			get {
				return (Compressor)bRaw[(int)Offsets.Compressor];
			}
			set {
				bRaw[(int)Offsets.Compressor]=(byte)value;
			}
		}

		/// <summary>
		/// Array.Copy throws if offset plus length runs past either array, so Length must fit
		/// inside the buffer passed in.
		/// </summary>
		protected void DataRaw_set(byte []buf, int offset, int length) {
			Array.Copy(buf,offset,bRaw,(int)Offsets.Data,length);
		}
		/// <summary>
		/// View from offset 5 to the end of bRaw; for a six-byte Reset route it would be one byte
		/// long.
		/// </summary>
		private BufferOffset DataRaw {
			get {
				return new BufferOffset(bRaw,(int)Offsets.Data,bRaw.Length-(int)Offsets.Data);
			}
		}

		/// <summary>
		/// Every patch must use the same compressor. The result is the joined data, run through the
		/// compressor if there is one. The last route seen, r, decides how the data is handled.
		/// </summary>
		public static BufferOffset DataPlain(IList Patches) { // IList of Route
			int Length=0;
			BufferOffset bo=null;
			Route r=null;
			foreach(Route r1 in Patches) {
				if(r!=null && r.compressor!=r1.compressor) {
					throw new RouteException("Mismatched compressors");
				}
				bo=r1.DataRaw;
				Length+=bo.size;
				r=r1;
			}
			// Length only differs from the last patch's size when earlier patches held data. For
			// example, sizes 8192 and 300 give 8492, so both are copied in order into one new
			// buffer.
			if(Length!=bo.size) { // this is a multiple patch situation
				byte []buf=new byte[Length];
				Length=0;
				foreach(Route r1 in Patches) {
					r1.DataRaw.CopyTo(buf,Length);
					Length+=r1.DataRaw.size;
				}
				bo=new BufferOffset(buf);
			}
			switch(r.compressor) {
				case Compressor.None: {
					// result is exactly what it should be, save some memory
					return bo;
				}
				case Compressor.Deflate: {
					// Output is bounded by UncompressedMaxLen and wrapped in a fresh BufferOffset.
					byte []buf=Compression.Deflate(bo.buffer,bo.offset,bo.size,UncompressedMaxLen);
					return new BufferOffset(buf);
				}
				default: {
					throw new RouteException("Unknown compressor");
				}
			}
		}

		/// <summary>
		/// A Patch passes only with non-empty data and EntryBits of 4 or 8. Every Reset passes. Any
		/// other variant is logged and fails.
		/// </summary>
		public override bool Validate() {
			switch(variant) {
				case Variant.Patch: {
					if(DataRaw.size==0) {
						return false;
					}
					if(4==EntryBits || 8==EntryBits) {
						return true;
					}
					break;
				}
				case Variant.Reset: {
					return true;
				}
				default: {
					DebugMessages.WriteLine(string.Format("Unhandled Variant {0}",variant));
					break;
				}
			}
			return false;
		}
	}

	public class RouteTable {
		/// <summary>
		/// The setters below silently ignore out-of-range values, so the previous setting stays in
		/// force.
		/// </summary>
		public class Vs {
			public const string Version="0.1";
			/// <summary>
			/// A is the golden-ratio fraction, about 0.618. A_INT scales it by 2^31 to about
			/// 1327217884, the multiplier used by hashFast.
			/// </summary>
			public static readonly double A=(Math.Sqrt(5.0)-1.0)/2.0;
			public static readonly long TWO_31=0x80000000; // = 2147483648;
			public static readonly int A_INT=(int)(A*TWO_31);

			public static byte Infinity {
				get {
					return Infinity_p;
				}
				set {
					if(value<8 && value>0) {
						Infinity_p=value;
					}
				}
			}
			private static byte Infinity_p=7;
			
			public static byte EntrySize {
				get {
					return EntrySize_p;
				}
				set {
					if(value==4 || value==8) {
						EntrySize_p=value;
					}
				}
			}
			private static byte EntrySize_p=4;

			public static int TableLength {
				get {
					return TableLength_p;
				}
				set {
					if(value<=MaxInputTableLength && value>=4096) {
						TableLength_p=value;
					}
				}
			}
			private static int TableLength_p=32768;
			
			/// <summary>
			/// 131072 bytes is the largest data run Complete accepts, whether counted as a table
			/// length or as patch data size.
			/// </summary>
			public const int MaxInputTableLength=131072; // power of 2, maximum allowed TableLength going in

			/// <summary>
			/// Patches splits the compressed table into routes of at most this many bytes each.
			/// </summary>
			public static int MaxDataLengthInOutgoingRoute = 8192; // This is the maximum amount of data we will send in one route packet, more will be fragmented
		}

		public class Strings {
			public static readonly string QueryNotForwarded="RouteTable:Query not forwarded";
			public static readonly string Resets="RouteTable:Resets";
			public static readonly string Updates="RouteTable:Updates";
		}
		public int TableLength=0;
		public string ErrorText_p=null;
		public int Changes=0;
		public byte Infinity=0;
		public QUANEVIK.ZALDETOR.Stats stats=null;

		/// <summary>
		/// ThreadStatic gives each thread its own scratch buffer, so XORBuf needs no lock; the
		/// buffer is reused and grows as needed.
		/// </summary>
		[ThreadStatic]
		private static byte []wordbuf=null;

		/// <summary>
		/// The 64-bit product is shifted left 32 to drop all but its low 32 bits, then right by
		/// 64-bits. This keeps the top bits of that 32-bit product, so the result lies in 0 to
		/// 2^bits-1; with bits=15 it indexes a 32768-entry table.
		/// </summary>
		protected static uint hashFast(uint x, byte bits) {
			ulong y=x*(ulong)Vs.A_INT;
			ulong z=y<<32;
			z>>=32+(32-bits);
			return (uint)z;
		}
		public uint WordIndex(string Word) {
			return this.WordIndex(Word2Buf(Word.ToLower()));
		}
		/// <summary>
		/// Pads with NULs to a multiple of four characters before ASCII encoding. For example,
		/// "abcde" gains three NULs and becomes 8 bytes. An empty string stays empty.
		/// </summary>
		protected  static byte []Word2Buf(string Word) {
			switch(Word.Length&3) {
				case 1: {
					Word+="\0\0\0";
					break;
				}
				case 2: {
					Word+="\0\0";
					break;
				}
				case 3: {
					Word+="\0";
					break;
				}
				case 0: {
					break;
				}
			}
			return Encoding.ASCII.GetBytes(Word);
		}

		public static uint XORWord(string word) {
			// match with code in XORBuf below
			if(word.Length==0) {
				return 0;
			} else {
				return Raw.XORBytes(Word2Buf(word));
			}
		}

		/// <summary>
		/// Scans raw bytes for runs of letters, digits or underscore, lowercasing each run. Each
		/// run is padded the way Word2Buf pads, so "Hi there" yields the same values as
		/// XORWord("hi") and XORWord("there").
		/// </summary>
		public static ICollection XORBuf(byte []buf,int offset, int size) {
			ArrayList a=new ArrayList();
			int i=0;
			int j;
			int k;
			bool running=false;
			// The extra three bytes leave room for the zero padding when one word spans the whole
			// input.
			if(wordbuf==null || wordbuf.Length<size+3) { // first time, or too small for this input
				wordbuf=new byte[Math.Max(1024,size+3)]; // 1K minimum
			}
			byte []copy=wordbuf;
			for(j=0;j<size;j++) { // byte at a time loop
				char A=(char)buf[offset+j];
				if('_'==A || Char.IsLetterOrDigit(A)) { // build a copy
					if(!running) {
						running=true;
						i=j;
					}
					// j-i is the position within the current word, so each word starts at copy[0].
					copy[j-i]=(byte)Char.ToLower(A);
				} else { // not part of a word, compute if we have a blob buffered
					if(running) {	// a blob is there and ready for a hash
						running=false;
						k=j-i;
						copy[k]=0;
						copy[k+1]=0;
						copy[k+2]=0; // just 'cause
						// Rounds the length up to a whole number of 4-byte words; a 5-letter word
						// gives (3+5)/4*4 = 8.
						k=((3+k)/4)*4; // round up
						a.Add(Raw.XORBytes(copy,0,k));
					}
				}
			}
			if(running) { // now do any blob left over from a final 'word' that ended at the string end
				k=size-i;
				copy[k]=0;
				copy[k+1]=0;
				copy[k+2]=0; // for insurance
				k=((3+k)/4)*4; // round up
				a.Add(Raw.XORBytes(copy,0,k));
			}
			return a;
		}

		/// <summary>
		/// An invalid table forwards everything. Otherwise the query is held back as soon as any
		/// word's entry is at least TTL, and that case is counted in stats.
		/// </summary>
		public bool ForwardQuery(ICollection XORWords, uint TTL) {
			if(!IsValid) {
				return true;
			}
			bool bFlag=true;
			// rwl is static, so this read lock is shared with every RouteTable instance.
			rwl.AcquireReaderLock(-1);
			try {
				foreach(uint u in XORWords) {
					uint i=hashFast((uint)u,TableLengthBits);
					if(Get(i)>=TTL) {
						bFlag=false;
						break;
					}
				}
			} finally {
				rwl.ReleaseReaderLock();
			}
			if(!bFlag) {
				stats.Increment(Strings.QueryNotForwarded,1);
			}
			return bFlag;
		}
		
		/// <summary>
		/// Any exception from hashing is logged and the word maps to index 0.
		/// </summary>
		public static uint WordIndex(byte []Word, byte TableLengthBits) {
			try {
				uint h=Raw.XORBytes(Word);
				return hashFast(h,TableLengthBits);
			} catch(Exception e) {
				DebugMessages.WriteException(e);
			}
			return 0;
		}
		public uint WordIndex(byte []Word) {
			return WordIndex(Word,TableLengthBits);
		}

		public string ErrorText {
			get {
				return ErrorText_p;
			}
			set {
				ErrorText_p=value;
				// Setting any error drops every pending patch, so a broken sequence must start
				// over.
				Routes.Clear();
			}
		}
		public bool Error {
			get {
				return(ErrorText!=null);
			}
		}
		protected byte TableLengthBits {
			get {
				// Recomputed only when TableLength changes. The loop finds the floor of log2:
				// 32768 gives 15, and 5000 gives 12, so hashes then reach only the first 4096
				// entries.
				if(TableLengthBits_p==0 || TableLengthBits_len!=TableLength) {
					byte b=0;
					while((1L<<(b+1))<=TableLength) {
						b++;
					}
					TableLengthBits_p=b;
					TableLengthBits_len=TableLength;
				}
				return TableLengthBits_p;
			}
		}
		
		private byte TableLengthBits_p=0;
		private int TableLengthBits_len=0;
		public bool Reset=false;
		protected sbyte []raw=null;
		private ArrayList Routes=new ArrayList();
		public bool IsValid=false;

		public  RouteTable(QUANEVIK.ZALDETOR.Stats stats) {
			// A null stats becomes the blackhole instance, so later Increment calls need no null
			// checks.
			this.stats=stats==null ? QUANEVIK.ZALDETOR.Stats.InstanceOfBlackhole():stats;
		}
		public RouteTable(QUANEVIK.ZALDETOR.Stats stats,byte Infinity,int TableLength) : this(stats) {
			this.Infinity=Infinity;
			this.TableLength=TableLength;
			// Allocates the entry array. A table built with only the first constructor has raw
			// null until a Reset route arrives or ResetTable is called.
			ResetTable();
		}
		/// <summary>
		/// One lock for all tables. ReaderWriterLock lets a thread that holds the writer lock
		/// acquire it again, which AddRoute relies on when it calls Complete.
		/// </summary>
		private static ReaderWriterLock rwl=new ReaderWriterLock();
		protected void Set( int Loc, sbyte TTL) {
			raw[Loc]=TTL;
		}
		protected sbyte Get(uint Loc) {
			return raw[Loc];
		}
		/// <summary>
		/// Every entry starts at Infinity and IsValid drops to false until Complete succeeds.
		/// </summary>
		public void ResetTable() {
			stats.Increment(Strings.Resets,1);
			IsValid=false;
			raw=new sbyte[TableLength];
			for(int i=raw.Length-1;i>=0;i--) {
				raw[i]=(sbyte)Infinity;
			}
		}
		/// <summary>
		/// Cache of shared all-infinity tables built by GetInfiniteRouteTable.
		/// </summary>
		private static Hashtable htInfinite=Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// Returns false once ErrorText is set. A Reset only records the new size and infinity; the
		/// table is rebuilt later, in Complete, before the first patch is applied.
		/// </summary>
		public bool AddRoute(Route r) {
			if(Error) {
				return false;
			}
			rwl.AcquireWriterLock(-1);
			switch(r.variant) {
				case Route.Variant.Reset: {
					// A Reset is accepted only while no patches are pending; otherwise the error
					// clears the queue.
					if(Routes.Count==0) {
						IsValid=false;
						Reset=true; // gets cleared on complete()
						TableLength=r.TableLength;
						Infinity=r.Infinity;
						if(r.TableLength>Vs.MaxInputTableLength) {
							ErrorText=string.Format("Reported TableLength {0} exceeds maximum allowed",r.TableLength);
						}
					} else {
						ErrorText="Got reset statement when we have pending routes";
					}
					break;
				}
				case Route.Variant.Patch: {
					if(Routes.Count==0) {
						Routes.Add(r);
					} else {
						Route last=(Route)Routes[Routes.Count-1];
						// After the first patch, each patch must carry the next SeqNo and repeat
						// the first patch's EntryBits, compressor and SeqSize.
						if(r.SeqNo==last.SeqNo+1 && 
							r.EntryBits==last.EntryBits &&
							r.compressor==last.compressor &&
							r.SeqSize==last.SeqSize &&
							r.SeqNo<=r.SeqSize
							) {
							Routes.Add(r);
						} else {
							ErrorText="Patch statement attributes do not align with previous patch statement";
						}
					}
					// Complete runs on the patch whose SeqNo equals SeqSize. It does nothing
					// unless the queue holds exactly SeqSize routes with no error.
					if(r.SeqNo==r.SeqSize) {
						Complete();
					}
					break;
				}
			}
			rwl.ReleaseWriterLock();
			return !Error;
		}
		protected bool IsComplete {
			get {
				int Count=Routes.Count;
				// With SeqSize 3, patches 1, 2 and 3 make Count 3, so the table is complete.
				return(Count>0 && Count==((Route)Routes[0]).SeqSize && !Error);
			}
		}
		protected void Complete() {
			if(!IsComplete) {
				return;
			}
			int i=0;
			rwl.AcquireWriterLock(-1);
			IsValid=false;
			try {
				// The break at the bottom ends the loop after its first pass, so one DataPlain
				// call handles the whole queue from index j.
				for(int j=0;j<Routes.Count;) {
					Route r=(Route)Routes[j];
					// A pending Reset rebuilds the table, using the new TableLength and Infinity,
					// before any delta is added.
					if(j==0 && Reset) {
						ResetTable();
					}
					if(raw==null) {
						ErrorText="Table Store==null when completing route table";
						break;
					}
					BufferOffset bo=Route.DataPlain(Stuff.Sublist(Routes,j));
					int max=bo.size;
					if(max>Vs.MaxInputTableLength) {
						ErrorText=string.Format("Actual TableLength {0} exceeds maximum allowed",max);
						break; // close to while loop
					}
					// Four-bit entries pack two per byte, so 16384 data bytes cover 32768 entries.
					int entries=(4==r.EntryBits) ? max*2:max;
					if(i+entries>raw.Length) {
						ErrorText=string.Format("Patch entries {0} exceed TableLength {1}",entries,raw.Length);
						break; // close to while loop
					}
					switch(r.EntryBits) {
						case 4: {
							for(int k=0;k<max;k++) {
								byte c=bo.GetByte(k);
								// A zero byte holds two zero deltas, so it only advances i and
								// does not count as a change.
								if(c==0) {
									i+=2;
								} else {
									Changes++;
									// High nibble first, matching how Pack writes two entries into
									// one byte.
									IncorporateDelta(i++,Raw.GetHiSNibble(c));
									IncorporateDelta(i++,Raw.GetLoSNibble(c));
								}
							}
							break;
						}
						case 8: {
							for(int k=0;k<max;) {
								IncorporateDelta(i++,(sbyte)bo.GetByte(k++));
							}
							break;
						}
					}
					break; // row loop
				}
				if(!Error) {
					stats.Increment(Strings.Updates,1);
				}
			} catch(Exception e) {
				ErrorText=e.Message;
				DebugMessages.WriteException(e);
			}
			// The table becomes usable only if no step set an error; the queue and Reset flag are
			// cleared either way.
			IsValid=!Error;
			Routes.Clear();
			Reset=false;
			rwl.ReleaseWriterLock();
		}

		protected void IncorporateDelta(int offset, sbyte delta) {
			if(delta!=0) {
				// The sum is cast back to sbyte, so it wraps rather than failing on overflow.
				Set(offset,(sbyte)(Get((uint)offset)+delta));
			}
		}
		public void IncorporateWord(string Word, byte TTL) {
			uint valu=WordIndex(Word);
			if(ServentBase.Vs.tsGeneral.TraceVerbose) {
				DebugMessages.WriteLine(string.Format("TTL={0} Word={1} Index={2}",TTL,Word,valu));
			}
			// Keeps the smaller TTL, so adding a word never raises an entry it shares.
			Set((int)valu,(sbyte)Math.Min(TTL, Get(valu)));
		}
		#region All the output packing stuff
		public byte []Pack(byte EntryBits) {
			// EntryBits*TableLength/8 bytes: 32768 entries at 4 bits give 16384 bytes.
			byte []result=new byte[unchecked(EntryBits*TableLength)/8];
			if(4==EntryBits) {
				for(uint i=0;i<TableLength;i+=2) {
					// Each entry is masked to its low four bits; entries 7 and -1 pack to 0x7F.
					result[i>>1]=(byte)((0x0F&Get(i))<<4 | 0x0F&Get(i+1));
				}
			} else { // if not 4, then 8
				for(uint i=0;i<TableLength;i++) {
					result[i]=(byte)(0xFF&Get(i));
				}
			}
			return result;
		}
		#endregion
		#region Create a new table with the delta of this and another
		/// <summary>
		/// Tables must share Infinity and TableLength, otherwise null is returned. Each entry of
		/// the result is this minus old; for example, 3 against 7 gives -4.
		/// </summary>
		public RouteTable Delta(RouteTable old) {
			if(old.Infinity!=Infinity || old.TableLength!=TableLength) {
				return null;
			}
			RouteTable diff=new RouteTable(null,Infinity,TableLength);
			for(int i=TableLength-1;i>=0;i--) {
				diff.Set(i,(sbyte)(Get((uint)i)-old.Get((uint)i)));
			}
			return diff;
		}
		public IList Patches() {
			// The Vs.Infinity setter keeps the value between 1 and 7, so this picks 4-bit entries.
			byte EntryBits=Vs.Infinity<=7 ? (byte)4:(byte)8;
			byte []output=Pack(EntryBits);
			byte []defdata=Compression.Compress(output);

			// Ceiling division. 20000 compressed bytes give 3 routes of 8192, 8192 and 3616 bytes,
			// numbered 1 to 3 with SeqSize 3. Empty output gives none.
			Route []of=new Route[unchecked(defdata.Length+Vs.MaxDataLengthInOutgoingRoute-1)/Vs.MaxDataLengthInOutgoingRoute];
			for(int i=0; i<of.Length;i++) {
				int start=i*Vs.MaxDataLengthInOutgoingRoute;
				Route r=new Route((byte)(i+1),(byte)of.Length,
					Route.Compressor.Deflate,
					EntryBits,
					defdata,
					start,
					Math.Min(Vs.MaxDataLengthInOutgoingRoute,defdata.Length-start)
					);
				of[i]=r;
			}
			return of;
		}
		#endregion
		public override string ToString() {
			return ToString(false);
		}

		public string ToString(bool Verbose) {
			StringBuilder sb=new StringBuilder();
			sb.AppendFormat("<RouteTable TableLength=\"{0}\" TableLengthBits=\"{1}\" Changes=\"{2}\"",TableLength,TableLengthBits,Changes);
			sb.AppendFormat(" Infinity=\"{0}\" Routes.Count=\"{1}\"",Infinity,Routes.Count);
			sb.AppendFormat(" IsValid=\"{0}\" ErrorText=\"{1}\"",IsValid,ErrorText);
			// The map is printed only for a valid table.
			if(Verbose && IsValid) {
				sb.Append(">\n");
				sb.Append(Format.Indent(PrintMap()));
				sb.Append("\n</RouteTable>");
			} else {
				sb.Append(" />");
			}
			return sb.ToString();
		}
		/// <summary>
		/// Lists, grouped by entry value, the indices whose entry is below 2 and not equal to
		/// Infinity; each group is read back as an IList.
		/// </summary>
		public string PrintMap() {
			StringBuilder sb=new StringBuilder();
			HashtableDuplicateIndex ht=new HashtableDuplicateIndex();
			for(int i=0;i<TableLength;i++) {
				int k=Get((uint)i);
				if(k!=Infinity && k<2) {
					ht[k]=i;
				}
			}
			foreach(object key in ht.Keys) {
				string s=Format.List((IList)ht[key],", ");
				int k=((IList)ht[key]).Count;
				// Integer division, so 100 keys out of 32768 show as 0 percent.
				sb.AppendFormat("\n\t<TTL=\"{0}\" NumKeys=\"{1}\" PctFull=\"{2}\" Keys=\"{3}\"/>",key,k,100*k/TableLength,s);
			}
			return sb.ToString();
		}
		public static RouteTable GetInfiniteRouteTable(byte Infinity, int TableLength) {
			// Both hash codes are the plain values, so Infinity 7 with TableLength 32768 keys as
			// 32775.
			int hash=Infinity.GetHashCode()^TableLength.GetHashCode();
			RouteTable rt=(RouteTable)Stuff.HashTableFind(htInfinite,hash,null);
			if(rt==null) {
				rt=new RouteTable(null,Infinity,TableLength);
				Stuff.HashTableAdd(htInfinite,hash,rt);
			}
			return rt;
		}
		/// <summary>
		/// Lowercases before hashing; an empty word maps to 0.
		/// </summary>
		private static uint hash(string Word, byte TableLengthBits) {
			if(Word.Length==0) {
				return 0;
			}
			uint h=Raw.XORBytes(Word2Buf(Word.ToLower()));
			return hashFast(h,TableLengthBits);
		}
		/// <summary>
		/// Compiled in only when DEBUG is defined. It times 10000 rounds of splitting a string and
		/// calling XORWord, against 10000 XORBuf calls, and writes each tick count.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		static public void Test() {
			string s="hello woRld my name is.jASon  3 or fate";
			byte []ar=Raw.String2Buf(s);
			ICollection c=new ArrayList(XORBuf(ar,6,ar.Length-6));
			string []al=Stuff.RegexCommon.NonWordChar.Split(s.ToLower());
			for(int i=1;i<al.Length;i++) {
				string s1=al[i];
				if(s1.Length>0) {
					uint xorWord=XORWord(s1);
				}
			}
			s="hello woRld";
			ar=Raw.String2Buf(s);
			int iMax=10000;
			int AA=Environment.TickCount;
			for(int i=0;i<iMax;i++) {
				string s1=Raw.Buf2String(ar);
				string []al1=Stuff.RegexCommon.NonWordChar.Split(s.ToLower());
				for(int j=0;j<al1.Length;j++) {
					if(al1[j].Length>0) {
						uint w1=XORWord(al1[j]);
					}
				}
			}
			AA=Environment.TickCount-AA;
			DebugMessages.WriteLine(AA);
			AA=Environment.TickCount;
			for(int i=0;i<iMax;i++) {
				ICollection X=RouteTable.XORBuf(ar,0,ar.Length);
			}
			AA=Environment.TickCount-AA;
			DebugMessages.WriteLine(AA);
		}
	}
}
