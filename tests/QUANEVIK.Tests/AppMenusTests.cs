/*
 * Exercises the shared App's main window through its real controls and, where a handler or field
 * is private, through reflection: the Start menu's View items, the Options form's Authentication
 * page, magnet arguments, a second process meeting a locked settings folder, the column chooser
 * and the About popup. Every class in the "App" collection shares one App and one Swapper.xml, so
 * the tests that change a saved setting put it back and save again before they end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using QUANEVIK.Swapper;
using QUANEVIK.ZALDETOR.Forms;
using Xunit;

namespace QUANEVIK.Tests
{
	/// <summary>
	/// The main window's menus, the Options pages, magnet links, the column chooser and the Help
	/// popups, driven through the App of the test process (whose servent is not started).
	/// </summary>
	[Collection("App")]
	public class AppMenusTests
	{
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
		readonly AppFixture f;

		public AppMenusTests(AppFixture f)
		{
			this.f = f;
			// Each test starts in the fixture's folder, where Swapper.xml and the Details folder
			// lie.
			Environment.CurrentDirectory = f.dir;
		}

		/// <summary>
		/// Matches the exact text, ampersand included ("&amp;View"); a renamed item throws
		/// ArgumentException naming the text.
		/// </summary>
		static MenuItem Item(Menu m, string text)
		{
			foreach (MenuItem mi in m.MenuItems)
				if (mi.Text == text)
					return mi;
			throw new ArgumentException(text);
		}

		[Fact]
		public void StartMenuOpensAPageAndItsStatusBarToggleIsSavedAndLoadedBack()
		{
			// As xButtonMenu_MouseDown builds the Start button's menu.
			typeof(App).GetMethod("menuItemView_Popup", Private).Invoke(f.app, new object[] { null, EventArgs.Empty });
			ContextMenu cm = new ContextMenu();
			// MergeMenu copies the main menu's items, and the copies keep their click handlers, so
			// clicks here run the App's own code.
			cm.MergeMenu((Menu)typeof(App).GetField("mainMenu", Private).GetValue(f.app));
			MenuItem view = Item(cm, "&View");

			Item(view, "Downloads").PerformClick();
			Assert.Same(f.app.PageDownloads, f.app.ActivePage);

			// The click saves at once; setting the property true and then reloading shows that the
			// False value comes back from the file.
			Item(view, "Show status bar").PerformClick();
			Assert.Contains("<var varname=\"gui.StatusBarVisible\">False</var>", File.ReadAllText(Path.Combine(f.dir, "Swapper.xml")));
			f.app.StatusBarVisible = true;
			f.app.config.Load(null);
			Assert.False(f.app.StatusBarVisible);
			f.app.StatusBarVisible = true;
			f.app.Save();
		}

		[Fact]
		public void AuthenticationPageSetsTheUploadPasswordWhichIsSavedEncrypted()
		{
			// Find searches nested controls by name, so the page's boxes are reached wherever the
			// form places them.
			Control form = f.app.config.CreateForm(f.app.SettingsViewPermissionsString);
			Control page = form.Controls.Find("AuthenticationConfig", true)[0];
			((CheckBox)page.Controls.Find("checkBoxOn", true)[0]).Checked = true;
			page.Controls.Find("textBoxUser", true)[0].Text = "alice";
			page.Controls.Find("textBoxPass", true)[0].Text = "open sesame";
			Assert.True(f.app.config.Submit(form));
			Assert.True(f.app.Auth.ValidateUserPass(null, "alice", "open sesame", "/"));

			// The password is stored under gui.Auth.LocalPass but never as plain text; after
			// clearing it, a reload still yields the original.
			string xml = File.ReadAllText(Path.Combine(f.dir, "Swapper.xml"));
			Assert.Contains("gui.Auth.LocalPass", xml);
			Assert.DoesNotContain("open sesame", xml);
			f.app.Auth.LocalPass = "";
			f.app.config.Load(null);
			Assert.Equal("open sesame", f.app.Auth.LocalPass);
			// Authentication goes off again and is saved, so later tests meet no upload password.
			f.app.Auth.LocalAuthentication = false;
			f.app.Save();
		}

		[Fact]
		public void MagnetUriStartsAUrnSearchAndAnArgumentThatIsNoUriIsIgnored()
		{
			MethodInfo arg = typeof(App).GetMethod("ProcessCommandLineArg", Private);
			int searches = f.app.PageSearches.SearchTabPages.Count;
			// A non-URI returns false and opens no search tab.
			Assert.False((bool)arg.Invoke(f.app, new object[] { "not a uri" }));
			Assert.Equal(searches, f.app.PageSearches.SearchTabPages.Count);

			// The new tab is appended at the old count; dn is URL-decoded ("some%20name.mp3"
			// becomes "some name.mp3") and the xt URN goes into the query.
			Assert.True((bool)arg.Invoke(f.app, new object[] { "magnet:?xt=urn:sha1:PLSTHIPQGSSZTS5FJUPAKUZWUGYQYPFB&dn=some%20name.mp3" }));
			SearchTabPage s = (SearchTabPage)f.app.PageSearches.SearchTabPages[searches];
			Assert.Equal("some name.mp3", s.qf.FriendlyName);
			Assert.Contains("urn:sha1:PLSTHIPQGSSZTS5FJUPAKUZWUGYQYPFB", s.qf.q.ToString());
		}

		[Fact]
		public void ASecondStartWhileOneRunsLeavesItsArgumentForItAndExits()
		{
			// A fresh HOME keeps the child's settings folder, lock and Mono registry away from the
			// real user's.
			string home = Path.Combine(Path.GetTempPath(), "AppMenusTests" + Guid.NewGuid().ToString("N"));
			string settings = Path.Combine(home, ".config", "Swapper");
			Directory.CreateDirectory(settings);
			try
			{
				// The running instance's hold on its settings folder.
				using (FileStream running = new FileStream(Path.Combine(settings, "Swapper.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					// The one-byte lock stands for a running instance; FileShare.ReadWrite lets
					// the child open the file and find it locked.
					running.Lock(0, 1);
					// Starts this process's executable with the App assembly path first, followed
					// by a magnet argument.
					ProcessStartInfo psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, String.Format("\"{0}\" \"magnet:?kt=handed+over\"", typeof(App).Assembly.Location));
					psi.UseShellExecute = false;
					psi.EnvironmentVariables["HOME"] = home;
					// With XDG_CONFIG_HOME removed, the config folder follows HOME.
					psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
					using (Process second = Process.Start(psi))
					{
						bool exited = second.WaitForExit(20000);
						// A child still running after 20 s is killed, so it cannot outlive the
						// test or hold the folder.
						if (!exited)
							second.Kill();
						Assert.True(exited);
						Assert.Equal(0, second.ExitCode);
					}
				}
				// Mono's registry is files under HOME.
				string[] values = Directory.GetFiles(Path.Combine(home, ".mono"), "values.xml", SearchOption.AllDirectories);
				Assert.Contains("magnet:?kt=handed+over", File.ReadAllText(Assert.Single(values)));
			}
			finally
			{
				Directory.Delete(home, true);
			}
		}

		[Fact]
		public void ChooseDetailsDialogHidesMovesAndWidensColumnsAndTheNextListingUsesThem()
		{
			File.Delete(Path.Combine(f.dir, "Details", "Connections.xml"));
			bool buttonsInside = false;
			Exception failed = null;
			// Go shows the dialog modally, so a WinForms timer on this thread polls every 100 ms
			// for it and works it from inside its message loop.
			Timer t = new Timer();
			t.Interval = 100;
			t.Tick += delegate
			{
				ChooseDetails d = null;
				foreach (Form open in Application.OpenForms)
					if (open is ChooseDetails)
						d = (ChooseDetails)open;
				if (d == null)
					return;
				t.Stop();
				try
				{
					UpDownShowHide u = d.upDownShowHide;
					Control hide = u.Controls.Find("buttonHide", true)[0];
					buttonsInside = hide.Right <= u.ClientSize.Width;
					u.checkedListBox.SelectedIndex = u.checkedListBox.FindStringExact("State");
					((Button)hide).PerformClick();
					u.checkedListBox.SelectedIndex = u.checkedListBox.FindStringExact("Agent");
					((Button)u.Controls.Find("buttonUp", true)[0]).PerformClick();
					u.checkedListBox.SelectedIndex = u.checkedListBox.FindStringExact("Host");
					((NumericUpDown)d.Controls.Find("nudWidth", true)[0]).Value = 250;
				}
				catch (Exception ex)
				{
					failed = ex;
				}
				((Button)d.Controls.Find("buttonOk", true)[0]).PerformClick();
			};
			t.Start();
			UpDownShowHide chosen = ChooseDetails.Go("Connections.xml", null, ChooseDetails.Vs.DefaultWidth, true);
			t.Dispose();
			Assert.Null(failed);
			Assert.True(buttonsInside);
			Assert.NotNull(chosen);

			// With false, Go returns the saved layout without showing a dialog: State hidden,
			// Agent moved up one, Host first with 250 in FN0.
			UpDownShowHide.Item[] next = ChooseDetails.Go("Connections.xml", null, ChooseDetails.Vs.DefaultWidth, false).GetList(true);
			Assert.Equal(new string[] { "Host", "Type", "Time", "Agent", "Rate", "Message" }, Array.ConvertAll(next, i => i.Name));
			Assert.Equal(250, next[0].FN0);
		}

		[Fact]
		public void ChooseDetailsKeepsAMandatoryColumnCheckedWhenItsBoxIsClicked()
		{
			UpDownShowHide u = ChooseDetails.Go("Connections.xml", null, ChooseDetails.Vs.DefaultWidth, false);
			int host = u.checkedListBox.FindStringExact("Host");
			// As a click on the box of the mandatory Host column.
			u.checkedListBox.SetItemChecked(host, false);
			Assert.True(u.checkedListBox.GetItemChecked(host));
		}

		[Fact]
		public void AboutPopupShowsTheVersionDotNetAndOs()
		{
			f.app.menuItemAbout_Click(null, EventArgs.Empty);
			// The popup is the App's last owned form.
			Form popup = f.app.OwnedForms[f.app.OwnedForms.Length - 1];
			try
			{
				Assert.IsType<BrowserPopup>(popup);
				// LastFileName names the file the popup displayed, so its text can be checked.
				string shown = File.ReadAllText((string)typeof(BrowserPopup).GetField("LastFileName", Private).GetValue(popup));
				Assert.Contains(Application.ProductVersion, shown);
				Assert.Contains(Environment.Version.ToString(), shown);
				Assert.Contains(Environment.OSVersion.ToString(), shown);
			}
			finally
			{
				// Closing in finally leaves no window owned by the shared App after a failed
				// assertion.
				popup.Close();
			}
		}
	}
}
