using System;
using System.IO;
using System.Text;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// A LocalFileID maintains a local file's full name, creation timestamp, last write time, and length. A compact
	/// identifier (the "ID") for the entry can be generated to test for local file equivalency.
	/// </summary>
	[Serializable()]
	public class LocalFileID
	{
		public string Name;
		private string FullName_p;
		private DateTime CreationTime_p;
		private DateTime LastModified_p;
		private long Length_p;
		private long ID_p;

		public string FullName
		{
			get
			{
				return FullName_p;
			}
			set
			{
				FullName_p = PathKey(value);
				ID_p = 0;
			}
		}
		/// <summary>
		/// A path as paths are compared here: lower case where file names ignore case (Windows);
		/// elsewhere the lower-cased path would name no file.
		/// </summary>
		public static string PathKey(string path)
		{
			return '\\' == Path.DirectorySeparatorChar ? path.ToLower() : path;
		}
		public DateTime CreationTime
		{
			get
			{
				return CreationTime_p;
			}
			set
			{
				CreationTime_p = value;
				ID_p = 0;
			}
		}
		public DateTime LastModified
		{
			get
			{
				return LastModified_p;
			}
			set
			{
				LastModified_p = value;
				ID_p = 0;
			}
		}
		public long Length
		{
			get
			{
				return Length_p;
			}
			set
			{
				Length_p = value;
				ID_p = 0;
			}
		}

		public LocalFileID()
		{
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<LocalFileID");
			sb.AppendFormat(" FullName=\"{0}\"", FullName);
			sb.AppendFormat(" CreationTime=\"{0}\"", CreationTime);
			sb.AppendFormat(" LastModified=\"{0}\"", LastModified);
			sb.AppendFormat(" Length=\"{0}\"", Length);
			sb.AppendFormat(" GetHashCode=\"{0}\"", GetHashCode());
			sb.Append("/>");
			return sb.ToString();
		}

		public LocalFileID(string FullName)
		{
			FileInfo fi = new FileInfo(FullName);
			Name = fi.Name;
			this.FullName = fi.FullName;
			CreationTime = fi.CreationTime;
			LastModified = fi.LastWriteTime;
			Length = fi.Length;
		}

		/// <summary>
		/// The ID is computed lazily and cached. Each setter resets it to 0 to force a recompute,
		/// and a computed 0 is stored as 1 so the cache test stays valid. Timestamps count in whole
		/// seconds, since 10,000,000 ticks make one second. The path is lower-cased in the FullName
		/// setter where file names ignore case.
		/// </summary>
		public long ID
		{
			get
			{
				if (0 == ID_p)
				{
					long h = 0;
					h = h * 131 + LastModified.Ticks / 10000000L; //10MM ticks/sec -->10 ticks/usec
					for (int i = FullName.Length - 1; i >= 0; i--)
						h = h * 131 + (int)FullName_p[i];
					h = h * 131 + CreationTime.Ticks / 10000000L;
					h = h * 131 + Length;
					this.ID_p = h == 0 ? 1 : h;
				}
				return ID_p;
			}
		}

		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		public override bool Equals(object o)
		{
			if (null != o && o is LocalFileID)
			{
				LocalFileID lfi = (LocalFileID)o;
				// ID is only a hash, so every field is compared as well. The timestamps are
				// compared at the same one-second precision.
				return lfi.ID == ID && lfi.Length == Length && lfi.FullName == FullName && lfi.CreationTime.Ticks / 10000000L == CreationTime.Ticks / 10000000L && lfi.LastModified.Ticks / 10000000L == LastModified.Ticks / 10000000L;
			}
			return false;
		}

		public bool Validate(string FullName)
		{
			if (null == FullName)
				FullName = this.FullName;
			// Reads the file from disk again, so a missing file throws from FileInfo.Length
			// instead of returning false.
			LocalFileID newlfi = new LocalFileID(FullName);
			return this.Equals(newlfi);
		}
	}
}
