using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using QUANEVIK.Servent;
using QUANEVIK.Servent.Extensions;
using QUANEVIK.Servent.TransferStuff;
using QUANEVIK.Swapper;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;
using Xunit;
using static QUANEVIK.Tests.PageParts;

namespace QUANEVIK.Tests
{
	/// <summary>
	/// The thread that owns the App's window in these tests and pumps its messages, so pages that
	/// background threads reach through Invoke or BeginInvoke (hits, finished downloads) are served,
	/// and modal dialogs run where their owner lives.
	/// </summary>
	public static class UiThread
	{
		static Form pump;
		static readonly object started = new object();

		public static void Run(Action a)
		{
			lock (started)
				if (null == pump)
				{
					ManualResetEvent ready = new ManualResetEvent(false);
					Thread t = new Thread(delegate ()
					{
						pump = new Form();
						IntPtr h = pump.Handle;
						ready.Set();
						Application.Run();
					});
					t.IsBackground = true;
					t.SetApartmentState(ApartmentState.STA);
					t.Start();
					ready.WaitOne();
				}
			Exception ex = null;
			pump.Invoke(new MethodInvoker(delegate
			{
				try { a(); }
				catch (Exception e) { ex = e; }
			}));
			if (null != ex)
				throw new TargetInvocationException(ex);
		}

		public static T Get<T>(Func<T> f)
		{
			T r = default(T);
			Run(() => r = f());
			return r;
		}

