using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// A base class for a tab page that shows a listing.
	/// </summary>
	public class TabPageListing : TabPageBase
	{
		/// <summary>
		/// A listing row whose values come from a field applicator, looked up by column name.
		/// </summary>
		public class DetailedViewItem : JBT.Forms.ListViewContainer.Item
		{
			public JBT.IFieldApplicator ifa;

			public DetailedViewItem(JBT.Forms.ListViewContainer lvc, object [] dr, JBT.IFieldApplicator ifa, object UserData) : base(lvc, dr, UserData)
			{
				this.ifa=ifa;
			}

			public virtual void SetRow(JBT.Forms.UpDownShowHide.Item [] ListingItems)
			{
				//to optimize array alloc/realloc, should always use max
				int ListItemsLength=ListingItems.Length;
				// The row buffer only grows, so shrinking the column set never reallocates it.
				if (dr.Length<ListItemsLength)
					ReallocRow(ListItemsLength);

				//on each column in listing
				for (int i=0; i<ListItemsLength; i++)
				{
					JBT.Forms.UpDownShowHide.Item tli=ListingItems[i];
					object o1=GetField(tli.Name);

					// A cell is rewritten only when its value reference changed; once one cell is
					// dirty the whole row is treated as dirty, avoiding redraw flicker for
					// unchanged rows.
					if (Dirty || dr[i]!=o1) //NOTE: very efficient, and avoids swing
					{
						dr[i]=o1;
						Dirty=true;
					}
				}
			}

			public virtual object GetField(string FieldName)
			{
				object v=null;

				// Fields the applicator cannot supply show as null.
				if (ifa.FieldGet(FieldName,out v))
				{
					// Sizes become a NamedNum so the column shows formatted text but sorts by the
					// raw byte count.
					if (FieldName=="FileInfo.Size")
					{
						long l=Convert.ToInt64(v);
						return new Comparers.NamedNum(Format.FileSize(l),l);
					}
					else
						return v;
				}
				else
					return null;
			}
		}

		#region Member Data
		protected JBT.Forms.ListViewContainer lvc;

		#endregion

		/// <summary>
		/// GUIContainer interface to lvc.
		/// </summary>
		protected JBT.Forms.GUIContainer guicontainer
		{
			get
			{
				return lvc;
			}
		}

		protected bool LabelNoListingShown
		{
			get
			{
				return labelNoListing.Visible;
			}
			set
			{
				// Toggles every child control: the no-listing label takes the requested state and
				// all other controls the opposite, so exactly one view is showing.
				foreach (Control c in Controls)
				{
					bool bShow=(c==labelNoListing) ? value : !value;	//show the nolisting (if value is true), otherwise the normal listing components

					if (bShow)
					{
						// Show is skipped when already visible to avoid needless layout work.
						if (!c.Visible)
							c.Show();
					}
					else
					{
						c.Hide();
					}
				}
			}
		}

		protected Label labelNoListing;
		protected JBT.Forms.ListView2 listView;

		private System.ComponentModel.IContainer components = null;

		public bool ListDirty=true;
		protected bool VisibleToPopulate=true;

		protected Hashtable ItemUserDataMap=null;

		private Hashtable htColVisibility=new Hashtable();
		private Hashtable htColSizes=new Hashtable(); //for turning on/off columns

		public string DefaultSort="";

		protected JBT.Forms.UpDownShowHide.Item [] ListingItems=null;

		public TabPageListing()
		{
			// Required for designer support.
			InitializeComponent();

			lvc=new JBT.Forms.ListViewContainer(listView, new JBT.Forms.GUIContainer.PopulateAProc(this.PopulateAProc));
			// The page shares the container's mutex, so code locking m is serialized with the
			// container's own populate work.
			m=lvc.m;

			listView.ContextMenu=new ContextMenu();
			listView.ContextMenu.Popup +=new EventHandler(contextMenu_Popup);

			ehContextViewMenuItemClick=new EventHandler(ContextViewMenuItemClick);

			// Starts with the listing shown and the empty-listing label hidden.
			LabelNoListingShown=false;

			SetDefaultSort("");
		}

		/// <summary>
		/// Updates with new values from generating process.
		/// Can also be called by owner of TabPageCollectorListing.
		/// </summary>
		public virtual void Populate()
		{
			// Pages that populate even when hidden always refresh; the rest refresh only once
			// activated and currently active.
			if (!VisibleToPopulate || (Activate_Count>0 && IsActive))
			{
				lvc.Populate();
			}
		}

		public override void PeriodicUpdate()
		{
			base.PeriodicUpdate();
			// The first periodic tick does not populate.
			if (PeriodicUpdateCalls>0)
				Populate();
		}

		/// <summary>
		/// Populate a single row of the Detail View.
		/// </summary>
		protected virtual void PopulateAProc(JBT.Forms.GUIContainer gc, object UserData)
		{
			// The user-data map is fetched lazily once and reset to null when columns change.
			if (ItemUserDataMap==null)
				ItemUserDataMap=gc.ItemUserDataMap();

			ListDirty=false;		//we just added data
		}


		#region ContextMenu
		/// <summary>
		/// In order to make the context merge flexible, we recreate it from scratch each time.
		/// </summary>
		protected virtual void contextMenu_Popup(object sender, EventArgs e)
		{
			// The menu is rebuilt on every popup so subclass items reflect current selection and
			// state.
			listView.ContextMenu.MenuItems.Clear();

			ContextMenu cm=CreateContextMenu();
			// The items are moved, not merged: Mono's MergeMenu clones them as plain MenuItems,
			// which lose the MenuItem2 Tag that bound items toggle through.
			if (cm!=null)
				listView.ContextMenu.MenuItems.AddRange((MenuItem[])new ArrayList(cm.MenuItems).ToArray(typeof(MenuItem)));
		}

		/// <summary>
		/// This is generally the only overridden member to add a context menu.
		/// Use ContextMenuHelpers to assist you in creating the context menu.
		/// </summary>
		protected virtual ContextMenu CreateContextMenu()
		{
			return null;
		}

		/// <summary>
		/// Creates a menu item for one list view mode.
		/// </summary>
		private MenuItem CreateContextViewMenuItem(string Name, View v, Image image)
		{
			JBT.Forms.MenuItem2 mi=new JBT.Forms.MenuItem2();

			mi.Click+=ehContextViewMenuItemClick;

			mi.Text=Name;

			// The entry for the current view mode shows a check mark.
			mi.Checked=(this.listView.View==v);

			mi.Tag=v;

			mi.Image=image;

			return mi;
		}

		/// <summary>
		/// Create context menu for the View (Details of Icon).
		/// </summary>
		protected MenuItem CreateContextViewMenu()
		{
			JBT.Forms.MenuItem2 topI=new JBT.Forms.MenuItem2();
			topI.Text="View";

			topI.MenuItems.Add(CreateContextViewMenuItem("Details",View.Details,Images.Details));
			topI.MenuItems.Add(CreateContextViewMenuItem("Large Icons",View.LargeIcon,Images.Icons));
			topI.MenuItems.Add(CreateContextViewMenuItem("List",View.List,Images.List));

			return topI;
		}

		/// <summary>
		/// Called when User chooses to change of Details to Icon format.
		/// </summary>
		private readonly EventHandler ehContextViewMenuItemClick;
		private void ContextViewMenuItemClick(object sender, EventArgs e)
		{
			JBT.Forms.MenuItem2 mi=(JBT.Forms.MenuItem2) sender;
			listView.View=(View) mi.Tag;
			// The chosen view mode is persisted immediately.
			App.Instance().config.Save(null);
		}

		/// <summary>
		/// The display mode of the list view.
		/// </summary>
		public View View
		{
			get
			{
				return listView.View;
			}
			set
			{
				listView.View=value;
			}
		}
		#endregion

		/// <summary>
		/// Create menu item for choosing listview column details.
		/// </summary>
		protected MenuItem CreateContextChooseDetails()
		{
			JBT.Forms.MenuItem2 mi=new JBT.Forms.MenuItem2();

			mi.Text="Choose Column Details...";
			mi.Click+=new EventHandler(ChooseColumnDetails);

			return mi;
		}

		/// <summary>
		/// Called when User wants to edit column details.
		/// </summary>
		protected void ChooseColumnDetails(object sender, EventArgs e)
		{
			JBT.Forms.UpDownShowHide d=ChooseDetails.Go(ListingName, ListingExtraFieldNames(), ChooseDetails.Vs.DefaultWidth, true);

			// A null result means the dialog was cancelled, and nothing changes.
			if (d==null)
				return;

			InitListing(d.GetList(true));
			ChooseColumnDetailsChange(e);

			// After a column change the cached map is dropped and a full repopulate forced, since
			// row layouts no longer match.
			ItemUserDataMap=null;
			ListDirty=true;
			Populate();
		}

		protected virtual void ChooseColumnDetailsChange(EventArgs e)
		{
		}

		/// <summary>
		/// Set the ListView columns with a Table format description.
		/// </summary>
		public void SetColumns(JBT.Forms.GUIContainer.TableColumn [] Cols, int IDColumn)
		{
			//NOTE: implicit cast from ListView type to GUIContainer type
			guicontainer.SetColumns(Cols, IDColumn);
		}

		/// <summary>
		/// Set the Default sort by column.
		/// </summary>
		public void SetDefaultSort(string SortString)
		{
			lvc.lv.ListViewItemSorter=new JBT.Forms.ListViewContainer.ListViewItemSorter(lvc, SortString);
		}

		/// <summary>
		/// Turn on/off a column.
		/// </summary>
		protected void ColumnVisibility(int ColNum, bool Show)
		{
			ColumnHeader ch=listView.Columns[ColNum];
			ColumnVisibility(ch, Show);
		}
		/// <summary>
		/// Turn on/off a column by name.
		/// NOTE: This currently just sets the size to 0.
		/// </summary>
		protected void ColumnVisibility(string ColName, bool Show)
		{
			ColumnHeader ch=listView.Columns[guicontainer.ColNameToIndex(ColName)];
			ColumnVisibility(ch, Show);
		}
		private void ColumnVisibility(ColumnHeader ch, bool Show)
		{
			// Columns absent from the table count as visible.
			bool b=(bool) Stuff.HashTableFind(htColVisibility,ch,true);

			//wasn't visible, and now should be
			if (!b && Show) 
			{
				Stuff.HashTableSet(htColVisibility, ch, true);
				// Restores the width saved when the column was hidden; showing a column never
				// hidden before does nothing.
				ch.Width=(int) htColSizes[ch];
			}
			//was visible, and now shouldn't be
			else if (b && !Show) 
			{
				Stuff.HashTableSet(htColVisibility, ch, false);
				Stuff.HashTableSet(htColSizes, ch, ch.Width);
				// Hiding is done by zero width, so the column keeps its index.
				ch.Width=0;
			}
		}

		/// <summary>
		/// Must be called by child to initialize the lisview columns.
		/// </summary>
		protected void InitListing(string ListingName, string DefaultSort)
		{
			this.ListingName=ListingName;
			this.DefaultSort=DefaultSort;
			JBT.Forms.UpDownShowHide d= ChooseDetails.Go(ListingName, ListingExtraFieldNames(), ChooseDetails.Vs.DefaultWidth, false);
			InitListing(d.GetList(true));
		}

		protected virtual System.Collections.ICollection ListingExtraFieldNames()
		{
			//arrays support ICollection, and are an obvious choice
			return null;
		}

		protected string ListingName;
		protected void InitListing(JBT.Forms.UpDownShowHide.Item [] items)
		{
			int ItemsLength=items.Length;
			// An empty column selection leaves the existing columns and sort untouched.
			if (ItemsLength==0)
				return;

			JBT.Forms.GUIContainer.TableColumn [] col=new JBT.Forms.GUIContainer.TableColumn[ItemsLength];

			for(int i=0; i<col.Length; i++)
			{
				JBT.Forms.UpDownShowHide.Item info=items[i];

				// The item's FN0 value is used as the column width.
				JBT.Forms.GUIContainer.TableColumn tl=new JBT.Forms.GUIContainer.TableColumn(info.Name, typeof(IComparable), (int) info.FN0); 

				col[i]=tl;
			}

			// Column 0 is the ID column.
			SetColumns(col, 0);
			SetDefaultSort(DefaultSort);

			// ListingItems is set last so rows only see the new column list once columns and sort
			// are in place.
			ListingItems=items;
		}

		/// <summary>
		/// property MetaFieldNames
		/// Return a list of field names that meta-data columns in the view.
		/// </summary>
		ICollection MetaFieldNames_p=null;
		public ICollection MetaFieldNames
		{
			get
			{
				if (DesignMode)
					return null;
				else
				{
					// Field names are computed once and cached sorted; later column changes do not
					// refresh this list.
					if (MetaFieldNames_p==null)
					{
						JBT.Forms.UpDownShowHide d= ChooseDetails.Go(ListingName, ListingExtraFieldNames(), ChooseDetails.Vs.DefaultWidth, false);
						JBT.Forms.UpDownShowHide.Item [] items=d.GetList();
						ArrayList l=new ArrayList();
						foreach (JBT.Forms.UpDownShowHide.Item i in items)
							l.Add(i.Name);

						l.Sort();

						MetaFieldNames_p=l;
					}

					return MetaFieldNames_p;
				}
			}
		}

		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.labelNoListing = new System.Windows.Forms.Label();
			this.listView = new QUANEVIK.ZALDETOR.Forms.ListView2();
			this.SuspendLayout();
			// 
			// labelNoListing
			// 
			this.labelNoListing.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelNoListing.Name = "labelNoListing";
			this.labelNoListing.Size = new System.Drawing.Size(576, 448);
			this.labelNoListing.TabIndex = 101;
			this.labelNoListing.Text = "label1";
			this.labelNoListing.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.labelNoListing.Visible = false;
			// 
			// listView
			// 
			this.listView.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView.FullRowSelect = true;
			this.listView.HideSelection = false;
			this.listView.Name = "listView";
			this.listView.Size = new System.Drawing.Size(576, 448);
			this.listView.TabIndex = 102;
			this.listView.View = System.Windows.Forms.View.Details;
			this.listView.DoubleClick += new System.EventHandler(this.listView_DoubleClick);
			this.listView.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
			this.listView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.listView_KeyUp);
			// 
			// TabPageListing
			// 
			this.Controls.Add(this.listView);
			this.Controls.Add(this.labelNoListing);
			this.Name = "TabPageListing";
			this.Size = new System.Drawing.Size(576, 448);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Default container delete event.  Called with the selected entries
		/// that should be deleted.
		/// </summary>
		protected virtual void DeleteDesired(System.Collections.ICollection colSelected)
		{
		}

		/// <summary>
		/// Default container open event.  Called with the selected entries
		/// that should be opened.
		/// </summary>
		protected virtual void OpenDesired(System.Collections.ICollection colSelected)
		{
		}

		private void listView_KeyUp(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.KeyCode==Keys.Delete)
				{
					System.Collections.ICollection colSelected=listView.SelectedItems;
					// Delete and Enter act only when something is selected, unlike double-click,
					// which passes the selection even when empty.
					if (colSelected.Count>0)
						DeleteDesired(colSelected);
				}
				else if (e.KeyCode==Keys.Enter)
				{
					System.Collections.ICollection colSelected=listView.SelectedItems;
					if (colSelected.Count>0)
						OpenDesired(colSelected);
				}
			}
			catch (Exception exp)
			{
				DebugMessages.WriteException(exp);
			}
		}

		private void listView_DoubleClick(object sender, EventArgs e)
		{
			OpenDesired(listView.SelectedItems);
		}
	}
}
