/*
 * Maps file extensions and content types to each other through the Windows registry, and finds an
 * icon path for a content type. Results are cached in static hashtables: extension to content type
 * one entry at a time, content type to extension as one table built lazily from the MIME database,
 * and content types whose icon lookup failed. A shared mutex guards the first two caches, and a
 * lock on its own table guards the icon cache.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using System.Web;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Web.Services.Protocols;
using System.Drawing;

namespace QUANEVIK.ZALDETOR
{
	public class ContentTypeStuff
	{
		static private DbgMutex mContentType = new DbgMutex();
		
		static private Hashtable htExtensionContentType = new Hashtable();
		static public string ContentTypeFromFileName(string FileName)
		{
			try
			{
				// Path.GetExtension keeps the leading dot, so "a.txt" looks up the HKCR key .txt,
				// and an exception from a bad path gives "".
				return ContentTypeFromExtension(Path.GetExtension(FileName));
			}
			catch (Exception)
			{
			}
			return "";
		}
		static public string ContentTypeFromExtension(string Extension)
		{
			object ret = Stuff.HashTableFind(htExtensionContentType, Extension, null);
			if (ret != null)
			{
				return (string)ret;
			}
			// Cache misses are looked up while holding the mutex, so registry reads and cache
			// writes from several callers don't overlap.
			mContentType.WaitOne();
			
			try
			{
				// look for this type of file in the registry
				RegistryKey dot_Extension_key = Registry.ClassesRoot.OpenSubKey(string.Format("{0}", Extension));
				// A missing key makes GetValue throw on null, so ret stays null, nothing is cached
				// and the next call reads the registry again.
				ret = (string)dot_Extension_key.GetValue("Content Type");
				dot_Extension_key.Close();
				// A key without the value caches "", so later calls skip the registry.
				ret = ret == null ? "" : ret;
				htExtensionContentType[Extension] = ret;
			}
			catch (Exception)
			{
			}

			mContentType.ReleaseMutex();
			return (string)ret;
		}
		
		static Hashtable ExtensionFromContentType_p = null;
		static public void ExtensionFromContentTypeReset()
		{
			mContentType.WaitOne();
			// The next ExtensionFromContentType call rebuilds the table from the registry.
			ExtensionFromContentType_p = null;
			mContentType.ReleaseMutex();
		}
		static public string ExtensionFromContentType(string ContentType)
		{
			Hashtable htList = ExtensionFromContentType_p;
			if (htList == null)
			{
				mContentType.WaitOne();
				// Checked again after taking the mutex, so a table another thread built in the
				// meantime is not built twice.
				if (ExtensionFromContentType_p == null)
				{
					htList = new Hashtable();
				
					RegistryKey mime_database = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\MIME\Database\Content Type");
					// A registry without the MIME database (Mono's) gives an empty table.
					if (mime_database != null)
					foreach (string keyname in mime_database.GetSubKeyNames())
					{
						RegistryKey Version_key = null;
						try
						{
							Version_key = mime_database.OpenSubKey(keyname);
							String Extension = (string)Version_key.GetValue("Extension");
							if (Extension != null && Extension.Length > 0)
							{
								// Subkey names are the content types, so "text/plain" maps to its
								// Extension value, and empty values are skipped.
								htList[keyname] = Extension;
							}
						}
						catch (Exception)
						{
						}
						if (Version_key != null) { Version_key.Close(); }
					}
					if (mime_database != null)
						mime_database.Close();
					
					ExtensionFromContentType_p = htList;
				}
				htList = ExtensionFromContentType_p;
				mContentType.ReleaseMutex();
			}
			
			// An unknown content type gives null.
			return (string)Stuff.HashTableFind(htList, ContentType, null);
		}
		
		static readonly Hashtable htNoIconPath = new Hashtable();
		static public string IconPathFromContentType(string ContentType)
		{
			if (Stuff.StringHasNoData(ContentType)) {return null;}
			// A content type that failed before returns null without touching the registry.
			if (htNoIconPath.Contains(ContentType)) {return null;}
			
			lock(htNoIconPath)
			{
				// use the software mime database, find file extension for this contnet type
				RegistryKey key = null;
				string path = null;
				string DEFAULT_KEY = "";
				try
				{
					string TheKey = string.Format(@"SOFTWARE\Classes\MIME\Database\Content Type\{0}", ContentType);
					key = Registry.LocalMachine.OpenSubKey(TheKey);
					if (key != null)
					{
						string extension = (string)key.GetValue("Extension");
						key.Close(); key = null;
						
						// use the software mime database, find what opens that file
						TheKey = string.Format(@"SOFTWARE\Classes\{0}", extension);
						// The chain goes from content type to extension, from the extension key's
						// DEFAULT_KEY value to the handler key, and from the handler's DefaultIcon
						// value to the path.
						key = Registry.LocalMachine.OpenSubKey(TheKey);
						string Open = (string)key.GetValue(DEFAULT_KEY);
						key.Close(); key = null;
						
						// find the icon for what opens it
						TheKey = string.Format(@"SOFTWARE\Classes\{0}\DefaultIcon", Open);
						key = Registry.LocalMachine.OpenSubKey(TheKey);
						path =  (string)key.GetValue(DEFAULT_KEY);
						key.Close(); key = null;
					}
				}
				catch (Exception ex)
				{
					DebugMessages.WriteException(ex, string.Format("No Icon for {0}", ContentType));
					// A failure anywhere in the chain marks the content type, so later calls
					// return null at once; a content type with no MIME key returns null but is not
					// marked.
					Stuff.HashTableAdd(htNoIconPath, ContentType, true);
				}
				// Closes a key left open when an exception cut the chain short.
				if (key != null) {key.Close();}
				return path;
			}
		}
		
		static public Icon IconFromContentType(string ContentType)
		{
			return Shell.ExtractIcon(IconPathFromContentType(ContentType));
		}
	}
}
