/*
 * Shows the servent's file system items as a list view tab with a side info pane, and keeps that
 * list in step with the item store. Contents-changed events set ListDirty and flag the rows of
 * changed items. Populate then runs only when the list is dirty. PopulateAProc stamps each listed
 * item with the current tick count, creates rows for new items, refreshes dirty rows and removes
 * rows left unstamped. IsFiltered decides which items appear, using the hidden flag, an optional
 * content type regex given to Init and the UserFilter callback. Menu, drag and open actions act
 * only on selected ItemLocal entries, which are collected while holding the mutex m.
 */
using System;
using System.Windows.Forms;
using QUANEVIK.Servent;
using static QUANEVIK.Servent.FileSystem;
using QUANEVIK.Servent.MetaDataStuff;

namespace QUANEVIK.Swapper
{
	public class FileSystemTabPage : TabPageListingWithInfo 
	{
		/// <summary>
		/// IsFiltered returns the callback's result as is, so a callback assigned to UserFilter
		/// hides an item by returning true.
		/// </summary>
		public delegate bool FilterCallback(IItem fi);

		public FilterCallback UserFilter;
		public bool AddDownloadFolderToSharedFolderList = true;
		/// <summary>
		/// ListingNameForRun and DefaultSortForRun are handed to InitListing on first activation.
		/// </summary>
		public string ListingNameForRun = "SharedFiles.xml";
		public string DefaultSortForRun = "FileInfo.Name ASC, FileInfo.Size ASC";

		private System.ComponentModel.Container components = null;

		public bool Paused = false;			/// specifies whether or not we'll refresh the GUI or not. This is useful when the filesystem view
											/// is not being displayed.
		private class FileItem : DetailedViewItem
		{
			private readonly FileSystemTabPage fstp;

			public IItem i { get { return (IItem) UserData; } }

			/// <summary>
			/// Records whether the cached name was built with path info, so ChangeFields can tell
			/// when ShowPathInfo has flipped since.
			/// </summary>
			private bool CurrentShowPathInfo = false;

			public FileItem(QUANEVIK.ZALDETOR.Forms.ListViewContainer lvc, object[] dr, IItem i, FileSystemTabPage fstp) : base (lvc, dr, i, i)
			{
				this.fstp = fstp;
			}

			public override object GetField(string FieldName)
			{
				switch (FieldName)
				{
					case "FileInfo.Name": return CreateNameField();
					case "Hits": return i.Hits;
					case "Reqs": return i.Requests;
					default: return base.GetField(FieldName);
				}
			}

			public void SetFieldsVariable()
			{
				SetRow(fstp.ListingItems);
			}

			/// <summary>
			/// Builds the display name. With path info on, the lowercased full name from the
			/// transfer is matched against the lowercased shared roots, from last to first, and the
			/// first root that prefixes it is cut off along with the following separator. The tail
			/// is then rebuilt from i.Name. Example: "C:\Share\Music\a.mp3" under root "c:\share"
			/// gives "Music\a.mp3". If no root matches, the full path stays.
			/// </summary>
			protected object CreateNameField()
			{
				string Name;

				if (fstp.ShowPathInfo)
				{
					Name = i.transfer.localFileID.FullName;
					string s = Name.ToLower();

					for (int x = fstp.aSharedRoots.Count-1; x >= 0; x--)
					{
						string ItemPath = (string) fstp.aSharedRoots[x];

						if (s.IndexOf(ItemPath) == 0)
						{
							Name = Name.Substring(ItemPath.Length+1);
							Name = Name.Substring(0, Name.Length - i.Name.Length);
							Name += i.Name;
							break;
						}
					}
				}
				else
					Name = i.Name;

				CurrentShowPathInfo = fstp.ShowPathInfo;

				string Mime = QUANEVIK.ZALDETOR.ContentTypeStuff.ContentTypeFromFileName(Name);
				// As a side effect the row's icon is set from the name's content type, as an index
				// into the shared mime image lists set in the constructor.
				ImageIndex = QUANEVIK.ZALDETOR.Forms.GUIStuff.GetMimeIndex(Mime);
				return Name;
			}

			public override void ChangeFields()
			{
				// Only a change of ShowPathInfo since the last build forces the name cell to be
				// rebuilt; the other fields are left to the base class.
				if (CurrentShowPathInfo != fstp.ShowPathInfo)
				{
					Dirty = true;
					dr[0] = CreateNameField();
				}
				base.ChangeFields();
			}
		}


		public bool ShowPathInfo = false;

		/// <summary>
		/// Lowercased shared directory paths sorted with icSharedRoots; rebuilt by CacheSharedRoots
		/// and read by FileItem.CreateNameField.
		/// </summary>
		internal System.Collections.ArrayList aSharedRoots;
		private System.Collections.IComparer icSharedRoots = new QUANEVIK.ZALDETOR.Comparers.ComparerStringLen(true);

