using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using QUANEVIK.Servent;
using QUANEVIK.Servent.Extensions;
using QUANEVIK.Swapper;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUANEVIK.Tests
{
	/// <summary>
	/// The one App of the test process, built as App.Main's Starter builds it, in its own settings
	/// folder. The Starter's fatal-error prompts are unhooked so a failing test cannot block on a
	/// message box.
	/// </summary>
	public class AppFixture
	{
		public readonly App app;
		public readonly string dir = Path.Combine(Path.GetTempPath(), "AppTests" + Guid.NewGuid().ToString("N"));

		public AppFixture()
		{
			Directory.CreateDirectory(dir);
			Environment.CurrentDirectory = dir;
			DebugMessages.log = new RotatingFile(Path.Combine(dir, "errors_{0}.txt"), 32768, 32);
			App.Starter = new QUANEVIK.Swapper.Starter();
			App.Starter.AppKey = "Swapper";
			AppDomain.CurrentDomain.UnhandledException -= (UnhandledExceptionEventHandler)Delegate.CreateDelegate(typeof(UnhandledExceptionEventHandler), App.Starter, "UEEH");
			Application.ThreadException -= (System.Threading.ThreadExceptionEventHandler)Delegate.CreateDelegate(typeof(System.Threading.ThreadExceptionEventHandler), App.Starter, "AUTE");
			app = App.Instance();
			// The window lives on the thread that pumps messages, where the App's BeginInvoke
			// calls (dialogs, finished downloads) run.
			UiThread.Run(() => { IntPtr h = app.Handle; });
		}

		/// <summary>Every peer here is 127.0.0.1, which the denial-of-service counters would black out.</summary>
		public static void Whitelist(ServentManager sm)
		{
			sm.serv.DOS.AddToWhitelist(System.Net.IPAddress.Loopback, int.MaxValue);
			sm.servU.DOS.AddToWhitelist(System.Net.IPAddress.Loopback, int.MaxValue);
		}

		bool started;

		/// <summary>
		/// Starts the App's servent once for the process, as App.Initialize2 and 3 do, on a free
		/// port with GUESS on (TCP and UDP share the port), multicast on this machine and no
		/// Auto Connect.
		/// </summary>
		public void StartServent()
		{
			if (started)
				return;
			started = true;
			// Completed-transfer records have one folder per process, named by the first file
			// system built; an earlier fixture's folder may be gone.
			FileSystem.TInfoPath = Path.Combine(dir, "Transfers", "Complete");
			ExtensionDataGuess.Vs.On = true;
			ServentGnutella.Vs.MulticastGnutella = "127.0.0.1:" + WebserverFixture.FreePort();
			app.serventManager.AutoConnect = false;
			app.serventManager.LocalServerPortDesired = (ushort)WebserverFixture.FreePort();
			app.serventManager.Run();
			ExtensionDataGuess.Vs.On = false;
			Whitelist(app.serventManager);
			app.PageDownloads.Init(app.serventDownloads.transfers);
			app.PageSearches.Init(app.serventDownloads.transfers);
		}
	}

	[CollectionDefinition("App")]
	public class AppCollection : ICollectionFixture<AppFixture>
	{
	}

	/// <summary>Counts the exceptions that the program logs through DebugMessages.</summary>
	public class LoggedExceptions : TraceListener
	{
		public int Count;
		public string Last;
		bool next;
		public LoggedExceptions() { Trace.Listeners.Add(this); }
		public override void Write(string s) {}
		public override void WriteLine(string s)
		{
			if (next)
				Last = s;
			next = s.Contains("Exception Occurred ---") && s.Contains("vvv");
			if (next)
				Count++;
		}
		protected override void Dispose(bool disposing) { Trace.Listeners.Remove(this); base.Dispose(disposing); }
	}

	[Collection("App")]
	public class AppTests
	{
		readonly AppFixture f;
		public AppTests(AppFixture f)
		{
			this.f = f;
			Environment.CurrentDirectory = f.dir;
		}

		[Fact]
		public void AppBuildsItsTenPagesAndSavesSettingsThatLoadBack()
		{
			PageManager pm = (PageManager)typeof(App).GetField("pm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f.app);
			Assert.Equal(10, pm.Pages.Count);
			Assert.Equal(new string[] {"Home", "Search", "Downloads", "Connections", "Shared Files", "Monitor", "Hosts", "Stats", "Trace", "Debug"}, PageTitles(f.app));

			f.app.MinimizeToSystemTray = true;
			f.app.Save();
			Assert.Contains("gui.MinimizeToSystemTray", File.ReadAllText(Path.Combine(f.dir, "Swapper.xml")));
			f.app.MinimizeToSystemTray = false;
			f.app.config.Load(null);
			Assert.True(f.app.MinimizeToSystemTray);
		}

		static string[] PageTitles(App app)
		{
			ArrayList titles = new ArrayList();
			foreach (XButton b in (ArrayList)typeof(App).GetField("PageButtons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app))
				titles.Add(b.Text);
			return (string[])titles.ToArray(typeof(string));
		}

		[Fact]
		public void OptionsFormSubmitsAndTheSettingSurvivesAReload()
		{
			// As in the program, Options is used after Initialize3 has given the pages their lists;
			// a page refreshed before that logs an exception this test counts.
			f.StartServent();
			using (LoggedExceptions logged = new LoggedExceptions())
			{
				Control form = f.app.config.CreateForm(f.app.SettingsViewPermissionsString + ";adv;dev");
				Control port = form.Controls.Find("serventManager.LocalServerPortDesired", true)[0];
				port.Text = "6350";
				Assert.True(f.app.config.Submit(form));
				Assert.True(0 == logged.Count, logged.Last);
			}
			f.app.serventManager.LocalServerPortDesired = 6346;
			f.app.config.Load(null);
			Assert.Equal(6350, f.app.serventManager.LocalServerPortDesired);
		}
	}
}
