// Stand-in for ComponentOne C1.C1Zip.C1ZipFile (the commercial C1.C1Zip is not available here).
// It has the members QUANEVIK.Servent's ReportErrors.cs uses and writes the zip with DotNetZip's
// Ionic.Zip.ZipFile.
using System;
using Ionic.Zip;

namespace C1.C1Zip
{
	public enum CompressionLevelEnum
	{
		DefaultCompression,
		BestCompression,
	}

	/// <summary>
	/// A zip file on disk: Create makes it empty, each Entries.Add writes the files into it.
	/// </summary>
	public class C1ZipFile
	{
		public CompressionLevelEnum CompressionLevel = CompressionLevelEnum.DefaultCompression;
		public readonly C1ZipEntryCollection Entries;

		private ZipFile zip;
		private string fileName;

		public C1ZipFile()
		{
			Entries = new C1ZipEntryCollection(this);
		}

		/// <summary>
		/// Makes a new, empty zip file at fileName, replacing any file there.
		/// </summary>
		public void Create(string fileName)
		{
			this.fileName = fileName;
			zip = new ZipFile();
			zip.Save(fileName);
		}

		public void Close()
		{
			zip.Dispose();
			zip = null;
		}

		/// <summary>
		/// Stores each file under its own name (no folders) and saves the zip.
		/// </summary>
		internal void Add(string[] fileNames)
		{
			zip.CompressionLevel = CompressionLevel == CompressionLevelEnum.BestCompression
				? Ionic.Zlib.CompressionLevel.BestCompression
				: Ionic.Zlib.CompressionLevel.Default;
			foreach (string f in fileNames)
				zip.AddFile(f, "");
			zip.Save(fileName);
		}
	}

	/// <summary>
	/// The entries of a C1ZipFile.
	/// </summary>
	public class C1ZipEntryCollection
	{
		private readonly C1ZipFile zipFile;

		internal C1ZipEntryCollection(C1ZipFile zipFile)
		{
			this.zipFile = zipFile;
		}

		public void Add(string[] fileNames)
		{
			zipFile.Add(fileNames);
		}
	}
}
