/*
 * Extends ListView so it turns on double-buffering and border-select once its handle exists. It
 * records which mouse button last went down from raw messages, so OnClick can raise a separate
 * event per button. Keys listed in KeyDownClickMap act as clicks of their mapped button, feeding
 * the same path. In Details view, paint messages stretch the last column to the remaining width.
 * An optional delegate sees every message before any of this.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class ListView2 : System.Windows.Forms.ListView
	{
		public delegate void DOutsourcedWndProc(ListView2 lv, ref Message m);
		public DOutsourcedWndProc dOutsourcedWndProc;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		public ListView2()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated (e);

			// Reads the current extended style, ORs in the two flags and writes it back, so other
			// extended bits stay set. This needs the handle, which is why it runs here.
			WindowsMessages.LVS_EX lvs = (WindowsMessages.LVS_EX)Win32.SendMessage(this.Handle, (int)WindowsMessages.LVM.GETEXTENDEDLISTVIEWSTYLE, 0, 0);
			lvs |= WindowsMessages.LVS_EX.DOUBLEBUFFER | WindowsMessages.LVS_EX.BORDERSELECT;
			Win32.SendMessage(this.Handle, (int)WindowsMessages.LVM.SETEXTENDEDLISTVIEWSTYLE, 0, (int)lvs);
		}
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		public static void Unselect(ListViewItem lvi)
		{
			if (lvi != null && lvi.ListView != null)
			{
				Unselect (lvi.ListView, lvi);
			}
		}
		/// <summary>
		/// With lvi null, every selected item is deselected. Otherwise only lvi is deselected, if
		/// it is selected.
		/// </summary>
		public static void Unselect(ListView lv, ListViewItem lvi)
		{
			foreach (ListViewItem i in lv.SelectedItems)
			{
				if (i == lvi || lvi == null)
				{
					i.Selected = false;
				}
			}
		}
		/// <summary>
		/// Maps a key code to a MouseButtons value. For example, mapping Keys.Apps to
		/// MouseButtons.Right makes that key raise ClickRight.
		/// </summary>
		public readonly System.Collections.Hashtable KeyDownClickMap = new System.Collections.Hashtable();
		protected override void OnKeyDown(KeyEventArgs e)
		{
			MouseButtons mb = (MouseButtons)Stuff.HashTableFind(KeyDownClickMap, e.KeyCode, MouseButtons.None);
			if (mb != MouseButtons.None)
			{
				ButtonLast = mb;
				this.OnClick(e);
				e.Handled = true;
			}
			base.OnKeyDown (e);
		}

		private MouseButtons ButtonLast = MouseButtons.None;

		#region RL Mouse Handling
		public event System.EventHandler ClickLeft;
		public event System.EventHandler ClickRight;
		public event System.EventHandler ClickMiddle;
		public event System.EventHandler ClickXButton1;
		/// <summary>
		/// ButtonLast comes from the last button-down message or mapped key. XButton2 and None
		/// raise no event. Handler exceptions are logged, not rethrown.
		/// </summary>
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			try
			{
				System.EventHandler eventHandler = null;
				switch(ButtonLast)
				{  
					case MouseButtons.Left:
						eventHandler = ClickLeft;
						break;
					case MouseButtons.Right:
						eventHandler = ClickRight;
						break;
					case MouseButtons.Middle:
						eventHandler = ClickMiddle;
						break;
					case MouseButtons.XButton1:
						eventHandler = ClickXButton1;
						break;
				}
				if (eventHandler != null)
				{
					eventHandler(this, e);
				}
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
		}
		#endregion

		protected bool AutoSizeToFitFinalColumn = true;
		/// <summary>
		/// Holds the room given to the last column at its last fit. It starts at -1 so the first
		/// paint normally fits it.
		/// </summary>
		int roomFitted = -1;
		protected override void WndProc(ref Message m)
		{
			if (this.dOutsourcedWndProc != null)
			{
				this.dOutsourcedWndProc(this, ref m);
			}

			WindowsMessages.WM wm = (WindowsMessages.WM)(uint)m.Msg;
			switch(wm)
			{
				case WindowsMessages.WM.LBUTTONDOWN:
					ButtonLast = MouseButtons.Left;
					break;
				case WindowsMessages.WM.RBUTTONDOWN:
					ButtonLast = MouseButtons.Right;
					break;
				case WindowsMessages.WM.MBUTTONDOWN:
					ButtonLast = MouseButtons.Middle;
					break;
				case WindowsMessages.WM.XBUTTONDOWN:
					ButtonLast = MouseButtons.XButton1;
					break;
				case WindowsMessages.WM.PAINT:
					if (AutoSizeToFitFinalColumn &&
						this.View == View.Details &&
						this.Columns.Count > 0)
					{
						// A width of -2 makes the last column fill the rest of the client width;
						// it is set again on a paint after the room left for it changed, as Mono
						// repaints on every width set.
						int room = ClientSize.Width;
						// Example: a client width of 500 with earlier columns of 100 and 150
						// leaves room 250. A later paint with the same 250 does not set the width
						// again.
						for (int i = 0; i < Columns.Count - 1; i++)
							room -= Columns[i].Width;
						if (room != roomFitted)
						{
							roomFitted = room;
							Columns[Columns.Count - 1].Width = -2;
						}
					}
					break;
			}

			base.WndProc(ref m);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
