using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Summary description for DataGrid2.
	/// </summary>
	public class DataGrid2 : System.Windows.Forms.DataGrid
	{
		/// <summary>
		/// Data grid adding multi-row selection with Ctrl toggling, a SelectedIndexChanged event,
		/// an ItemDrag event and a cell double-click event.
		/// </summary>
		public SimpleEvent SeCellDoubleClick = new SimpleEvent();

		private EventHandler itemDragHandlers;
		private EventHandler selectedIndexChangedHandlers;
		private System.ComponentModel.Container components = null;
		private System.Collections.ICollection ControlDownSelections = Stuff.Ks.listEmpty;
		private bool ControlDown = false;
		private bool DoubleClickSignalled = false;
		private bool dragDown = false;
		private int MouseDownRow = -1;

		public DataGrid2()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		
		public int Count
		{
			get 
			{
				CurrencyManager cm = ListManager;
				if (cm == null) {return 0;}
				return cm.Count;
			}
		}

		protected override void OnKeyDown(KeyEventArgs ke)
		{
			if (Keys.ControlKey == ke.KeyCode && ! ControlDown)
			{
				ControlDown = true;
				// Snapshot of the selection when Ctrl went down; a Ctrl+click restores it and then
				// toggles the clicked row.
				ControlDownSelections = this.SelectedIndices;
			}
			base.OnKeyDown (ke);
		}
		protected override void OnKeyUp(KeyEventArgs ke)
		{
			if 
			(
				Keys.Up == ke.KeyCode
				|| Keys.Down == ke.KeyCode
				|| Keys.Escape == ke.KeyCode
				|| (Keys.A == ke.KeyCode && ke.Control)
			)
			{
				// Keyboard moves, Escape and Ctrl+A change selection without mouse events, so the
				// change is reported here.
				FireSelectedIndexChangedTrue(ke);
			}
			ControlDown = false;
			base.OnKeyUp (ke);
		}
		public System.Collections.ICollection SelectedIndices
		{
			get 
			{
				System.Collections.ArrayList ret = null;
				try
				{
					// Any exception leaves the rows found so far; none selected gives the shared
					// empty list, never null.
					for (int i=0; i<Count; i++)
					{
						if (IsSelected(i))
						{
							Stuff.ArrayListAdd(ref ret, i);
						}
					}
				}
				catch (Exception)
				{
				}
				if (ret != null) {return ret;}
				return Stuff.Ks.listEmpty;
			}
		}
		protected override void OnMouseDown(MouseEventArgs e)
		{
			DataGrid.HitTestInfo hti = HitTest(e.X, e.Y);
			if (hti.Type == DataGrid.HitTestType.Cell && e.Button == MouseButtons.Left)
			{ // what to do if a cell was clicked
				MouseDownRow = hti.Row;
				dragDown = true; // it may turn into both an item drag and a cell double click
				
				// WndProc saw WM_LBUTTONDBLCLK before this mouse-down; the double-click event is
				// raised and the grid's own handling is skipped.
				if (DoubleClickSignalled)
				{ // in the midst of dealing with a double click
					DoubleClickSignalled = false; 
					SeCellDoubleClick.NotifySimpleEvent(this, hti);
					return;
				}

				// IF this is the CURRENT cell, AND
				//		 there is no cell dragging going on
				// THEN unselect it and reselect it
				// making it unselected and reselecting it will cause a blue
				// highlight that signals that this cell will be cell dragged
				// when the mouse moves
				if 
				(
					CurrentCell.ColumnNumber == hti.Column
					&& CurrentCell.RowNumber == hti.Row
				)
				{
					// Clicking the current cell deselects and reselects its row without calling
					// the base handler.
					UnSelect(hti.Row);
					Select(hti.Row);
					FireSelectedIndexChangedTrue(e);
					return;
				}
			} // what to do if a cell was clicked

			// just do the nornal stuff
			DoubleClickSignalled = false;
			base.OnMouseDown(e);
		}
		
		protected override void OnMouseUp(MouseEventArgs e)
		{
			try
			{
				// if  (!Dragging) and hti.Type == Cell and Button == Left and CurrentCell!=hti.point
				// the reset all selections to what they were at the CONTROL key down, 
				// then just toggle the point they clicked on
				DataGrid.HitTestInfo hti = HitTest(e.X, e.Y);
				if 
				( // simulate a toggle
					hti.Type == DataGrid.HitTestType.Cell 
					&& e.Button == MouseButtons.Left
					&& MouseDownRow == hti.Row
					&& ControlDown
				)
				{ // simulate a toggle
					// Select adds to the selection; rows from the snapshot are reselected except
					// the clicked one, which is then toggled against the snapshot.
					bool wasSelected = false;
					foreach (int i in ControlDownSelections)
					{
						if (i != MouseDownRow) {Select(i);} else {wasSelected = true;}
					}
					if (wasSelected) {UnSelect(MouseDownRow);} else {Select(MouseDownRow);}
					// Becomes the new baseline so further Ctrl+clicks keep building on it.
					ControlDownSelections = SelectedIndices;
					FireSelectedIndexChangedTrue(e);
				}
				
				MouseDownRow = -1;
				dragDown = false;
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
			
			base.OnMouseUp(e);
		}
		
		protected override void OnCurrentCellChanged(EventArgs e)
		{
			base.OnCurrentCellChanged (e);
			
			// all rows should be selected, and the current should be selected
			if (!IsSelected(CurrentRowIndex))
			{
				Select(CurrentRowIndex);
				FireSelectedIndexChangedTrue(e);
			}
		}
		
		protected override void OnMouseMove(MouseEventArgs e)
		{
			// The first move or leave after a left press on a cell raises ItemDrag once; dragDown
			// is cleared so it is not repeated.
			ItemDragPotential(e);
			base.OnMouseMove(e);
		}
		
		protected override void OnMouseLeave(EventArgs e)
		{
			ItemDragPotential(e);
			base.OnMouseLeave(e);
		}
		
		private void ItemDragPotential(EventArgs e)
		{
			if (dragDown)
			{
				if (itemDragHandlers != null) 
				{ 
					try
					{
						// Handlers receive a null sender.
						itemDragHandlers(null, e);
					}
					catch (Exception)
					{
					}
				}
				dragDown = false;
			}
		}

		public event EventHandler ItemDrag 
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add 
			{ 
				lock(this)
				{
					itemDragHandlers = (EventHandler)Delegate.Combine(itemDragHandlers, value);
				}
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove 
			{ 
				lock(this)
				{
					itemDragHandlers = (EventHandler)Delegate.Remove(itemDragHandlers, value);
				}
			}
		}

		public event EventHandler SelectedIndexChanged
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			add 
			{ 
				lock(this)
				{
					selectedIndexChangedHandlers = (EventHandler)Delegate.Combine(selectedIndexChangedHandlers, value);
				}
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] 
			remove 
			{ 
				lock(this)
				{
					selectedIndexChangedHandlers = (EventHandler)Delegate.Remove(selectedIndexChangedHandlers, value);
				}
			}
		}

		bool FireSelectedIndexChangedDelay_p = false;
		internal bool FireSelectedIndexChangedDelay
		{
			get
			{
				return FireSelectedIndexChangedDelay_p;
			}
			set
			{
				FireSelectedIndexChangedDelay_p = value;
				// Turning the delay off raises a change that was requested while delayed.
				if (value == false && FireSelectedIndexChangeDesired)
				{
					this.FireSelectedIndexChanged(null);
				}
			}
		}

		protected void FireSelectedIndexChangedTrue()
		{
			FireSelectedIndexChangedTrue(null);
		}
		protected void FireSelectedIndexChangedTrue(EventArgs e)
		{
			FireSelectedIndexChangeDesired = true;
			this.FireSelectedIndexChanged(e);
		}
		internal bool FireSelectedIndexChangeDesired = false;
		internal void FireSelectedIndexChanged(EventArgs e)
		{
			// With no handlers or while delayed, FireSelectedIndexChangeDesired stays set so the
			// change is raised later.
			if (selectedIndexChangedHandlers != null && !FireSelectedIndexChangedDelay)
			{
				FireSelectedIndexChangeDesired = false;
				
				if (InvokeRequired) 
				{
					// Marshals to the UI thread; the flag was cleared first so the re-entered call
					// is not treated as still pending.
					Invoke(new Stuff.DelegateEventArgs(FireSelectedIndexChanged), new object[]{e});
					return;
				}

				try 
				{
					selectedIndexChangedHandlers(this, e);
				}
				catch (Exception ex)
				{
					DebugMessages.WriteException(ex);
				}
			}
		}

		internal CurrencyManager GetListManager()
		{
			return ListManager;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		public delegate void DOutsourcedWndProc(object sender, ref Message m);

		public DOutsourcedWndProc dOutsourcedWndProc; // points to a window proc that handles option + double-click

		protected override void WndProc(ref Message m)
		{
			try
			{
				// The outside hook sees every message before the grid and cannot stop base
				// processing.
				if (null != dOutsourcedWndProc) {dOutsourcedWndProc(this, ref m);}
				switch (m.Msg)
				{
					case 0x203: // WM_LBUTTONDBLCLK
						DoubleClickSignalled = true;
						break;
				}
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
			}

			base.WndProc (ref m);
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
