/*
 * Orders FileInfo objects by last access time, oldest first; objects of other types fail the cast.
 */
using System;
using System.Collections;
using System.IO;

namespace Sysalio.SitePreview.Shell
{
	public class FileLastAccessComparer : IComparer
	{
		public FileLastAccessComparer()
		{
		}

		public int Compare(object fileInfoA, object fileInfoB)
		{
			return DateTime.Compare(((FileInfo)fileInfoA).LastAccessTime, ((FileInfo)fileInfoB).LastAccessTime);
		}
	}
}
