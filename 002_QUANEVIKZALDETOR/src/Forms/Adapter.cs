/*
 * Static helpers that read or set selection, text, tag, image and context menu the same way across
 * list views, tree views, list boxes, buttons and menu items, branching on the runtime type.
 * Unsupported types either throw AdapterException or return null, depending on the helper, so
 * callers must know which behaviour to expect.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class Adapter
	{
		public Adapter()
		{
		}

		/// <summary>
		/// When Item is null, the ListView is taken from c and Index picks the row to select; a
		/// negative Index only clears the selection. A non-null item supplies its own ListView, and
		/// Index is ignored.
		/// </summary>
		public static void SetSelected(Control c, object Item, int Index)
		{
			if (Item is ListViewItem || c is ListView)
			{
				ListView listView;
				if (Item == null)
				{
					listView = (ListView)c;
				}
				else
				{
					listView = ((ListViewItem)Item).ListView;
				}
				// The existing selection is cleared first, so only the requested row ends up
				// selected even in a multi-select list.
				foreach (ListViewItem selected in listView.SelectedItems)
				{
					selected.Selected = false;
				}
				if (Item == null)
				{
					if (Index >= 0)
					{
						listView.Items[Index].Selected = true;
					}
				}
				else
				{
					((ListViewItem)Item).Selected = true;
				}
			}
			else if (Item is TreeNode)
			{
				((TreeNode)Item).TreeView.SelectedNode = (TreeNode)Item;
			}
			else
			{
				throw new AdapterException("Could not set the selected item for this type of object");
			}
		}

		public static ICollection GetSelectedItems(Control c)
		{
			if (c is ListView)
			{
				return ((ListView)c).SelectedItems;
			}
			if (c is XListBox)
			{
				return ((XListBox)c).SelectedItems;
			}
			// Only ListView and XListBox are handled here; TreeView and ListBox are not.
			throw new AdapterException(string.Format("Could not get selected items from type {0}", c.GetType()));
		}

		public static object GetItemFromIndex(Control c, int Index)
		{
			if (c is ListView)
			{
				return ((ListView)c).Items[Index];
			}
			if (c is TreeView)
			{
				// For a TreeView the index addresses root nodes only.
				return ((TreeView)c).Nodes[Index];
			}
			if (c is ListBox)
			{
				return ((ListBox)c).Items[Index];
			}
			if (c is XListBox)
			{
				return ((XListBox)c).Items[Index];
			}
			return null;
		}

		public static string GetText(object o)
		{
			if (o == null)
			{
				return null;
			}
			if (o is Control)
			{
				return ((Control)o).Text;
			}
			if (o is MenuItem)
			{
				return ((MenuItem)o).Text;
			}
			if (o is TreeNode)
			{
				return ((TreeNode)o).Text;
			}
			if (o is ListViewItem)
			{
				return ((ListViewItem)o).Text;
			}
			// Any other type falls back to ToString, so strings and plain objects held in list
			// boxes yield their own text.
			return o.ToString();
		}

		public static object GetTag(object o)
		{
			if (o is Control)
			{
				return ((Control)o).Tag;
			}
			if (o is ListViewItem)
			{
				return ((ListViewItem)o).Tag;
			}
			if (o is TreeNode)
			{
				return ((TreeNode)o).Tag;
			}
			if (o is MenuItem2)
			{
				return ((MenuItem2)o).Tag;
			}
			throw new AdapterException(string.Format("Tag not available for object of type {0}", o.GetType()));
		}

		public static Image GetImage(object c)
		{
			// -1 means no image. The value stays -1 for unsupported types, so they return null.
			int imageIndex = -1;
			ImageList imageList = null;
			if (c is ListViewItem)
			{
				imageIndex = ((ListViewItem)c).ImageIndex;
				imageList = ((ListViewItem)c).ImageList;
			}
			else if (c is TreeNode)
			{
				imageIndex = ((TreeNode)c).ImageIndex;
				// A TreeNode uses the image list of its TreeView.
				imageList = ((TreeNode)c).TreeView.ImageList;
			}
			else if (c is Button)
			{
				return ((Button)c).Image;
			}
			else if (c is XButton)
			{
				return ((XButton)c).Image;
			}
			else if (c is MenuItem2)
			{
				MenuItem2 menuItem = (MenuItem2)c;
				return menuItem.Image;
			}
			if (imageIndex <= -1)
			{
				return null;
			}
			return imageList.Images[imageIndex];
		}

		public static ContextMenu GetContextMenu(object c)
		{
			// Items have no menu of their own, so the context menu of the owning ListView or
			// TreeView is returned.
			if (c is ListViewItem)
			{
				ListViewItem item = (ListViewItem)c;
				return item.ListView.ContextMenu;
			}
			if (c is TreeNode)
			{
				TreeNode node = (TreeNode)c;
				return node.TreeView.ContextMenu;
			}
			if (c is Control)
			{
				return ((Control)c).ContextMenu;
			}
			return null;
		}

		public class AdapterException : Exception
		{
			public AdapterException(string msg) : base(msg)
			{
			}
		}
	}
}
