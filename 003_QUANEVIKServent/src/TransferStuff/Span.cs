/*
 * Tracks one contiguous piece of a remote file downloaded into a local partial file: its remote
 * and local start offsets, the bytes written and wanted, its hash state and the headers of its
 * request and reply. Write picks or creates the local file on its first call, seeks to the current
 * local offset and appends, under a per-span mutex that Flush and Close also take.
 * FileNameLocalCreate reuses the file of another span of the same hit whose data ends where this
 * span's remote range begins, so adjacent spans fill one file. Otherwise it derives a new name in
 * the partials directory.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Resources;
using QUANEVIK.ZALDETOR;
using System.Collections;
using System.Collections.Specialized;
using System.Text;

namespace QUANEVIK.Servent.TransferStuff
{
	[Serializable]
	public class Span : IComparable
	{
		public class Header
		{
			[XmlAttribute]
			public string name;
			[XmlText]
			public string val;
			public Header() {}
			public Header( string name, string val )
			{
				this.name = name;
				this.val = val;
			}
		}
		/// <summary>
		/// Orders spans by dtStop, which Write sets to the time of the last successful write; one
		/// shared instance serves every caller.
		/// </summary>
		internal class DateComparer : IComparer
		{
			public static DateComparer Instance()
			{
				return Instance_p;
			}
			static DateComparer Instance_p = new DateComparer();
			private DateComparer()
			{
			}
			public int Compare( object o1, object o2 )
			{
				Span s1 = (Span)o1;
				Span s2 = (Span)o2;
				return s1.dtStop.CompareTo(s2.dtStop);
			}
		}
		[XmlAttribute]
		public HashValidationState hashValidationState = HashValidationState.Undone;
		[XmlAttribute]
		public DateTime dtStart = DateTime.Now;
		[XmlAttribute]
		public DateTime dtStop;
		public string ProtocolVersion;
		public int StatusCode;
		public string StatusDescription;
		[XmlAttribute]
		public long offsetLocalStart, offsetRemoteStart, bytesProcessed, bytesDesired;
		/// <summary>
		/// Only the Bad bit (0x20) counts here, so ProbableBad alone is not an error. A span whose
		/// local name is set but whose file has vanished is also an error.
		/// </summary>
		public bool Error
		{
			get
			{
				if( 32 == (32 & ((int)hashValidationState) ) )
					return true;
				if(
					FileNameLocal != null
					&& !File.Exists( FilePathLocal ) )
					return true;
				return false;
			}
		}
		bool Active_p = false;
		[XmlIgnore]
		public bool Active
		{
			get
			{
				return Active_p;
			}
			set
			{
				Active_p = value;
				if( value == false )
					ActiveData = false;
			}
		}
		bool ActiveData_p = false;
		
		[XmlIgnore]
		public bool ActiveData
		{
			get
			{
				return ActiveData_p;
			}
			set
			{
				ActiveData_p = value;
			}
		}
		[XmlIgnore]
		public Hit hit = null;
		[XmlIgnore]
		public ArrayList HeaderListIncoming = new ArrayList(0);
		[XmlIgnore]
		public ArrayList HeaderListOutgoing = new ArrayList();
		/// <summary>
		/// The list is cleared first, then one Header is added per value, so a key with two values
		/// yields two entries with the same name.
		/// </summary>
		static public void NameValueCollection2HeaderList( NameValueCollection nvc, ArrayList hl )
		{
			hl.Clear();
			foreach( object obj in nvc.Keys )
			{
				foreach( string val in nvc.GetValues( obj.ToString() ) )
				{
					hl.Add(new Header( obj.ToString(), val) );
				}
			}
		}

		/// <summary>
		/// The getter builds a new array on each call, so editing the returned array does not
		/// change HeaderListIncoming.
		/// </summary>
		public Header[] HeadersIncoming
		{
			get
			{
				return (Header[]) HeaderListIncoming.ToArray(typeof(Header));
			}
			set
			{
				Stuff.ArrayListSet(ref HeaderListIncoming, value);
			}
		}
		public Header[] HeadersOutgoing
		{
			get
			{
				return (Header[]) HeaderListOutgoing.ToArray(typeof(Header));
			}
			set
			{
				Stuff.ArrayListSet(ref HeaderListOutgoing, value);
			}
		}
		public String FileNameLocal = null;
		#region -IComparable Members-
		/// <summary>
		/// bytesProcessed is compared with the arguments swapped, which reverses that key's order
		/// relative to the remote start and hash state keys.
		/// </summary>
		public int CompareTo(object o2)
		{
			Span s2 = (Span)o2;
			int c = Stuff.Compare(offsetRemoteStart, s2.offsetRemoteStart );
			if( c == 0 )
			{
				c = Stuff.Compare( s2.bytesProcessed, bytesProcessed );
				if( c == 0 )
				{
					c = Stuff.Compare( (long)(int)hashValidationState, (long)(int)s2.hashValidationState );
				}
			}
			return c;
		}
		#endregion
		#region Accessors
		public long offsetLocalCurrent
		{
			get
			{
				return offsetLocalStart + bytesProcessed;
			}
		}
		/// <summary>
		/// While active this is the end of the wanted range, otherwise the end of the written data.
		/// For example, with start 0, wanted 1000 and written 300, the result is 1000 when active
		/// and 300 when inactive.
		/// </summary>
		public long offsetLocalNext
		{
			get
			{
				if( !this.Active )
					return offsetLocalStart + bytesProcessed;
				return offsetLocalStart + bytesDesired;
			}
		}
		public long offsetRemoteCurrent
		{
			get
			{
				return offsetRemoteStart + bytesProcessed;
			}
		}
		public long offsetRemoteNext
		{
			get
			{
				if( !this.Active )
					return offsetRemoteStart + bytesProcessed;
				return offsetRemoteStart + bytesDesired;
			}
		}
		#endregion
		private string FilePathLocal
		{
			get
			{
				if( FileNameLocal == null )
					return null;
				return Stuff.ConcatPaths( TransferList.Instance().fs.PathPartials, FileNameLocal );
			}
		}
		/// <summary>
		/// A candidate span qualifies only if its next remote offset equals this span's start and
		/// its local end equals the file length, so its bytes form the file's tail. Opening the
		/// file for writing tests that it can be appended to. Any exception just skips the
		/// candidate.
		/// </summary>
		protected void FileNameLocalCreate()
		{
			if( FileNameLocal != null )
				return;
			foreach( Span span in this.hit.SpanList )
			{
				if( span == this )
					continue;
				if( span.FileNameLocal == null )
					continue;
				if( span.Active )
					continue;
				if( span.Error )
					continue;
				Stream s = null;
				try
				{
					FileInfo fi = new FileInfo(span.FilePathLocal);
				
					if(
						span.offsetRemoteNext == this.offsetRemoteStart
						&& span.bytesProcessed + span.offsetLocalStart == fi.Length )
					{
						// this is reopen the file for writing
						s = fi.OpenWrite();
						// if we make it here, this is a valid file to append to
						s.Close();
						this.offsetLocalStart = span.offsetLocalStart + span.bytesProcessed;
						this.FileNameLocal = span.FileNameLocal;
						return;
					}
				}
				catch(Exception)
				{}
				if( s != null )
					s.Close();
			}
			// this is a new file
			string fnl = this.hit.FileNameRemote.Replace("\\", "_").Replace("/", "_");
			// just in case the first segment is complete but not the whole file
			if( 0 != this.offsetRemoteStart )
				fnl += ".tpart";
			fnl = Stuff.ConcatPaths( TransferList.Instance().fs.PathPartials, fnl );
			fnl = Stuff.FindOrigFileName(fnl);
			// Only the name is kept because FilePathLocal joins it with the partials directory
			// again.
			this.FileNameLocal = Path.GetFileName(fnl);
			this.offsetLocalStart = 0;
		}
		#region IO
		System.IO.Stream st = null;
		public Span( Hit hit )
		{
			this.hit = hit;
		}
		public Span()
		{}
		~Span()
		{
			Close();
		}
		/// <summary>
		/// The span is marked inactive before the stream is flushed and closed, and errors there
		/// are swallowed. Dropping the stream makes the next Write reopen the file at
		/// offsetLocalCurrent.
		/// </summary>
		public void Close()
		{
			this.Active = false;
			if( st != null )
			{
				m.WaitOne();
				try
				{
					st.Flush();
					st.Close();
				}
				catch(Exception)
				{}
				m.ReleaseMutex();
			}
			st = null;
		}
		DbgMutex m_p = null;
		protected DbgMutex m
		{
			get
			{
				if( m_p == null )
					m_p = new DbgMutex();
				return m_p;
			}
		}
		/// <summary>
		/// Writing needs Active set, otherwise it throws. The first write opens with OpenOrCreate
		/// and seeks to offsetLocalStart + bytesProcessed, so it resumes after data already
		/// written. FileShare.Read lets Read open the file meanwhile.
		/// </summary>
		public void Write( byte[] Buf, long offset, int count )
		{
			m.WaitOne();
			try
			{
				if( !this.Active )
					throw new Exception("Can only write into active spans");
				if( st == null )
				{
					if( FileNameLocal == null )
					{
						FileNameLocalCreate();
					}
					st = File.Open( FilePathLocal, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read );
					st.Seek( this.offsetLocalCurrent, SeekOrigin.Begin);
				}
				st.Write( Buf, (int)offset, (int)count );
				dtStop = DateTime.Now;
				// The counter grows only after the write succeeded. A failure is logged, leaves the
				// progress unchanged and is passed on, so the caller stops sending data.
				bytesProcessed += count;
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
				throw;
			}
			finally
			{
				m.ReleaseMutex();
			}
		}
		/// <summary>
		/// Returns without locking when there is no stream, and checks again under the lock. Flush
		/// errors are swallowed.
		/// </summary>
		public void Flush()
		{
			if( st == null )
				return;
			m.WaitOne();
			try
			{
				if( st != null )
					st.Flush();
			}
			catch(Exception)
			{}
			m.ReleaseMutex();
		}
		/// <summary>
		/// Each call opens a new stream positioned at this span's local start, which the caller
		/// must close. ReadWrite sharing lets it coexist with an open writer.
		/// </summary>
		public System.IO.Stream Read()
		{
			Stream st = File.Open( FilePathLocal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
			st.Seek( offsetLocalStart, SeekOrigin.Begin );
			return st;
		}
		#endregion
		/// <summary>
		/// Adjacent spans can share one local file, so this also removes their data. Failures are
		/// logged, not thrown.
		/// </summary>
		public void Delete()
		{
			try
			{
				string fp = FilePathLocal;
				if( fp != null && File.Exists( fp ))
					File.Delete( fp );
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}	
		/// <summary>
		/// Reads fields of hit, so hit must be set.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append( "<Span" );
			sb.AppendFormat( " hc=\"{0}\"",this.GetHashCode() );
			sb.AppendFormat( " err=\"{0}\"", Error );
			sb.AppendFormat( " active=\"{0}\"", Active );
			sb.AppendFormat( " attempts=\"{0}\"", hit.Attempts );
			sb.AppendFormat( " tcConnectLast=\"{0}\"", hit.tcLastConnectAttempt );
			sb.AppendFormat( " tcConnectNext=\"{0}\"", hit.tcEarliestPossibleRetryAttempt );
			sb.AppendFormat( " or_start=\"{0}\"", offsetRemoteStart );
			sb.AppendFormat( " or_curr=\"{0}\"", offsetRemoteCurrent );
			sb.AppendFormat( " or_next=\"{0}\"", offsetRemoteNext );
			sb.AppendFormat( " bytes_proc=\"{0}\"", bytesProcessed );
			sb.AppendFormat( " bytes_des=\"{0}\"", bytesDesired );
			sb.Append( "/>" );
			return sb.ToString();
		}
		/// <summary>
		/// The values are distinct bits. Error tests only Bad, and CompareTo uses the raw integer
		/// value.
		/// </summary>
		[System.Flags]
		public enum HashValidationState : int
		{
			Good = 0x01,
			ProbableGood = 0x02,
			Undone = 0x04,
			ProbableBad = 0x10,
			Bad = 0x20
		}

	}
}