		protected readonly ServentManager serventManager = App.Instance().serventManager;
		protected readonly ServentWebserver serventWebserver = App.Instance().serventWebserver;

		private int leftLast = -1;

		private System.Text.RegularExpressions.Regex rMimeFilter = null;

		private bool ShowHidden = false;

		public FileSystemTabPage()
		{
			InitializeComponent();

			// Roots are cached in the constructor, so rows can build path-relative names before
			// any toggle.
			CacheSharedRoots();

			((ListView)listView).SmallImageList = QUANEVIK.ZALDETOR.Forms.GUIStuff.MimeImageListSmall;
			((ListView)listView).LargeImageList = QUANEVIK.ZALDETOR.Forms.GUIStuff.MimeImageListLarge;
		}

		protected override void ActivateFirstTime()
		{
			InitListing(ListingNameForRun, DefaultSortForRun);
			// The handler is attached only after InitListing, so change events mark rows of a
			// listing that is already set up.
			serventManager.fs.contentsChangedEvent.OnSimpleEventHandler += new QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventHandler(ContentsChangedEventHandler);
			base.ActivateFirstTime();
		}

		protected override void SetText2()
		{
			int left = serventManager.fs.LeftToBeIndexed;
			if (leftLast != left) 
			{
				leftLast = left;
			}
		}

		public bool TogglePathInfo
		{
			get { return ShowPathInfo; }
			set 
			{
				// Re-reads the shared directories, then passes all current items to AddRemove in
				// its changed slot, so the rows can rebuild their names.
				ShowPathInfo = value;
				CacheSharedRoots();
				lvc.AddRemove(null, null, lvc.Items);
			}
		}

		protected void CacheSharedRoots()
		{
			System.Collections.ArrayList a = new System.Collections.ArrayList();
			foreach (string SharedDirectory in SharedDirectories.Load())
				a.Add(SharedDirectory.ToLower());

			a.Sort(icSharedRoots);

			aSharedRoots = a;
		}

		public void Init(System.Text.RegularExpressions.Regex rMimeFilter)
		{
			this.rMimeFilter = rMimeFilter;
		}

		protected override ContextMenu CreateContextMenu()
		{
			// The count comes from LocalSelectedItems, so the selection entries stay disabled when
			// only non-local items are selected.
			System.Collections.ICollection icItemsSelected = LocalSelectedItems();
			int ItemsSelectedCount = icItemsSelected.Count;

			ContextMenu cm = new ContextMenu();

			System.Collections.ArrayList GUIDs = new System.Collections.ArrayList();
			foreach (IItem li in icItemsSelected)
				GUIDs.Add(li.URNs[0]);

			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Open", new EventHandler(buttonOpen_Click), Images.Open, ItemsSelectedCount>0));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Open Folder", new EventHandler(buttonOpenFolder_Click), Images.Open, ItemsSelectedCount>0));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Delete", new EventHandler(buttonDelete_Click), Images.Delete, ItemsSelectedCount>0));

