/*
 * Builds context menu items of two kinds. The first is bound by name to a bool member of an
 * object: it is checked from that member's value, and a click toggles the member and saves the
 * config. The second runs a given click handler and carries an enabled state. Bound items keep
 * their VarInfo in Tag, where one shared static handler reads it. MenuClick wraps a virtual
 * Clicked so that its exceptions are logged.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	public class ContextMenuHelpers
	{
		public class MenuClick
		{
			public readonly EventHandler ehClick;
			protected readonly object UserData;

			protected void cm_Click(object sender, EventArgs e)
			{
				try
				{
					Clicked(sender, e);
				}
				catch (Exception exp)
				{
					DebugMessages.WriteException(exp);
				}
			}
			protected virtual void Clicked(object sender, EventArgs e)
			{
			}

			public MenuClick(object UserData)
			{
				this.ehClick=new EventHandler(cm_Click);
				this.UserData=UserData;
			}
		}

		protected class MenuClickCMHelper : MenuClick
		{
			public MenuClickCMHelper(object UserData) : base(UserData)
			{
			}

			protected override void Clicked(object sender, EventArgs e)
			{
				base.Clicked (sender,e);
				MenuItem mi=(MenuItem) sender;
				VarInfo b=(VarInfo) UserData;
				// Writes the opposite of the item's checked state, which mirrors the bound value.
				b.Val=!mi.Checked;
				App.Instance().config.Save(null);
			}
		}

		/// <summary>
		/// One handler is shared by all bound items; each item's Tag tells it which value to flip.
		/// </summary>
		protected static EventHandler ehClick=new EventHandler(cm_Click);
		protected static void cm_Click(object sender, EventArgs e)
		{
			try
			{
				JBT.Forms.MenuItem2 mi=(JBT.Forms.MenuItem2) sender;
				VarInfo b=(VarInfo) mi.Tag;
				// Checked was set from the value when the item was built, so this inverts the
				// current value.
				b.Val=!mi.Checked;
				App.Instance().config.Save(null);
			}
			catch (Exception exp)
			{
				DebugMessages.WriteException(exp);
			}
		}

		public static MenuItem CreateItem(string name, object baseVar, string ItemName)
		{
			return CreateItem(name, baseVar, ItemName, null);
		}

		public static MenuItem CreateItem(string name, object baseVar, string ItemName, Image image)
		{
			VarInfo v=VarInfo.Create("a.a", baseVar, ItemName);
			JBT.Forms.MenuItem2 mi=new JBT.Forms.MenuItem2();

			mi.Click+=ContextMenuHelpers.ehClick;

			mi.Text=name;

			mi.Image=image;

			mi.Tag=v;
			// The bound member must hold a bool, or this cast throws.
			mi.Checked=(bool) v.Val;

			return mi;
		}

		/// <summary>
		/// Helper to create a menu item given settings.
		/// </summary>
		public static MenuItem CreateItem(string name, EventHandler eh, Image image, bool Enabled)
		{
			JBT.Forms.MenuItem2 mi=new JBT.Forms.MenuItem2();

			mi.Click+=eh;

			mi.Text=name;

			mi.Image=image;

			mi.Enabled=Enabled;

			return mi;
		}
	}
}
