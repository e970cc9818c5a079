using System;
using System.IO;
using System.Linq;
using System.Threading;
using QUANEVIK.ZALDETOR;
using Xunit;

namespace QUANEVIK.Tests
{
	public class ZaldetorCoreTests
	{
		[Fact]
		public void RotatingFileStartsANewFileAtItsSizeAndKeepsItsFileCount()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				RotatingFile rf = new RotatingFile(Path.Combine(dir, "Logs", "log_{0}.txt"), 100, 3, true);
				for (int i = 0; i < 10; i++)
					rf.Append(new string('x', 40));
				rf.Close();
				string[] files = rf.GetFileNames();
				Assert.Equal(new[] { "log_2.txt", "log_3.txt", "log_4.txt" }, files.Select(Path.GetFileName));
				Assert.All(files, f => Assert.Equal(80, new FileInfo(f).Length));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