		/// <summary>
		/// Called on the UI thread before a dialog opens: acts on the first open form that matches,
		/// from inside the dialog's modal loop.
		/// </summary>
		public static void WhenOpen(Func<Form, bool> match, Action<Form> act)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms)
					if (form.Visible && match(form))
					{
						timer.Stop();
						act(form);
						return;
					}
			};
			timer.Start();
		}

		public static void AnswerMessageBox(DialogResult answer)
		{
			WhenOpen(form => "MessageBoxForm" == form.GetType().Name, form => form.DialogResult = answer);
		}

		public static void AnswerTextbox(string text)
		{
			WhenOpen(form => form is SimpleTextboxDialog, form =>
			{
				((SimpleTextboxDialog)form).textBox.Text = text;
				((Button)form.AcceptButton).PerformClick();
			});
		}
	}

	/// <summary>An HTTP server on 127.0.0.1 that answers each GET from a table of paths.</summary>
	public class LocalWeb
	{
		readonly HttpListener listener = new HttpListener();
		public readonly int Port = WebserverFixture.FreePort();
		/// <summary>Path to { content type, body }.</summary>
		public readonly Hashtable files = Hashtable.Synchronized(new Hashtable());

		public LocalWeb()
		{
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
			listener.Start();
			listener.BeginGetContext(Serve, null);
		}

		void Serve(IAsyncResult ar)
		{
			HttpListenerContext c;
			try { c = listener.EndGetContext(ar); }
			catch (Exception) { return; }
			listener.BeginGetContext(Serve, null);
			object[] file = (object[])files[c.Request.Url.AbsolutePath];
			if (null == file)
				c.Response.StatusCode = 404;
			else
			{
				byte[] body = (byte[])file[1];
				c.Response.ContentType = (string)file[0];
				c.Response.ContentLength64 = body.Length;
				c.Response.OutputStream.Write(body, 0, body.Length);
			}
			c.Response.Close();
		}
	}

	/// <summary>
	/// The transfer jobs on the App's own pages: Shared Files, a search's result tab, Downloads,
	/// Download URL with its Download Complete dialog, and Browse Hosts. The App runs its file
	/// system walker and downloader; the "other hosts" are a web server and the peer servent on
	/// 127.0.0.1, and query hits built from the App's shared files.
	/// </summary>
	[Collection("App")]
	public class TransferPagesTests
	{
		readonly AppFixture f;
		static LocalWeb web;
		static bool started;

		public TransferPagesTests(AppFixture f)
		{
			this.f = f;
			Environment.CurrentDirectory = f.dir;
		}

		string Shared { get { return Path.Combine(f.dir, "Shared"); } }

		void Start()
		{
			if (started)
				return;
			started = true;
			Directory.CreateDirectory(Shared);
			UiThread.Run(() =>
			{
				foreach (Control page in new Control[] { f.app.PageFolders, f.app.PageSearches, f.app.PageDownloads })
				{
					IntPtr h = page.Handle;
				}
			});
			// The "other hosts" are on 127.0.0.1: their hits must be neither dropped as
			// firewalled-to-private nor turned into pushes, whether or not the App has taken an
			// incoming connection yet.
			SearchTabPage.Vs.IgnoreFirewall2NonRouteableHits = false;
			SearchTabPage.Vs.RewriteNonRouteableNonPushHits = false;
			f.StartServent();
			web = new LocalWeb();
		}

		static string[] Names(ListView lv)
		{
			ArrayList names = new ArrayList();
			foreach (ListViewItem i in lv.Items)
				names.Add(i.Text);
			names.Sort();
			return (string[])names.ToArray(typeof(string));
		}

		/// <summary>The page the info pane's viewer was last given.</summary>
		static string InfoHtml(TabPageBase page)
		{
			return File.ReadAllText(Field<string>(page.InfoPanel.Controls[0], "urlLast"));
		}

		/// <summary>MPEG audio frames ending in a 128-byte ID3v1 tag.</summary>
		static byte[] Mp3(string title, string artist, string album, string year, byte track, byte genre)
		{
			MemoryStream ms = new MemoryStream();
			for (int i = 0; i < 50; i++)
			{
				ms.Write(new byte[] { 0xFF, 0xFB, 0x90, 0x00 }, 0, 4);
				ms.Write(new byte[413], 0, 413);
			}
			byte[] tag = new byte[128];
			System.Text.Encoding.ASCII.GetBytes("TAG").CopyTo(tag, 0);
			System.Text.Encoding.ASCII.GetBytes(title).CopyTo(tag, 3);
			System.Text.Encoding.ASCII.GetBytes(artist).CopyTo(tag, 33);
			System.Text.Encoding.ASCII.GetBytes(album).CopyTo(tag, 63);
			System.Text.Encoding.ASCII.GetBytes(year).CopyTo(tag, 93);
			tag[126] = track;
			tag[127] = genre;
			ms.Write(tag, 0, tag.Length);
			return ms.ToArray();
		}

		static string Urn(string path)
		{
			using (SHA1 sha1 = SHA1.Create())
				return "urn:sha1:" + Base32.Encode(sha1.ComputeHash(File.ReadAllBytes(path)));
		}

		/// <summary>Writes the files into the App's shared folder and waits until each is indexed.</summary>
		FileSystem.IItem[] Share(Hashtable contents)
		{
			FileSystem fs = f.app.serventManager.fs;
			foreach (DictionaryEntry de in contents)
			{
				string path = Path.Combine(Shared, (string)de.Key);
				if (File.Exists(path))
					continue;
				File.WriteAllBytes(path, (byte[])de.Value);
				fs.AddFile(path);
			}
			ArrayList items = new ArrayList();
			WebserverFixture.WaitFor(delegate
			{
				items.Clear();
				foreach (FileSystem.IItem i in fs.AllItems)
					if (contents.ContainsKey(i.Name) && i.IsReady && !i.IsDead)
						items.Add(i);
				return contents.Count == items.Count;
			}, "files indexed");
			return (FileSystem.IItem[])items.ToArray(typeof(FileSystem.IItem));
		}

		static byte[] Random(int length, int seed)
		{
			byte[] b = new byte[length];
			new Random(seed).NextBytes(b);
			return b;
		}

		Hashtable TideFiles()
		{
			Hashtable files = new Hashtable();
			files["tide song.mp3"] = Mp3("Quiet Harbour", "Some Artist", "Harbour Album", "2004", 3, 12);
			files["tide notes.txt"] = Random(300000, 1);
			files["tide clip.bin"] = Random(700000, 2);
			return files;
		}

		/// <summary>
		/// A query hit from a host on 127.0.0.1 that can be browsed, as ServentGnutella answers a
		/// query for the items.
		/// </summary>
		static QueryHit HitFrom(FileSystem.IItem[] items, int port)
		{
			BufferOffset bh = ExtensionBase.WriteMany(new IExtension[] { ExtensionGGEP.Create(new ExtensionDataBrowseHost(), "QHDPrivate") }, "QHDPrivate");
			return new QueryHit(items, 0, items.Length, IPAddress.Loopback, (ushort)port, Guid.NewGuid().ToByteArray(), bh, null);
		}

		/// <summary>Hands a hit to the App's query filters as an answer to the tab's query.</summary>
		void Answer(SearchTabPage stp, QueryHit qh)
		{
			DescriptorHeader dh = qh.GenerateHeader();
			stp.qf.WatchDescriptorID(dh.DescriptorIDBasePtr);
			f.app.serventManager.queryFilters.NewQueryHit(dh, qh);
		}

		static void WaitForRows(SearchTabPage stp, params string[] names)
		{
			Array.Sort(names);
			WebserverFixture.WaitFor(() => UiThread.Get(delegate
			{
				stp.PeriodicUpdate();
				return string.Join("|", names) == string.Join("|", Names(List(stp)));
			}), "rows " + string.Join(", ", names));
		}

		SearchTabPage NewestTab()
		{
			IList tabs = f.app.PageSearches.SearchTabPages;
			return (SearchTabPage)tabs[tabs.Count - 1];
		}

		/// <summary>
		/// Starts a search on the UI thread and returns its tab; AutoConnect is on meanwhile, as
		/// without it CheckConnectedness asks first.
		/// </summary>
		SearchTabPage Search(Action search)
		{
			bool autoConnect = f.app.serventManager.AutoConnect;
			f.app.serventManager.AutoConnect = true;
			try
			{
				UiThread.Run(search);
			}
			finally
			{
				f.app.serventManager.AutoConnect = autoConnect;
			}
			return NewestTab();
		}

		[Fact]
		public void SharedFilesListsSizeSha1AndId3TagAndDeleteRemovesTheFile()
		{
			Start();
			Hashtable files = new Hashtable();
			files["tide song.mp3"] = TideFiles()["tide song.mp3"];
			files["tide spare.dat"] = Random(200000, 3);
			FileSystem.IItem[] items = Share(files);
			string song = Path.Combine(Shared, "tide song.mp3");
			string spare = Path.Combine(Shared, "tide spare.dat");

			FileSystemTabPage page = f.app.PageFolders;
			string html = UiThread.Get(delegate
			{
				f.app.ActivePage = page;
				page.ListDirty = true;
				page.Populate();
				ListViewItem row = Row(List(page), "tide song.mp3");
				Assert.Equal(Format.FileSize(new FileInfo(song).Length), Cell(row, "Size"));
				Select(List(page), Row(List(page), "tide song.mp3"));
				Click(page, "dataGrid_SelectedIndexChanged");
				return InfoHtml(page).Replace("<br>", "");
			});
			Assert.Contains(Urn(song), html);
			// The ID3v1 tag, kept in lower case as it is matched.
			Assert.Contains("quiet harbour", html);
			Assert.Contains("some artist", html);
			Assert.Contains("2004", html);

			// An upload shows in the row's Reqs through the page's own refresh.
			FileSystem.IItem spareItem = Array.Find(items, i => "tide spare.dat" == i.Name);
			string reqs = (spareItem.Requests + 1).ToString();
			new WebClient().DownloadData(ServentGnutella.CreateUri(null, "127.0.0.1", f.app.serventManager.LocalServerPortActual, (string)spareItem.URNs[0]));
			WebserverFixture.WaitFor(() => UiThread.Get(delegate
			{
				page.Populate();
				return reqs == Cell(Row(List(page), "tide spare.dat"), "Reqs");
			}), "Reqs " + reqs);

			UiThread.Run(delegate
			{
				Select(List(page), Row(List(page), "tide spare.dat"));
				UiThread.AnswerMessageBox(DialogResult.Yes);
				Click(page, "buttonDelete_Click");
				page.Populate();
				Assert.Null(Row(List(page), "tide spare.dat"));
				Assert.NotNull(Row(List(page), "tide song.mp3"));
			});
			Assert.False(File.Exists(spare));
		}

		[Fact]
		public void DeletedSharedFileIsNoLongerFoundByItsUrn()
		{
			Start();
			Hashtable files = new Hashtable();
			files["gone soon.dat"] = Random(100000, 6);
			Share(files);
			string urn = Urn(Path.Combine(Shared, "gone soon.dat"));
			FileSystemTabPage page = f.app.PageFolders;
			UiThread.Run(delegate
			{
				f.app.ActivePage = page;
				page.ListDirty = true;
				page.Populate();
				Select(List(page), Row(List(page), "gone soon.dat"));
				UiThread.AnswerMessageBox(DialogResult.Yes);
				Click(page, "buttonDelete_Click");
			});
			Assert.Null(f.app.serventManager.fs.GetFilenameFromUrn(urn));
		}

		[Fact]
		public void AdvancedSizeFieldsNarrowTheHitsAndFilterResultsAndCloseWork()
		{
			Start();
			FileSystem.IItem[] items = Share(TideFiles());
			bool autoConnect = f.app.serventManager.AutoConnect;
			// Without it CheckConnectedness asks first; the servent is not running, so nothing connects.
			f.app.serventManager.AutoConnect = true;
			Form form = null;
			try
			{
				UiThread.Run(delegate
				{
					// Hosted as App hosts it: filling a top panel that follows its height.
					form = new Form();
					form.Width = 1000;
					Panel top = new Panel();
					top.Dock = DockStyle.Top;
					top.DockPadding.All = 8;
					top.Height = 42;
					Searchbar bar = new Searchbar();
					bar.Dock = DockStyle.Fill;
					bar.SizeChanged += delegate { top.Height = bar.Height + 16; };
					bar.Init(f.app.PageSearches);
					top.Controls.Add(bar);
					form.Controls.Add(top);
					form.Show();
					Application.DoEvents();
					Field<XButton>(bar, "xButtonAdvanced").PerformClick();
					Application.DoEvents();

					Control advanced = Field<Control>(bar, "controlBarAdvanced");
					Assert.True(advanced.Visible);
					Assert.True(bar.Height >= advanced.Bottom);
					// Each label stands before its field.
					string[] order = { "labelMin", "numericUpDownMin", "labelMax", "numericUpDownMax", "labelType", "comboBoxTypes" };
					for (int i = 1; i < order.Length; i++)
						Assert.True(Field<Control>(bar, order[i - 1]).Left < Field<Control>(bar, order[i]).Left, order[i]);

					Field<NumericUpDown>(bar, "numericUpDownMin").Value = 100000;
					Field<NumericUpDown>(bar, "numericUpDownMax").Value = 1000000;
					Field<TextBox>(bar, "textBoxCriteria").Text = "tide";
					Click(bar, "buttonSearch_Click");
				});
			}
			finally
			{
				f.app.serventManager.AutoConnect = autoConnect;
				UiThread.Run(() => form.Close());
			}
			SearchTabPage stp = NewestTab();
			Assert.Equal(100000, stp.qf.FileSizeMin);

			Answer(stp, HitFrom(items, 16999));
			WaitForRows(stp, "tide clip.bin", "tide notes.txt");

			UiThread.Run(delegate
			{
				UiThread.AnswerTextbox("clip");
				Click(stp, "FilterResults");
			});
			WaitForRows(stp, "tide clip.bin");
			Assert.EndsWith("(1/2)", stp.Title);

			UiThread.Run(() => stp.buttonDelete_Click(null, EventArgs.Empty));
			Assert.False(f.app.PageSearches.SearchTabPages.Contains(stp));
			Assert.True(stp.qf.Pause);
		}

		[Fact]
		public void SharingAnotherFileKeepsTheRecordOfAFileAlreadyShared()
		{
			Start();
			Hashtable first = new Hashtable();
			first["kept record.dat"] = Random(100000, 4);
			Share(first);
			string record = Path.Combine(FileSystem.TInfoPath, "kept record.dat" + Transfer.Vs.Extension);
			Assert.True(File.Exists(record));
			// The walker pauses 2 s after its last file; the next file then starts a new pass,
			// which reads the records again.
			Thread.Sleep(3000);

			Hashtable second = new Hashtable();
			second["later share.dat"] = Random(100000, 5);
			Share(second);
			Assert.True(File.Exists(record));
		}

		[Fact]
		public void ClosingTheLastSearchFromItsListLeavesTheNoSearchesPage()
		{
			Start();
			SearchFrameTabPage page = f.app.PageSearches;
			// Earlier tests' searches are closed first, so that the new one is the only one.
			UiThread.Run(delegate
			{
				foreach (SearchTabPage other in page.SearchTabPages)
					page.RemoveSearch(other);
			});
			SearchTabPage stp = Search(() => page.Search("zzzzz"));
			UiThread.Run(delegate
			{
				// The info pane is empty, as at a fresh start; a viewer there would take the focus
				// from the closed list before the tab control does.
				Control[] info = new Control[page.InfoPanel.Controls.Count];
				page.InfoPanel.Controls.CopyTo(info, 0);
				page.InfoPanel.Controls.Clear();
				ShowPage(f.app, page);
				try
				{
					List(stp).Focus();
					// As the list's menu item Close does.
					stp.buttonDelete_Click(null, EventArgs.Empty);
					Application.DoEvents();
				}
				finally
				{
					f.app.Hide();
					page.InfoPanel.Controls.AddRange(info);
				}
			});
			Assert.Empty(page.SearchTabPages);
		}

		[Fact]
		public void FileTypeAudioListsTheAudioHitOnly()
		{
			Start();
			FileSystem.IItem[] items = Share(TideFiles());
			// As the Searchbar asks with File Type "Audio" (SearchTypes.csv).
			SearchTabPage stp = Search(() => f.app.PageSearches.Search("tide", 0, long.MaxValue, "audio/*", "Audio"));
			Answer(stp, HitFrom(items, 16998));
			WaitForRows(stp, "tide song.mp3");
		}

		[Fact]
		public void SearchWithARequeryTimeIsSentAgainThoughNoHitsCame()
		{
			Start();
			SearchTabPage stp = Search(() => f.app.PageSearches.Search("zzzzz requery"));
			UiThread.Run(delegate
			{
				try
				{
					stp.RequeryTime = 1;
					// As if the query went out two minutes ago, past the requery time of one minute.
					typeof(SearchTabPage).GetField("tcLastQuery", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(stp, Environment.TickCount - 120000);
					for (int i = 0; i < 20; i++)
						stp.PeriodicUpdate();
					Assert.NotEqual(0, Field<int>(stp, "nReQueries"));
				}
				finally
				{
					stp.buttonDelete_Click(null, EventArgs.Empty);
				}
			});
		}

		[Fact]
		public void DownloadsListsProgressRetryTriesAtOnceAndAbortDropsTheDownload()
		{
			Start();
			Uri uri = new Uri(string.Format("http://127.0.0.1:{0}/get/1/tide%20part.bin", WebserverFixture.FreePort()));
			Hit hit = new Hit(uri, "tide part.bin", 1000);
			// Held back, as a download whose source failed waits for its next try.
			hit.tcEarliestPossibleRetryAttempt = int.MaxValue;
			Transfer t = f.app.serventDownloads.transfers.Add(hit);
			hit = (Hit)t.HitList[0];
			Span s = t.CreateSpan(hit, true);
			s.bytesDesired = 250;
			s.Write(new byte[250], 0, 250);
			s.Close();
			string partial = Path.Combine(f.app.serventManager.fs.PathPartials, s.FileNameLocal);
			Assert.True(File.Exists(partial));

			DownloadsTabPage page = f.app.PageDownloads;
			UiThread.Run(delegate
			{
				f.app.ActivePage = page;
				page.Populate();
				ListViewItem row = Row(List(page), "tide part.bin");
				Assert.Equal("250", Cell(row, "Downloaded"));
				Assert.Equal("25%", Cell(row, "Progress"));
				Assert.Equal(0, hit.Attempts);

				Select(List(page), Row(List(page), "tide part.bin"));
				Click(page, "ClearTimeouts");
			});
			WebserverFixture.WaitFor(() => hit.Attempts > 0, "a new try of the source");

			UiThread.Run(delegate
			{
				Select(List(page), Row(List(page), "tide part.bin"));
				UiThread.AnswerMessageBox(DialogResult.Yes);
				Click(page, "buttonDelete_Click");
				page.Populate();
				Assert.Null(Row(List(page), "tide part.bin"));
			});
			Assert.Equal(Transfer.State.Abort, t.state);
			Assert.False(File.Exists(partial));
		}

		[Fact]
		public void DownloadUrlFetchesTheFileAndTheCompleteDialogOffersOpenAndOpenFolder()
		{
			Start();
			byte[] body = Random(120000, 4);
			web.files["/tide/report.txt"] = new object[] { "text/plain", body };
			string url = string.Format("http://127.0.0.1:{0}/tide/report.txt", web.Port);
			Transfer t = null;
			SimpleEvent.SimpleEventHandler queued = delegate (object sender, SimpleEvent.SimpleEventArgs e)
			{
				Transfer tr = e.state as Transfer;
				if (null == t && null != tr && tr.HitList.Count > 0 && url == ((Hit)tr.HitList[0]).uri.ToString())
					t = tr;
			};
			f.app.serventDownloads.transfers.ChangeEvent.OnSimpleEventHandler += queued;
			try
			{
				UiThread.Run(delegate
				{
					f.app.ActivePage = f.app.PageDownloads;
					UiThread.AnswerTextbox(url);
					Click(f.app.PageDownloads, "SelectUrlToDownload");
				});
			}
			finally
			{
				f.app.serventDownloads.transfers.ChangeEvent.OnSimpleEventHandler -= queued;
			}
			Assert.True(t.AppendWebserverSuppliedExtension);

			WebserverFixture.WaitFor(() => Transfer.State.Complete == t.state, "download complete");
			Assert.Equal(body, File.ReadAllBytes(t.localFileID.FullName));
			DownloadComplete dialog = null;
			WebserverFixture.WaitFor(() => null != (dialog = UiThread.Get(delegate
			{
				foreach (Form form in Application.OpenForms)
					if (form is DownloadComplete && t.localFileID.FullName == ((DownloadComplete)form).Filename)
						return (DownloadComplete)form;
				return null;
			})), "the Download Complete dialog");
			UiThread.Run(delegate
			{
				Assert.Equal("&Open", Field<Control>(dialog, "buttonOpen").Text);
				Assert.Equal("Open &Folder", Field<Control>(dialog, "buttonOpenFolder").Text);
				dialog.Close();
			});
		}

		[Fact]
		public void DownloadUrlWithTextThatIsNoUrlWarns()
		{
			Start();
			UiThread.Run(delegate
			{
				f.app.ActivePage = f.app.PageDownloads;
				UiThread.AnswerTextbox("tide report");
				UiThread.AnswerMessageBox(DialogResult.OK);
				Click(f.app.PageDownloads, "SelectUrlToDownload");
			});
		}

		[Fact]
		public void BrowseHostsFromAResultOpensATabWithTheHostsWholeListing()
		{
			Start();
			// The host is the peer servent, reached directly: its webserver sends the listing as
			// Gnutella packets only to a browser that asks for them. GUESS stays off, as by default.
			TwoInstances.Start(f);
			ExtensionDataGuess.Vs.On = false;
			FileSystem.IItem[] items = (FileSystem.IItem[])new ArrayList(TwoInstances.peer.sm.fs.AllItems).ToArray(typeof(FileSystem.IItem));
			int port = TwoInstances.PeerPort;

			SearchTabPage stp = Search(() => f.app.PageSearches.Search("song"));
			// One of the host's files answers the search.
			Answer(stp, HitFrom(new FileSystem.IItem[] { items[0] }, port));
			WaitForRows(stp, items[0].Name);

			int tabs = f.app.PageSearches.SearchTabPages.Count;
			// The transfer lets go of its hits once it is done, so they are caught as it is queued.
			Hit browse = null;
			SimpleEvent.SimpleEventHandler queued = delegate (object sender, SimpleEvent.SimpleEventArgs e)
			{
				Transfer t = e.state as Transfer;
				if (null == browse && null != t && t.FileNameRemote.EndsWith(".gp") && t.HitList.Count > 0)
					browse = (Hit)t.HitList[0];
			};
			f.app.serventDownloads.transfers.ChangeEvent.OnSimpleEventHandler += queued;
			try
			{
				UiThread.Run(delegate
				{
					Select(List(stp), Row(List(stp), items[0].Name));
					UiThread.AnswerMessageBox(DialogResult.OK);
					Click(stp, "buttonBrowse_Click");
				});
			}
			finally
			{
				f.app.serventDownloads.transfers.ChangeEvent.OnSimpleEventHandler -= queued;
			}
			Assert.Equal(port, browse.uri.Port);
			// The push a firewalled host would need names the file it shares.
			Assert.Equal(items[0].FileIndex, browse.FileIndex);

			WebserverFixture.WaitFor(() => f.app.PageSearches.SearchTabPages.Count > tabs, "the listing's tab");
			SearchTabPage host = NewestTab();
			Assert.Equal(browse.FileNameRemote, host.qf.FriendlyName);
			ArrayList names = new ArrayList();
			foreach (FileSystem.IItem i in items)
				names.Add(i.Name);
			WaitForRows(host, (string[])names.ToArray(typeof(string)));
		}
	}

	/// <summary>Browse Hosts of a host that takes no incoming connections.</summary>
	[Collection("Servents")]
	public class PushedBrowseTests
	{
		readonly WebserverFixture f;

		public PushedBrowseTests(WebserverFixture f)
		{
			this.f = f;
		}

		[Fact]
		public void BrowseOfAFirewalledHostComesThroughItsGiv()
		{
			FileSystem.IItem item = f.Item(f.serverFirewalled, f.filePushed);
			// As SearchTabPage's Browse Hosts makes it from a firewalled source's hit.
			Hit hit = new Hit(new UriBuilder("http", "0.0.0.0", 0).Uri, "firewalled.gp", -1);
			hit.Push = true;
			hit.FileIndex = item.FileIndex;
			hit.ServentID = (byte[])f.serverFirewalled.sm.ServentId.Clone();
			hit.tcEarliestPossibleRetryAttempt = int.MaxValue;
			Transfer t = f.client.sd.transfers.Add(hit);
			t.purpose = Transfer.Purpose.BrowseHost;
			((Hit)t.HitList[0]).tcEarliestPossibleRetryAttempt = 0;
			f.client.sd.WatermarkTickle();

			Assert.True(f.PushToFirewalled(hit));

			WebserverFixture.WaitFor(() => Transfer.State.Complete == t.state, "listing through the GIV");
			int files = 0;
			using (Stream st = File.OpenRead(t.localFileID.FullName))
				foreach (GnutellaPacketProcessor.Packet packet in GnutellaPacketProcessor.Parse(st))
					files += ((QueryHit)packet.p).GetHits().Length;
			Assert.Equal(3, files);
		}
	}
}
