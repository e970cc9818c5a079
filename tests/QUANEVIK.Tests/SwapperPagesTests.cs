using System;
using System.IO;
using System.Windows.Forms;
using QUANEVIK.Swapper;
using QUANEVIK.ZALDETOR;
using Xunit;

namespace QUANEVIK.Tests
{
	/// <summary>
	/// SharedDirectories reads the process-wide current directory and the dialog runs a modal
	/// loop, so these run alone.
	/// </summary>
	[CollectionDefinition("SwapperPages", DisableParallelization = true)]
	public class SwapperPagesCollection
	{
	}

	[Collection("SwapperPages")]
	public class SwapperPagesTests
	{
		[Fact]
		public void SharedDirectoriesWritesTheDefaultFileAndReadsTheEditedOne()
		{
			string saved = Environment.CurrentDirectory;
			string dir = Path.Combine(Path.GetTempPath(), "SwapperPagesTests" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				Environment.CurrentDirectory = dir;
				string shared = string.Format("{0}{1}Shared", Environment.CurrentDirectory, Path.DirectorySeparatorChar);
				string file = Path.Combine(Environment.CurrentDirectory, "SharedDirectories.txt");

				Assert.Equal(new string[] { shared }, SharedDirectories.Load());
				Assert.Equal(new string[] { shared }, File.ReadAllLines(file));

				string music = Path.Combine(dir, "Müsic");
				File.WriteAllLines(file, new string[] { shared, "", "  " + music + "  " });
				Assert.Equal(new string[] { shared, music }, SharedDirectories.Load());
			}
			finally
			{
				Environment.CurrentDirectory = saved;
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void SimpleTextboxDialogUpdatesTheLiveBoxAsYouTypeAndCancelLetsTheCallerRestoreIt()
		{
			TextBox textboxFilter = new TextBox();
			textboxFilter.Text = "mp3";
			string seenWhileTyping = null;

			// As SearchTabPage.FilterResults does.
			SimpleTextboxDialog stbd = new SimpleTextboxDialog();
			string sFilter = textboxFilter.Text;
			stbd.Init("Filter Results...", "Type in the filname filter", textboxFilter);
			Assert.Equal("mp3", stbd.textBox.Text);
			stbd.Shown += delegate
			{
				stbd.textBox.Text = "ogg";
				seenWhileTyping = textboxFilter.Text;
				stbd.CancelButton.PerformClick();
			};
			stbd.ShowDialog();
			if (Ternary.False == stbd.CloseState)
				textboxFilter.Text = sFilter;

			Assert.Equal("ogg", seenWhileTyping);
			Assert.Equal(Ternary.False, stbd.CloseState);
			Assert.Equal("mp3", textboxFilter.Text);
			stbd.Dispose();
		}
	}
}
