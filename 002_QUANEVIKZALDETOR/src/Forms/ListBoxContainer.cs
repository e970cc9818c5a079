/*
 * Connects a ListBox2 to the GUIContainer base. Batched inserts and removals arrive in AddRemove2,
 * which first advances the static drawrun counter that ListBox2.OnDrawItem compares against. Item
 * carries a row's cell list dr and its draw bookkeeping. Its ChangeCell clears lastdrawrun so an
 * edited row is never skipped. Ctrl+A selects every row.
 */
using System;
using System.Collections;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class ListBoxContainer : GUIContainer
	{
		public ListBox2 lb;
		public ListBoxContainer (ListBox2 lb) : this(lb, null){}
		public ListBoxContainer (ListBox2 lb, PopulateAProc pap) : base (lb, pap)
		{
			this.lb = lb;
			this.lb.KeyPress += new System.Windows.Forms.KeyPressEventHandler(KeyPressHandler);
		}
		protected virtual void KeyPressHandler(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			ListBoxContainer.KeyPress(sender, e);
		}

		public static void KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			System.Windows.Forms.ListBox lb = (System.Windows.Forms.ListBox)sender;
			if ('\x01' == e.KeyChar) //select all
			{
				try
				{
					// Assigning SelectedIndex in a multi-select listbox adds each row to the
					// selection. The loop ends on row 0. An exception here is swallowed and leaves
					// the key unhandled.
					for (int i = lb.Items.Count - 1; i >= 0; --i)
					{
						lb.SelectedIndex = i;
					}
					e.Handled = true;
				}
				catch (System.Exception ) { }
			}
		}

		public override void SetColumns(GUIContainer.TableColumn[] Cols, int IDColumn)
		{
			throw new System.Exception("E_NOTIMPL");
		}
		public override int SelectedItemsCount
		{
			get
			{
				return lb.SelectedItems.Count;
			}
		}

		/// <summary>
		/// Starts at 10 so that a new item's lastdrawrun of 0, and ChangeCell's reset to 0, can
		/// never equal drawrun - 1 (at least 9).
		/// </summary>
		internal static int drawrun = 10;
		private static int run = 0;
		protected override void AddRemove2(ArrayList arInsert, ArrayList arRemove, object UserData)
		{
			ListBoxContainer.drawrun++;
			bool DontNotify = false;
			ListBoxContainer.run++;
			if (arRemove.Count + arInsert.Count > 4)
			{
				DontNotify = true;
			}
			try
			{
				// UserData, when given, must be a collection of Items. Their cells are refreshed
				// before rows are removed or added. An exception anywhere is logged and skips the
				// steps after it.
				if (UserData != null)
				{
					ICollection ic = (ICollection)UserData;
					foreach(ListBoxContainer.Item i in ic)
					{
						i.ChangeFields();
					}
				}
				if (arRemove.Count > 0)
				{
					Stuff.RemoveItems(lb.Items, arRemove);
				}
				if (arInsert.Count > 0)
				{
					lb.Items.AddRange((object[])arInsert.ToArray(typeof(object)));
				}
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}

		public class Item : System.MarshalByRefObject, GUIContainer.IItem
		{
			public int tcTouch
			{
				get {return tcTouch_p;}
				set {tcTouch_p = value;}
			}
			public object UserData
			{
				get {return UserData_p;}
				set {UserData_p = value;}
			}
			private int tcTouch_p = 0;
			internal int lastdrawrun = 0;
			internal System.Drawing.Rectangle lastdrawrect;
			private object UserData_p;
			public Item(System.Collections.IList dr, object UserData)
			{
				this.dr = dr;
				this.UserData = UserData;
			}

			//Call this method when you didn't want dr[cell] = val if val == dr[cell] as this
			//will trigger the check to see if the item has been redrawn this "run."
			protected void ChangeCell(int cell, object val)
			{
				if (!val.Equals(dr[cell]))
				{
					dr[cell] = val;
					this.lastdrawrun = 0;
				}
			}
			public virtual void ChangeFields()
			{
			}
			public System.Collections.IList dr;
		}
		public override System.Collections.ICollection Items
		{
			get
			{
				return lb.Items;
			}
		}
	}


}
