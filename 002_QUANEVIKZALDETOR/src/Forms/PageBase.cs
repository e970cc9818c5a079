using System;
using System.Collections;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// A page shown by PageManager, the base of every page of the program. The manager calls
	/// Activate and Deactivate when it switches pages and PeriodicUpdate from its background
	/// thread; a page hosting other pages lists them in ChildPages, which get its PeriodicUpdate
	/// and Save.
	/// </summary>
	public class PageBase : UserControl
	{
		/// <summary>
		/// Activations so far; 1 during the first.
		/// </summary>
		public int Activate_Count;
		/// <summary>
		/// Index of the PeriodicUpdate call under way: 0 during the first, -1 before any.
		/// </summary>
		public int PeriodicUpdateCalls = -1;
		public readonly ArrayList ChildPages = ArrayList.Synchronized(new ArrayList());
		public Panel InfoPanel;

		private bool Active_p;
		public virtual bool IsActive
		{
			get { return Active_p; }
		}

		/// <summary>
		/// Shows the page. The first activation runs the page (Run, then ActivateFirstTime);
		/// every activation ends with Activate2.
		/// </summary>
		public virtual void Activate()
		{
			Active_p = true;
			Visible = true;
			Activate_Count++;
			if (Activate_Count == 1)
			{
				Run();
				ActivateFirstTime();
			}
			Activate2();
		}

		public virtual void Deactivate()
		{
			Active_p = false;
			Visible = false;
		}

		protected virtual void ActivateFirstTime()
		{
		}

		protected virtual void Activate2()
		{
		}

		/// <summary>
		/// Start-up of the page, once, at its first activation.
		/// </summary>
		public virtual void Run()
		{
		}

		/// <summary>
		/// Runs on the manager's background thread. A child page that throws is logged and the
		/// others are still updated.
		/// </summary>
		public virtual void PeriodicUpdate()
		{
			PeriodicUpdateCalls++;
			foreach (PageBase p in ChildPages.ToArray())
			{
				try
				{
					p.PeriodicUpdate();
				}
				catch (Exception ex)
				{
					DebugMessages.WriteException(ex);
				}
			}
		}

		/// <summary>
		/// Writes the page's settings back before the configuration is saved.
		/// </summary>
		public virtual void Save()
		{
			foreach (PageBase p in ChildPages.ToArray())
				p.Save();
		}

		/// <summary>
		/// Refreshes the page's text through SetText2, on the page's own thread.
		/// </summary>
		public void SetText()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new MethodInvoker(SetText));
				return;
			}
			SetText2();
		}

		protected virtual void SetText2()
		{
		}

		/// <summary>
		/// Replaces what InfoPanel shows with the control.
		/// </summary>
		public Control InfoPanelControl
		{
			set
			{
				InfoPanel.Controls.Clear();
				value.Dock = DockStyle.Fill;
				InfoPanel.Controls.Add(value);
			}
		}

		/// <summary>
		/// Shows the text in InfoPanel, in a read-only text box that is reused while the panel
		/// holds it; with no InfoPanel the call does nothing.
		/// </summary>
		public void InfoSetText(string s)
		{
			if (InfoPanel == null)
				return;
			TextBox tb = InfoPanel.Controls.Count == 1 ? InfoPanel.Controls[0] as TextBox : null;
			if (tb == null)
			{
				tb = new TextBox();
				tb.Multiline = true;
				tb.ReadOnly = true;
				tb.WordWrap = false;
				tb.ScrollBars = ScrollBars.Both;
				InfoPanelControl = tb;
			}
			tb.Text = s == null ? "" : s.Replace("\r\n", "\n").Replace("\n", "\r\n");
		}
	}
}