			cm.MenuItems.Add(new QUANEVIK.ZALDETOR.Forms.MenuItem2("-"));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Open Default Download Folder", new EventHandler(buttonOpenDefaultFolder_Click), Images.Open, true));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Share Files", serventWebserver, "ShareFilesAllowed"));

			cm.MenuItems.Add(new QUANEVIK.ZALDETOR.Forms.MenuItem2("-"));
			cm.MenuItems.Add(CreateContextChooseDetails());

			cm.MenuItems.Add(CreateContextViewMenu());
			return cm;
		}

		protected override System.Collections.ICollection ListingExtraFieldNames()
		{
			return MetaDataExtractor.htNameType.Keys;
		}

		/// <summary>
		/// Collects the IItem of each selected row that is an ItemLocal while holding the mutex m.
		/// On an exception it logs it, releases the mutex and returns the items collected so far.
		/// Must run on the UI thread.
		/// </summary>
		private System.Collections.IList LocalSelectedItems()
		{
			QUANEVIK.ZALDETOR.DebugMessages.Assert(!this.InvokeRequired);
			System.Collections.ArrayList Locals = new System.Collections.ArrayList();
			m.WaitOne();
			try 
			{
				foreach (FileItem fi in ((ListView)listView).SelectedItems)
					if (fi.i is ItemLocal) Locals.Add(fi.i);
			}
			catch (System.Exception e) { QUANEVIK.ZALDETOR.DebugMessages.WriteException(e); }
			m.ReleaseMutex();
			return Locals;
		}

		/// <summary>
		/// Starts a drag that carries the selected local files both as a standard file drop of full
		/// paths and as a "UrnsLocal" string array of each item's first URN. With no local items
		/// nothing is dragged.
		/// </summary>
		private void dataGrid_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e) 
		{
			QUANEVIK.ZALDETOR.DebugMessages.Assert(!this.InvokeRequired);

			try 
			{
				System.Collections.ArrayList FullFileNames = new System.Collections.ArrayList();
				System.Collections.ArrayList Urns = new System.Collections.ArrayList();

				foreach (ItemLocal li in LocalSelectedItems()) 
				{
					FullFileNames.Add(li.fi.FullName);
					Urns.Add(li.URNs[0]);
				}

				if (FullFileNames.Count > 0) 
				{
					DataObject d = new DataObject();
					d.SetData(DataFormats.FileDrop, FullFileNames.ToArray(typeof(string)));
					d.SetData("UrnsLocal", Urns.ToArray(typeof(string)));
					((ListView)listView).DoDragDrop(d, DragDropEffects.Copy | DragDropEffects.Link);
				}
			}
			catch(Exception ex) 
			{
				QUANEVIK.ZALDETOR.DebugMessages.WriteException(ex);
			}
		}

		protected void ContentsChangedEventHandler(object sender, QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventArgs e)
		{
			// ListDirty is set before the early returns, so any change event forces the next
			// Populate even when no row can be matched.
			this.ListDirty = true;

			System.Collections.Hashtable ri_Map;
			if ((ri_Map = guicontainer.ItemUserDataMap()) == null) return;
			if (e.state == null) return;
			if (!(e.state is System.Collections.ICollection)) return;
			FileItem fi_Existing;

			// Rows of the listed items are flagged dirty so PopulateAProc refreshes their fields;
			// items without a row are ignored.
			foreach (IItem ri_Changed in (System.Collections.ICollection) e.state)
				if ((fi_Existing = (FileItem) QUANEVIK.ZALDETOR.Stuff.HashTableFind(ri_Map, ri_Changed, null)) != null)
					fi_Existing.Dirty = true;
		}


		protected override void DeleteDesired(System.Collections.ICollection colSelected)
		{
			if (colSelected == null || colSelected.Count == 0) return;
			QUANEVIK.ZALDETOR.DebugMessages.Assert(!this.InvokeRequired);

			// A single prompt covers all selected rows; answering No deletes nothing.
			if (DialogResult.No == MessageBox.Show(App.Instance(), String.Format("Are you sure you want to delete {0} items?", colSelected.Count), "File delete confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
				return;

			foreach(FileItem fi in colSelected)
			{
				// Non-local rows in the selection are skipped.
				if (fi.i is ItemLocal)
				{
					ItemLocal li = (ItemLocal) fi.i;
					this.ListDirty = true;

					// The item is marked dead once the file is removed, so the next populate
					// drops it; a file that cannot be deleted stays listed.
					try
					{
						System.IO.File.Delete(li.fi.FullName);
						serventManager.fs.RemoveItem(li);
					}
					catch (System.Exception e) { QUANEVIK.ZALDETOR.DebugMessages.WriteException(e); }
				}
			}
		}

		#region Custom Menu Clicks
		protected void buttonDelete_Click(object sender, EventArgs e)
		{
			DeleteDesired(((ListView)listView).SelectedItems);
		}

		protected override void OpenDesired(System.Collections.ICollection colSelected)
		{
			if (colSelected == null || colSelected.Count == 0) return;
			QUANEVIK.ZALDETOR.DebugMessages.Assert(!this.InvokeRequired);

			// Non-local rows are skipped, so PlayFiles can receive an empty list when only
			// non-local items are selected.
			System.Collections.ArrayList fullNames = new System.Collections.ArrayList();
			foreach(FileItem fi in colSelected)
			{
				if (fi.i is ItemLocal)
				{
					ItemLocal li = (ItemLocal) fi.i;
					fullNames.Add(li.fi.FullName);
				}
			}
			
			App.Instance().PlayFiles(fullNames);
		}

		protected void buttonOpenDefaultFolder_Click(object sender, EventArgs e)
		{
			QUANEVIK.ZALDETOR.Shell.Execute(serventManager.fs.PathComplete);
		}

		protected void buttonOpenFolder_Click(object sender, EventArgs e)
		{
			// Folders are keyed in lower case, so several selected files in one folder open it
			// once, whatever their letter case.
			System.Collections.Hashtable htFolders = new System.Collections.Hashtable();

			foreach (ItemBase li in LocalSelectedItems())
			{
				string Folder = li.fi.DirectoryName.ToLower();
				if (!htFolders.Contains(Folder))
				{
					htFolders[Folder] = true;
					QUANEVIK.ZALDETOR.Shell.Execute(li.fi.DirectoryName);
				}
			}
		}

		protected void buttonOpen_Click(object sender, EventArgs e)
		{
			OpenDesired(((ListView)listView).SelectedItems);
		}
		#endregion Custom Menu Clicks

		private void dataGrid_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			QUANEVIK.ZALDETOR.DebugMessages.Assert(!this.InvokeRequired);
			System.Collections.IList Locals = LocalSelectedItems();
		
			// Only the first selected local item is shown, and only once it reports IsReady.
			IItem one = null;
			foreach (IItem fi in Locals) 
			{
				one = fi;
				break;
			}
			if (one == null || !one.IsReady) return;

			InfoSetHtml(MetaDataEditor.CreateMetaDataHtml(MetaFieldNames, one));
		}

		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// listview
			// 
			labelNoListing.Size = new System.Drawing.Size(640, 544);
			listView.Size = new System.Drawing.Size(640, 544);
			((ListView)listView).SelectedIndexChanged += new System.EventHandler(this.dataGrid_SelectedIndexChanged);
			((ListView)listView).ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.dataGrid_ItemDrag);
			// 
			// FileSystemTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {listView, labelNoListing});
			this.Name = "FileSystemTabPage";
			this.Size = new System.Drawing.Size(640, 544);
			this.ResumeLayout(false);
		}
		#endregion
		#endregion

		public override void Populate()
		{
			// Skips the rebuild when nothing has marked the list dirty since the last pass.
			if (ListDirty) base.Populate();
		}

		/// <summary>
		/// Returns true to hide the item. While ShowHidden is false, items whose FileInfo.Hidden
		/// field is true are hidden. Otherwise an item shows only if rMimeFilter is null or matches
		/// its ContentType, and UserFilter is null or returns false. A content type that does not
		/// match, or any exception, hides the item.
		/// </summary>
		public virtual bool IsFiltered(IItem fi)
		{
			try
			{
				if (!ShowHidden) 
				{
					bool hidden = false;

					object ooVal;
					if (fi.FieldGet("FileInfo.Hidden", out ooVal))
						hidden = (bool) ooVal;

					if (hidden) return true;
				}

				if (rMimeFilter == null || rMimeFilter.IsMatch(fi.ContentType))
				{
					if (UserFilter == null)
						return false;
					return UserFilter(fi);
				}
			}
			catch (System.Exception) {  }

			return true;
		}

		protected override void PopulateAProc(QUANEVIK.ZALDETOR.Forms.GUIContainer gc, object UserData)
		{
			base.PopulateAProc(gc, UserData);

			// Returning while paused leaves ListDirty set, so the next Populate after unpausing
			// rebuilds the list.
			if (this.Paused) return;

			ListDirty = false;

			base.SetText();
			System.Collections.ArrayList AddList = null;
			System.Collections.ArrayList ChangedList = null;

			// Each row kept in this pass gets this tick count. FindUntouchedItems(tc) then yields
			// the rows of items that were dropped, died, failed or became filtered, and AddRemove
			// removes them.
			int tc = System.Environment.TickCount;
			foreach (IItem i_file in serventManager.fs.AllItems)
			{
				if	(	!i_file.IsDead
					&&	!i_file.IsError
					&&	!IsFiltered(i_file)
					)
				{
					FileItem fileItem = (FileItem) QUANEVIK.ZALDETOR.Stuff.HashTableFind(ItemUserDataMap, i_file, null);

					if (fileItem == null) 
					{
						// A new row is not yet in a ListView, so it goes only to AddList and never
						// also to ChangedList.
						fileItem = new FileItem(lvc, lvc.NewRow(), i_file, this);
						QUANEVIK.ZALDETOR.Stuff.ArrayListAdd(ref AddList, fileItem);
					}
					fileItem.tcTouch = tc;

					if (fileItem.Dirty) 
					{
						fileItem.SetFieldsVariable();
						if (fileItem.ListView != null) // If it's already on the display, just redraw
							QUANEVIK.ZALDETOR.Stuff.ArrayListAdd(ref ChangedList, fileItem);
					}
				}
			}
			if (lvc.AddRemove(AddList, lvc.FindUntouchedItems(tc), ChangedList))
				ItemUserDataMap = null;
		}

		/// <summary>
		/// Scans the rows and returns the first whose field compares equal to Fieldval, or null.
		/// With Select, other selections are cleared first. Asking for "FileInfo.Name" rebuilds the
		/// name and icon of each row it checks.
		/// </summary>
		public System.Windows.Forms.ListViewItem FindRow(string Fieldname, System.IComparable Fieldval, bool Select)
		{
			foreach (FileItem fi in ((ListView)listView).Items)
			{
				if (Fieldval.CompareTo(fi.GetField(Fieldname)) == 0)
				{
					if (Select)
					{
						QUANEVIK.ZALDETOR.Forms.ListView2.Unselect((ListView)listView, null);
						fi.Selected = true;
					}
					return fi;
				}
			}
			return null;
		}
	}
}
