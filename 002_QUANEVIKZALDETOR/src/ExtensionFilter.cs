// semicolon (;) seperated list of interesting file types
// KEEP THIS UP TO DATE

using System;
using System.Collections;
using System.IO;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Keeps a set of extensions, each stored with a leading dot, and answers whether a name or a
	/// file's extension is in it. Lookups use the Hashtable's default case-sensitive key
	/// comparison, so ".TXT" does not match ".txt".
	/// </summary>
	public class ExtensionFilter
	{
		public class Vs
		{
			// StandardExtensionsOfInterest
			public static string SafeInterestingFiles = "html;htm;msi;xml;txt;pdf;ps;rtf;doc;tex;mp3;wav;au;aif;aiff;ra;ram;" +
				"mpg;mpeg;asf;qt;mov;avi;mpe;swf;dcr;gif;jpg;jpeg;jpe;png;bmp;tif;tiff;" +
				"zip;gz;gzip;hqx;tar;tgz;z;rmj;lqt;rar;ace;sit;smi;img;ogg;rm;bin;dmg" +
				";wma;mid;midi;wmv;dat;bin";


			// DangerousFiles
			public static string SelfExecuteFiles = "com;exe;bat;cmd;vbs;vbe;js;jse;wsf;wsh";
			/// <summary>
			/// Static fields initialise in textual order, so SelfExecuteFiles is already set when
			/// it is joined here with the extra entries.
			/// </summary>
			public static string DangerousFiles = SelfExecuteFiles + ";" +
				"dll;vir;cpl;ocx";
		}
		protected Hashtable ht = new Hashtable();

		public ExtensionFilter()
		{
		}

		public void Clear()
		{
			ht.Clear();
		}

		public void Add(string extension)
		{
			extension = extension.Trim();
			if(extension.Length == 0)
				return;

			// Adds a dot so keys look like what Path.GetExtension returns; for example "txt" and
			// ".txt" both store ".txt".
			if(!extension.StartsWith("."))
				extension = "." + extension;

			Stuff.HashTableAdd(ht, extension, true);
		}

		public void AddRange(ICollection extensions)
		{
			// Every element must be a string, or the foreach cast throws; blank entries are
			// skipped by Add.
			foreach(string s in extensions)
				Add(s);
		}

		public bool IsMatch(string extension)
		{
			// Path.GetExtension returns null for a null path, so IsFileMatch(null) ends here with
			// false.
			if(extension==null)
				return false;
			return ht.Contains(extension);
		}

		public bool IsFileMatch(string Filename)
		{
			return IsMatch(Path.GetExtension(Filename));
		}
	}
}
