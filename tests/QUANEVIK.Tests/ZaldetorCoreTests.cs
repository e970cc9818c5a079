/*
 * Checks behaviours of the ZALDETOR library, each in its own xUnit fact that builds its inputs,
 * calls the library and asserts on the result. Tests that touch the disk work under a fresh random
 * temp path and delete it in finally, so runs share no files.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Caching;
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
				// The expected names and sizes show the rule: two 40-character appends make 80
				// bytes, and a third would pass 100, so a new file starts. Ten appends fill five
				// files, numbered 0 to 4, and only the newest three are kept.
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

		[Fact]
		public void CsvFieldWithALineBreakParsesBackAsOneRow()
		{
			// FormatLine has to quote the field so the CRLF inside it doesn't split the row when
			// ParseText reads it back.
			IList rows = CSV.ParseText(CSV.FormatLine(new object[] { "a\r\nb", "c" }));
			Assert.Single(rows);
			Assert.Equal(new object[] { "a\r\nb", "c" }, ((ArrayList)rows[0]).ToArray());
		}

		[Fact]
		public void CacheBinsFindsTheNewestValueOfAKeyAddedAgainAfterTheBinsWrap()
		{
			// One entry a bin: "k" first lands in bin 2, then again in bin 0 after the wrap.
			CacheBins c = new CacheBins(3);
			c.Add("a", 1);
			c.Add("b", 2);
			c.Add("k", "old");
			c.Add("k", "new");
			object o;
			// Find has to return the later value, not the older "k" entry that is still in bin 2.
			Assert.True(c.Find("k", out o));
			Assert.Equal("new", o);
		}

		public class Holder
		{
			public string Name;
		}

		[Fact]
		public void ConfigurationLoadsASavedValueIntoAVariableThatIsNull()
		{
			string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				File.WriteAllText(file, "<settings><var varname=\"h.Name\">saved</var></settings>");
				Holder h = new Holder();
				Hashtable ht = new Hashtable();
				ht.Add("h", h);
				// The table maps "h" to the holder, so "h.Name" in the file names its field, which
				// starts out null.
				new Configuration(file, "<var varname=\"h.Name\" />", ht, false).Load(null);
				Assert.Equal("saved", h.Name);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void FreeNameForATakenNumberedNameStaysInItsFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				Directory.CreateDirectory(dir);
				// The name ends in a number after a space and has parentheses. The returned path
				// must stay in dir and exist on disk.
				string taken = Path.Combine(dir, "Symphony (live) 2.mp3");
				File.WriteAllText(taken, "x");
				string path = Stuff.FindOrigFileName(taken);
				Assert.Equal(dir, Path.GetDirectoryName(path));
				Assert.True(File.Exists(path));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void SettingsFileCanBeSavedAgainAfterItIsLoaded()
		{
			string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
				nvc.Add("urn:sha1:A", "/music/a.mp3");
				Stuff.NameValueCollectionSave(file, nvc);
				Assert.Equal("/music/a.mp3", Stuff.NameValueCollectionLoad(file)["urn:sha1:A"]);
				nvc.Add("urn:sha1:B", "/music/b.mp3");
				// This overwrites the file that NameValueCollectionLoad has just read. The second
				// load has to see the added key.
				Stuff.NameValueCollectionSave(file, nvc);
				Assert.Equal("/music/b.mp3", Stuff.NameValueCollectionLoad(file)["urn:sha1:B"]);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void MimeExpressionMatchesATypeWithAPlusSign()
		{
			System.Text.RegularExpressions.Regex r = Stuff.RegexCommon.MimeExpression2Regex("text/*; image/svg+xml");
			Assert.Matches(r, "image/svg+xml");
			Assert.Matches(r, "text/plain");
			Assert.DoesNotMatch(r, "image/png");
		}

		[Fact]
		public void NamedNumComparesWithNullWithoutThrowing()
		{
			Comparers.NamedNum size = null;
			// The == operator must handle a null operand on either side without dereferencing it.
			Assert.True(size == null);
			Assert.True(Comparers.NamedNum.Empty0 != size);
		}

		[Fact]
		public void EffectWithoutAnimationKeepsTheWindowRespondingWhileItLasts()
		{
			using (System.Windows.Forms.Panel page = new System.Windows.Forms.Panel())
			{
				// The effect calls back through the page's handle.
				IntPtr handle = page.Handle;
				bool complete = false;
				new QUANEVIK.ZALDETOR.Forms.VisualEffectNone(page, 1500, delegate { complete = true; }).Start();
				int longest = 0;
				// The callback sets complete after the 1500 ms effect. Each DoEvents call is timed
				// on its own, and the longest is kept.
				while (!complete)
				{
					int tc = Environment.TickCount;
					System.Windows.Forms.Application.DoEvents();
					longest = Math.Max(longest, Environment.TickCount - tc);
					Thread.Sleep(10);
				}
				// Any single call that lasted a second or more means the effect held the UI thread
				// instead of returning between messages.
				Assert.True(longest < 1000, "the window was held for " + longest + " ms");
			}
		}
	}
}
