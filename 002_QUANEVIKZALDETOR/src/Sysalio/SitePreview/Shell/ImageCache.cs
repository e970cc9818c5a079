/*
 * Stores bitmaps as files in a cache directory under local application data, keyed by string.
 * InitializeImageCache must run once before Current is non-null. Keys map to file names through
 * their hash code, and images that are stored or handed out are tracked as in use. When
 * MaxCacheSize is positive, each store or release deletes the least recently accessed files that
 * are not in use until the total fits.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Remoting.Contexts;

namespace Sysalio.SitePreview.Shell
{
	[Synchronization]
	public class ImageCache : IDisposable
	{
		private const CacheImageFormat DEFAULT_CACHEIMAGEFORMAT = CacheImageFormat.Exif;
		private const long DEFAULT_MAXCACHESIZE = 0L;
		private const string CACHE_FILE_EXTENSION = ".tmp";

		private static ImageCache _Current;
		private static string _CacheDirectory;

		private ImageFormat _ImageFormat;
		private long _MaxCacheSize;
		private ArrayList _InUse;
		private bool disposed = false;

		public static void InitializeImageCache(string dir)
		{
			// Only the first call takes effect; the dir passed in later calls is ignored.
			if (_Current == null)
			{
				_CacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dir);
				if (!Directory.Exists(_CacheDirectory))
				{
					Directory.CreateDirectory(_CacheDirectory);
				}
				_Current = new ImageCache();
			}
		}

		public static ImageCache Current
		{
			get { return _Current; }
		}

		public long CacheSize
		{
			get
			{
				long size = 0;
				FileInfo[] files = new DirectoryInfo(_CacheDirectory).GetFiles();
				foreach (FileInfo file in files)
				{
					size += file.Length;
				}
				return size;
			}
		}

		public int CacheSizeMB
		{
			// Uses integer division, so 1,572,864 bytes (1.5 MB) reports 1.
			get { return Convert.ToInt32(CacheSize / 1048576L); }
		}

		public long MaxCacheSize
		{
			get { return _MaxCacheSize; }
			set
			{
				_MaxCacheSize = value;
				CheckImageCache();
			}
		}

		public CacheImageFormat Format
		{
			get
			{
				// ImageFormat.ToString gives names such as "Jpeg" for the built-in formats;
				// anything else reads back as Exif.
				switch (_ImageFormat.ToString())
				{
					case "Bmp":
						return CacheImageFormat.Bmp;
					case "Tiff":
						return CacheImageFormat.Tiff;
					case "Exif":
						return CacheImageFormat.Exif;
					case "Jpeg":
						return CacheImageFormat.Jpeg;
					default:
						return CacheImageFormat.Exif;
				}
			}
			set
			{
				switch (value)
				{
					case CacheImageFormat.Bmp:
						_ImageFormat = ImageFormat.Bmp;
						break;
					case CacheImageFormat.Tiff:
						_ImageFormat = ImageFormat.Tiff;
						break;
					case CacheImageFormat.Jpeg:
						_ImageFormat = ImageFormat.Jpeg;
						break;
					case CacheImageFormat.Exif:
						_ImageFormat = ImageFormat.Exif;
						break;
				}
			}
		}

		private ImageCache()
		{
			// The MaxCacheSize setter runs CheckImageCache before _InUse exists. This is harmless
			// only because the default of 0 makes the check return before it touches _InUse.
			MaxCacheSize = DEFAULT_MAXCACHESIZE;
			Format = DEFAULT_CACHEIMAGEFORMAT;
			_InUse = new ArrayList();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			disposed = true;
		}

		public void StoreImageInCache(string key, Bitmap bmp)
		{
			try
			{
				string fileName = GetFileName(key);
				bmp.Save(fileName, _ImageFormat);
				MarkFileInUse(fileName);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Could not save disk cache item. " + ex.ToString());
			}
			CheckImageCache();
		}

		public Bitmap GetImageFromCache(string key)
		{
			Bitmap bmp = null;
			try
			{
				string fileName = GetFileName(key);
				FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				using (Bitmap source = new Bitmap(stream))
				{
					// The decoded image is copied, so the returned Bitmap does not depend on the
					// stream closed below. The method returns null if the file is missing or
					// cannot be read.
					bmp = new Bitmap(source);
				}
				stream.Close();
				MarkFileInUse(fileName);
			}
			catch
			{
				Trace.WriteLine("Could not retrieve cached item.");
			}
			return bmp;
		}

		public void DeleteImageFromCache(string key)
		{
			try
			{
				File.Delete(GetFileName(key));
			}
			catch
			{
				Trace.WriteLine("Could not delete cached item.");
			}
		}

		public bool InCache(string key)
		{
			string fileName = GetFileName(key);
			return File.Exists(fileName);
		}

		public bool IsValid(string key, int lifetime)
		{
			string fileName = GetFileName(key);
			if (File.Exists(fileName))
			{
				// lifetime is in minutes, counted from the last write. A file written 10 minutes
				// ago is valid for a lifetime of 15 but not of 10.
				TimeSpan age = DateTime.Now.Subtract(File.GetLastWriteTime(fileName));
				return age.TotalMinutes < lifetime;
			}
			return false;
		}

		public void ReleaseImage(string key)
		{
			string fileName = GetFileName(key);
			// Once released, the file can be evicted, so a size check follows.
			_InUse.Remove(fileName);
			CheckImageCache();
		}

		public void ClearImageCache()
		{
			string[] files = Directory.GetFiles(_CacheDirectory);
			foreach (string file in files)
			{
				if (!_InUse.Contains(file))
				{
					try
					{
						File.Delete(file);
					}
					catch
					{
					}
				}
			}
		}

		private void MarkFileInUse(string fileName)
		{
			if (!_InUse.Contains(fileName))
			{
				_InUse.Add(fileName);
			}
		}

		private string GetFileName(string key)
		{
			// Two keys with the same hash code share one file and overwrite each other.
			return Path.Combine(_CacheDirectory, key.GetHashCode().ToString() + CACHE_FILE_EXTENSION);
		}

		private void CheckImageCache()
		{
			// A MaxCacheSize of 0 or less turns eviction off.
			if (MaxCacheSize > 0)
			{
				long size = CacheSize;
				if (size > MaxCacheSize)
				{
					FileInfo[] files = new DirectoryInfo(_CacheDirectory).GetFiles();
					// Files are sorted oldest access first. Example: with a maximum of 100 MB, 130
					// MB in use and unused files of 20 MB each, two deletions bring the total to
					// 90 MB and the loop stops.
					Array.Sort(files, new FileLastAccessComparer());
					foreach (FileInfo file in files)
					{
						if (!_InUse.Contains(file.FullName))
						{
							// A file that cannot be deleted is skipped, and its size still counts
							// towards the total.
							try
							{
								file.Delete();
								size -= file.Length;
							}
							catch
							{
							}
							if (size <= MaxCacheSize)
							{
								break;
							}
						}
					}
				}
			}
		}
	}
}
