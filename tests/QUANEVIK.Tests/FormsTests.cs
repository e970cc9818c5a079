using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR.Forms;
using Xunit;

namespace QUANEVIK.Tests
{
	public class FormsTests
	{
		class CountingPage : PageBase
		{
			public int FirstTimeCalls;
			public readonly ArrayList Calls = ArrayList.Synchronized(new ArrayList());
			public Thread UpdateThread;
			public readonly ManualResetEvent Updated = new ManualResetEvent(false);

			protected override void ActivateFirstTime()
			{
				FirstTimeCalls++;
				base.ActivateFirstTime();
			}

			public override void PeriodicUpdate()
			{
				base.PeriodicUpdate();
				UpdateThread = Thread.CurrentThread;
				Calls.Add(PeriodicUpdateCalls);
				if (PeriodicUpdateCalls == 1)
					Updated.Set();
			}
		}

		[Fact]
		public void PageManagerSwitchesPagesAndUpdatesThemFromItsThread()
		{
			Panel panel = new Panel();
			PageManager pm = new PageManager("FormsTests", panel, null);
			try
			{
				CountingPage a = new CountingPage(), b = new CountingPage(), child = new CountingPage();
				a.ChildPages.Add(child);
				pm.Pages.Add(a);
				pm.Pages.Add(b);

				pm.ActivePage = a;
				pm.ActivePage = b;
				pm.ActivePage = a;

				Assert.Equal(1, a.FirstTimeCalls);
				Assert.Equal(1, b.FirstTimeCalls);
				Assert.Equal(2, a.Activate_Count);
				Assert.True(a.IsActive);
				Assert.False(b.IsActive);
				Assert.Same(a, pm.ActivePage);
				Assert.Equal(new Control[] { a }, panel.Controls.Cast<Control>());

				foreach (CountingPage p in new CountingPage[] { a, b, child })
				{
					Assert.True(p.Updated.WaitOne(10000));
					Assert.NotSame(Thread.CurrentThread, p.UpdateThread);
					Assert.Equal("PageManager FormsTests Background Tasks", p.UpdateThread.Name);
					Assert.Equal(new object[] { 0, 1 }, p.Calls.GetRange(0, 2).ToArray());
				}
			}
			finally
			{
				pm.Dispose();
			}
		}

		[Fact]
		public void UpDownShowHideItemsSaveAndLoadBackThroughTheirDatabase()
		{
			UpDownShowHide.Item size = new UpDownShowHide.Item("Size", false, null);
			size.CheckedMandatory = true;
			size.First = true;
			size.FN0 = 1L << 40;
			UpDownShowHide.Item name = new UpDownShowHide.Item("Name", true, null);
			UpDownShowHide.Item bitrate = new UpDownShowHide.Item("Bitrate", false, "user data");
			bitrate.FN0 = -7;

			MemoryStream st = new MemoryStream();
			UpDownShowHide.Item.Save(st, new UpDownShowHide.Item[] { size, name, bitrate });
			Assert.Contains("<UdshItem>", Encoding.UTF8.GetString(st.ToArray()));
			IList loaded = UpDownShowHide.Item.Load(new MemoryStream(st.ToArray()));

			Assert.Equal(new string[] { "Size", "Name", "Bitrate" }, loaded.Cast<UpDownShowHide.Item>().Select(i => i.Name));
			UpDownShowHide.Item l0 = (UpDownShowHide.Item)loaded[0], l1 = (UpDownShowHide.Item)loaded[1], l2 = (UpDownShowHide.Item)loaded[2];
			Assert.True(l0.Checked && l0.CheckedMandatory && l0.First);
			Assert.Equal(1L << 40, l0.FN0);
			Assert.True(l1.Checked);
			Assert.False(l1.CheckedMandatory || l1.First);
			Assert.False(l2.Checked);
			Assert.Equal(-7, l2.FN0);
			Assert.Null(l2.UserData);

			// A row with only a name loads with the other fields at their defaults.
			string xml = "<UpDownShowHideDatabase xmlns=\"http://tempuri.org/UpDownShowHideDatabase.xsd\"><UdshItem><Name>Title</Name></UdshItem></UpDownShowHideDatabase>";
			IList partial = UpDownShowHide.Item.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
			UpDownShowHide.Item title = (UpDownShowHide.Item)Assert.Single(partial);
			Assert.Equal("Title", title.Name);
			Assert.False(title.Checked || title.CheckedMandatory || title.First);
			Assert.Equal(0, title.FN0);
		}

		/// <summary>
		/// Keeps what DebugMessages writes from one thread: XButton logs its paint errors there.
		/// </summary>
		class ThreadTrace : TraceListener
		{
			readonly Thread t = Thread.CurrentThread;
			public readonly StringBuilder Text = new StringBuilder();
			public override void Write(string message)
			{
				if (Thread.CurrentThread == t)
					Text.Append(message);
			}
			public override void WriteLine(string message)
			{
				Write(message + "\n");
			}
		}

		[Fact]
		public void FormWithXButtonAndMenuItem2MenuShowsAndPaints()
		{
			ThreadTrace trace = new ThreadTrace();
			Trace.Listeners.Add(trace);
			Exception uiException = null;
			ThreadExceptionEventHandler onThreadException = delegate(object sender, ThreadExceptionEventArgs e) { uiException = e.Exception; };
			Application.ThreadException += onThreadException;
			Form f = new Form();
			try
			{
				GoButton button = new GoButton();
				button.Text = "&Go";
				button.ToolTipText = "Search";
				button.MouseOverSound = "hover.wav";
				button.BackColor = Color.White;
				button.ForeColor = Color.Black;
				int buttonPaints = 0;
				button.Paint += delegate { buttonPaints++; };

				MenuItem2 file = new MenuItem2("&File");
				file.MenuItems.Add(new MenuItem2("&Open", null));
				file.MenuItems.Add(new MenuItem2("-"));
				int menuDraws = 0;
				file.DrawItem += delegate { menuDraws++; };

				f.Menu = new MainMenu(new MenuItem[] { file });
				f.Controls.Add(button);
				f.StartPosition = FormStartPosition.Manual;
				f.Location = new Point(50, 50);
				f.Show();
				for (int i = 0; i < 200 && (buttonPaints == 0 || menuDraws == 0); i++)
				{
					Application.DoEvents();
					Thread.Sleep(20);
				}
				Assert.True(buttonPaints > 0, "the button was not painted");
				Assert.True(menuDraws > 0, "the menu was not drawn");
				Assert.Equal(new Size(16, 16), button.Image.Size);

				// The mouse over the button plays the mouse-over sound and paints it hovered.
				Cursor.Position = button.PointToScreen(new Point(button.Width / 2, button.Height / 2));
				for (int i = 0; i < 200 && !button.Hovering; i++)
				{
					Application.DoEvents();
					Thread.Sleep(20);
				}
				Assert.True(button.Hovering, "the button did not see the mouse");

				Bitmap bmp = new Bitmap(button.Width, button.Height);
				button.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
				int dark = 0;
				for (int x = 0; x < bmp.Width; x++)
					for (int y = 0; y < bmp.Height; y++)
						if (bmp.GetPixel(x, y).GetBrightness() < 0.5f)
							dark++;
				Assert.True(dark > 10, "the button's text was not drawn");

				Assert.DoesNotContain("Exception Occurred", trace.Text.ToString());
				Assert.Null(uiException);
			}
			finally
			{
				f.Close();
				Application.ThreadException -= onThreadException;
				Trace.Listeners.Remove(trace);
			}
		}
	}
}
