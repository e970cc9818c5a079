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
		public void RawWritesAndReadsLittleEndianAndHex()
		{
			byte[] b = new byte[14];
			Raw.WriteUInt16ToBuf(b, 0, 0x1234);
			Raw.WriteInt32ToBuf(b, 2, -2);
			Raw.WriteInt64ToBuf(b, 6, 0x0102030405060708L);
			Assert.Equal("3412FEFFFFFF0807060504030201", Raw.Buf2HexString(b));
			b = Raw.HexString2Buf("3412FEFFFFFF0807060504030201");
			Assert.Equal(0x1234, Raw.ReadUInt16FromBuf(b, 0));
			Assert.Equal(-2, Raw.ReadInt32FromBuf(b, 2));
			Assert.Equal(0x0102030405060708L, Raw.ReadInt64FromBuf(b, 6));
		}

		[Fact]
		public void StatsChildrenRollUpIntoTheirParent()
		{
			Stats parent = new Stats(null, "Totals");
			Stats[] children = { new Stats(parent), new Stats(parent) };
			Thread[] threads = new Thread[4];
			for (int i = 0; i < threads.Length; i++)
			{
				Stats child = children[i % 2];
				threads[i] = new Thread(() => { for (int j = 0; j < 10000; j++) child.Increment("Packets"); });
				threads[i].Start();
			}
			foreach (Thread t in threads)
				t.Join();
			Assert.Equal(20000, children[0].GetVal("Packets"));
			Assert.Equal(40000, parent.GetVal("Packets"));
		}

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
