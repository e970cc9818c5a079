using System;
using System.Collections;
using System.IO;
using System.Text;

namespace QUANEVIK.ZALDETOR {
	/// <summary>
	/// An append-only text log spread over numbered files. The path pattern holds {0}, replaced
	/// by a file number that grows by one each time the current file would pass MaxBytes; only
	/// the newest MaxFiles files are kept. Missing folders are created.
	/// </summary>
	public class RotatingFile {
		public readonly string PathPattern;
		public readonly int MaxBytes;
		public readonly int MaxFiles;

		private readonly string folder;
		private readonly string prefix;
		private readonly string suffix;
		private static readonly Encoding encoding = new UTF8Encoding(false);

		private int index;
		private long size;
		private StreamWriter sw = null;

		public RotatingFile(string PathPattern, int MaxBytes, int MaxFiles) : this(PathPattern, MaxBytes, MaxFiles, false) {}
		/// <param name="ContinueLast">
		/// true to keep appending to the newest existing file (for logs read back across runs);
		/// false to start a new file
		/// </param>
		public RotatingFile(string PathPattern, int MaxBytes, int MaxFiles, bool ContinueLast) {
			this.PathPattern = PathPattern;
			this.MaxBytes = MaxBytes;
			this.MaxFiles = MaxFiles;

			folder = Path.GetDirectoryName(PathPattern);
			string name = Path.GetFileName(PathPattern);
			int i = name.IndexOf("{0}");
			prefix = name.Substring(0, i);
			suffix = name.Substring(i + 3);
			if (folder.Length > 0)
				Directory.CreateDirectory(folder);

			int[] existing = Indexes();
			if (existing.Length == 0) {
				index = 0;
			} else {
				index = existing[existing.Length - 1];
				if (!ContinueLast)
					index++;
			}
			size = File.Exists(FileName(index)) ? new FileInfo(FileName(index)).Length : 0;
			Trim();
		}

		private string FileName(int i) {
			return Path.Combine(folder, prefix + i.ToString() + suffix);
		}

		/// <summary>Numbers of the files on disk, ascending.</summary>
		private int[] Indexes() {
			ArrayList al = new ArrayList();
			foreach (string f in Directory.GetFiles(folder.Length > 0 ? folder : ".", prefix + "*" + suffix)) {
				string name = Path.GetFileName(f);
				if (name.Length <= prefix.Length + suffix.Length)
					continue;
				string num = name.Substring(prefix.Length, name.Length - prefix.Length - suffix.Length);
				int i;
				if (int.TryParse(num, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out i) && num == i.ToString())
					al.Add(i);
			}
			al.Sort();
			return (int[])al.ToArray(typeof(int));
		}

		/// <summary>Deletes all but the newest MaxFiles files.</summary>
		private void Trim() {
			foreach (int i in Indexes()) {
				if (i <= index - MaxFiles) {
					try {
						File.Delete(FileName(i));
					} catch (IOException) {
					}
				}
			}
		}

		private void Write(string s, bool mayRotate) {
			int n = encoding.GetByteCount(s);
			if (mayRotate && size > 0 && size + n > MaxBytes) {
				Close();
				index++;
				size = 0;
				Trim();
			}
			if (sw == null) {
				FileStream fs = new FileStream(FileName(index), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				sw = new StreamWriter(fs, encoding);
				// Written through, so the log holds every line even when the process ends at once.
				sw.AutoFlush = true;
			}
			sw.Write(s);
			size += n;
		}

		/// <summary>Starts a new file first if s would take the current one past MaxBytes.</summary>
		public void Append(string s) {
			lock (this) Write(s, true);
		}

		/// <summary>Ends the line in the current file, never starting a new one.</summary>
		public void AppendLineFeed() {
			lock (this) Write(Environment.NewLine, false);
		}

		public void Flush() {
			lock (this) {
				if (sw != null)
					sw.Flush();
			}
		}

		/// <summary>Closes the current file; a later Append opens it again.</summary>
		public void Close() {
			lock (this) {
				if (sw != null) {
					sw.Close();
					sw = null;
				}
			}
		}

		/// <summary>Full paths of the files on disk, oldest first, after flushing.</summary>
		public string[] GetFileNames() {
			lock (this) {
				Flush();
				int[] ii = Indexes();
				string[] ret = new string[ii.Length];
				for (int i = 0; i < ii.Length; i++)
					ret[i] = FileName(ii[i]);
				return ret;
			}
		}
	}
}
