using System;
using System.IO;
using System.Collections;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// The roots of the shared folders: SharedDirectories.txt in the settings folder, one folder a
	/// line, edited by the user. Without the file it is written with the default shared folder,
	/// the one downloads complete into.
	/// </summary>
	public class SharedDirectories
	{
		const string FileName="SharedDirectories.txt";

		public static string[] Load()
		{
			string sFile=Stuff.ConcatPaths(Environment.CurrentDirectory, FileName);

			// The default is the folder ServentManager gives the FileSystem as PathComplete.
			if (!File.Exists(sFile))
				File.WriteAllText(sFile, Stuff.ConcatPaths(Environment.CurrentDirectory, "Shared")+Environment.NewLine);

			// Blank lines are skipped.
			ArrayList a=new ArrayList();
			foreach (string line in File.ReadAllLines(sFile))
			{
				string s=line.Trim();
				if (s.Length>0)
					a.Add(s);
			}

			return (string[])a.ToArray(typeof(string));
		}
	}
}
