// A stand-in for the content-type entries Windows keeps in its registry and Mono's registry lacks: reads
// Debian's /etc/mime.types (package media-types; or the file given as the first argument) and writes,
// through Microsoft.Win32.Registry, HKCR\.<ext> "Content Type" = <type> for each extension and
// HKLM\SOFTWARE\Classes\MIME\Database\Content Type\<type> "Extension" = .<ext> (the type's first extension).
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace MimeRegistryStandIn
{
	/// <summary>
	/// Console entry point: MimeRegistry.exe [mime.types].
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			string file = args.Length > 0 ? args[0] : "/etc/mime.types";
			int count = 0;
			foreach (string line in File.ReadAllLines(file))
			{
				string[] words = line.Split(new char[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length < 2 || words[0].StartsWith("#"))
				{
					continue;
				}
				for (int i = 1; i < words.Length; i++)
				{
					Write(Registry.ClassesRoot, "." + words[i], "Content Type", words[0]);
					count++;
				}
				Write(Registry.LocalMachine, @"SOFTWARE\Classes\MIME\Database\Content Type\" + words[0], "Extension", "." + words[1]);
			}
			Console.WriteLine("MimeRegistry: {0} extensions from {1}", count, file);
			// Mono's registry saves each written key from a timer of its own, 3 s later. Mono aborts its timer
			// thread at exit, and an abort while that thread sorts the keys' timers ends the process with exit
			// code 1; so the timers are waited out.
			Thread.Sleep(4000);
		}

		static void Write(RegistryKey root, string name, string value, string data)
		{
			RegistryKey key = root.CreateSubKey(name);
			key.SetValue(value, data);
			key.Close();
		}
	}
}
