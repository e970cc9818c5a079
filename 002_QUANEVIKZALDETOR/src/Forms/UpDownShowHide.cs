/*
 * A user control that lets the user reorder a list of named items and tick which ones are shown.
 * Its Item records can be saved to and loaded from XML through a dataset. SetList fills a
 * CheckedListBox and a parallel ItemList. The Up, Down, Show and Hide buttons and the list's check
 * events update both, and FixupButtons sets which buttons are enabled after each change. Items
 * flagged First are kept ahead of the rest and cannot be moved past, and mandatory items stay
 * checked.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class UpDownShowHide : System.Windows.Forms.UserControl
	{
		
		#region Item class

		public class Item
		{

			public Item( string Name, bool Checked, object UserData )
			{
				this.Name = Name;
				this.Checked = Checked;
				this.UserData = UserData;
			}

			public string Name;
			
			bool Checked_p;
			public bool Checked
			{
				get
				{
					// A mandatory item always reads as checked, whatever was last stored in
					// Checked_p.
					return CheckedMandatory || Checked_p;
				}
				set
				{
					Checked_p = value;
				}
			}

			public bool CheckedMandatory;
			public bool First;
			public long FN0;
			public object UserData;

			/// <summary>
			/// Only the two flags are combined with OR. This item's Name, Checked, FN0 and UserData
			/// are kept as they are.
			/// </summary>
			public void Merge( Item that )
			{
				CheckedMandatory |= that.CheckedMandatory;
				First |= that.First;
			}

			internal CheckState State
			{
				get
				{
					return Checked ? CheckState.Checked : CheckState.Unchecked;
				}
			}

			public Item()
			{
			}

			protected Item( UpDownShowHideDatabase.UdshItemRow r )
			{
				// A null row or a null column falls back to an empty name, false or 0.
				Name = r == null || r.IsNameNull() ? "" : r.Name;
				Checked = r != null && !r.IsCheckedNull() && r.Checked;
				CheckedMandatory = r != null && !r.IsCheckedMandatoryNull() && r.CheckedMandatory;
				First = r != null && !r.IsFirstNull() && r.First;
				FN0 = r == null || r.IsFN0Null() ? 0L : r.FN0;
			}

			public override string ToString()
			{
				return Name;
			}

			public static void Save( Stream st, IList items )
			{
				UpDownShowHideDatabase udsh = new UpDownShowHideDatabase();
				udsh.Clear();
				foreach( Item di in items )
				{
					UpDownShowHideDatabase.UdshItemRow row = udsh.UdshItem.NewUdshItemRow();
					row.Name = di.Name;
					// Writes the effective value, so a mandatory item is saved as checked.
					row.Checked = di.Checked;
					row.CheckedMandatory = di.CheckedMandatory;
					row.FN0 = di.FN0;
					row.First = di.First;
					udsh.UdshItem.Rows.Add( row );
				}
				udsh.WriteXml( st );
			}

			public static IList Load( Stream st )
			{
				ArrayList l = new ArrayList();

				UpDownShowHideDatabase udsh = new UpDownShowHideDatabase();
				try
				{
					XmlReaderSettings settings = new XmlReaderSettings();
					// DTDs are ignored, and with no resolver no external resources are fetched
					// while reading.
					settings.DtdProcessing = DtdProcessing.Ignore;
					settings.XmlResolver = null;
					udsh.ReadXml( XmlReader.Create( st, settings ) );
				}
				catch( Exception ex )
				{
					// A read error is only logged. The method still returns an Item for each row
					// the dataset holds, which can be none.
					DebugMessages.WriteException( ex );
				}

				foreach( UpDownShowHideDatabase.UdshItemRow r in udsh.UdshItem.Rows )
				{
					l.Add( new Item( r ) );
				}
				return l;
			}
		}
		#endregion

		#region Data
		private System.Windows.Forms.Button buttonUp;
		private System.Windows.Forms.Button buttonDown;
		private System.Windows.Forms.Button buttonShow;
		private System.Windows.Forms.Button buttonHide;
		public System.Windows.Forms.CheckedListBox checkedListBox;
		/// <summary>
		/// Parallel to checkedListBox.Items: the same Item sits at the same index in both, and the
		/// move and check code relies on this.
		/// </summary>
		protected System.Collections.ArrayList ItemList;

		private System.ComponentModel.Container components = null;
		#endregion
		#region Construction
		public UpDownShowHide()
		{
			InitializeComponent();
			FixupButtons();
		}
		#endregion
		#region Dispose
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion
		#region Component Designer generated code

		private void InitializeComponent()
		{
			this.checkedListBox = new System.Windows.Forms.CheckedListBox();
			this.buttonUp = new System.Windows.Forms.Button();
			this.buttonDown = new System.Windows.Forms.Button();
			this.buttonShow = new System.Windows.Forms.Button();
			this.buttonHide = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// checkedListBox
			// 
			this.checkedListBox.Dock = System.Windows.Forms.DockStyle.Left;
			this.checkedListBox.Name = "checkedListBox";
			this.checkedListBox.Size = new System.Drawing.Size(192, 349);
			this.checkedListBox.TabIndex = 0;
			this.checkedListBox.SelectedIndexChanged += new System.EventHandler(this.checkedListBox_SelectedIndexChanged);
			this.checkedListBox.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBox_ItemCheck);
			// 
			// buttonUp
			// 
			this.buttonUp.Location = new System.Drawing.Point(200, 0);
			this.buttonUp.Name = "buttonUp";
			this.buttonUp.Size = new System.Drawing.Size(80, 24);
			this.buttonUp.TabIndex = 1;
			this.buttonUp.Text = "Move &Up";
			this.buttonUp.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonUp.Click += new System.EventHandler(this.buttonUp_Click);
			// 
			// buttonDown
			// 
			this.buttonDown.Location = new System.Drawing.Point(200, 32);
			this.buttonDown.Name = "buttonDown";
			this.buttonDown.Size = new System.Drawing.Size(80, 24);
			this.buttonDown.TabIndex = 2;
			this.buttonDown.Text = "Move &Down";
			this.buttonDown.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonDown.Click += new System.EventHandler(this.buttonDown_Click);
			// 
			// buttonShow
			// 
			this.buttonShow.Location = new System.Drawing.Point(200, 64);
			this.buttonShow.Name = "buttonShow";
			this.buttonShow.Size = new System.Drawing.Size(80, 24);
			this.buttonShow.TabIndex = 3;
			this.buttonShow.Text = "&Show";
			this.buttonShow.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonShow.Click += new System.EventHandler(this.buttonShow_Click);
			// 
			// buttonHide
			// 
			this.buttonHide.Location = new System.Drawing.Point(200, 96);
			this.buttonHide.Name = "buttonHide";
			this.buttonHide.Size = new System.Drawing.Size(80, 24);
			this.buttonHide.TabIndex = 4;
			this.buttonHide.Text = "&Hide";
			this.buttonHide.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonHide.Click += new System.EventHandler(this.buttonHide_Click);
			// 
			// UpDownShowHide
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.buttonHide,
																		  this.buttonShow,
																		  this.buttonDown,
																		  this.buttonUp,
																		  this.checkedListBox});
			this.Name = "UpDownShowHide";
			this.Size = new System.Drawing.Size(280, 352);
			this.Resize += new System.EventHandler(this.UpDownShowHide_Resize);
			this.ResumeLayout(false);

		}
		#endregion
		#region Event Handling
		private void buttonUp_Click( object sender, System.EventArgs e )
		{
			MoveSelectedItem( -1 );
		}

		private void buttonDown_Click( object sender, System.EventArgs e )
		{
			MoveSelectedItem( +1 );
		}
		#endregion
		#region MoveSelectedItem
		protected void MoveSelectedItem( int delta )
		{
			// Needs a selected row whose neighbour at i + delta exists. FixupButtons enables Up
			// and Down only in that case.
			int i = checkedListBox.SelectedIndex;
			object tmp = ItemList[i + delta];
			ItemList[i + delta] = ItemList[i];
			ItemList[i] = tmp;

			checkedListBox.Items[i] = ItemList[i];
			checkedListBox.Items[i + delta] = ItemList[i + delta];

			// Selecting the moved row raises SelectedIndexChanged, which refreshes the buttons for
			// the row's new position.
			checkedListBox.SelectedIndex = i + delta;

			// The check boxes are set again from each Item so that they follow the items to their
			// new rows.
			checkedListBox.SetItemCheckState( i, ((Item)ItemList[i]).State );
			checkedListBox.SetItemCheckState( i + delta, ((Item)ItemList[i + delta]).State );
		}
		#endregion

		#region FixupButtons
		protected void FixupButtons()
		{
			int index = checkedListBox.SelectedIndex;
			if( -1 == index )
			{
				buttonUp.Enabled = false;
				buttonDown.Enabled = false;
				buttonShow.Enabled = false;
				buttonHide.Enabled = false;
				return;
			}
			int total = checkedListBox.Items.Count;

			Item itemPrecVal = index > 0 ? (Item)ItemList[index - 1] : null;
			Item itemVal = (Item)ItemList[index];

			// Example: with [B(First), A, C], selecting A disables Up because B above it is First.
			// Selecting B disables Down because B itself is First.
			buttonUp.Enabled = index > 0 && total > 1 && (itemPrecVal == null || !itemPrecVal.First);
			buttonDown.Enabled = index > -1 && total > 1 && index < total - 1 && !itemVal.First;
            // Mandatory items can be neither shown nor hidden. Otherwise exactly one of Show and
            // Hide is enabled: the one that changes the current state.
            if( itemVal.CheckedMandatory )
				buttonShow.Enabled = buttonHide.Enabled = false;
			else
			{
				buttonShow.Enabled = itemVal.State == CheckState.Unchecked;
				buttonHide.Enabled = !buttonShow.Enabled;
			}
		}
		#endregion
		#region ShowHideSelectedItem
		private void buttonShow_Click( object sender, System.EventArgs e )
		{
			ShowHideSelectedItem( true );
		}

		private void buttonHide_Click( object sender, System.EventArgs e )
		{
			ShowHideSelectedItem( false );
		}

		protected void ShowHideSelectedItem( bool Show )
		{
			checkedListBox.SetItemCheckState( checkedListBox.SelectedIndex, Show ? CheckState.Checked : CheckState.Unchecked );
        }
		#endregion

		private void checkedListBox_SelectedIndexChanged( object sender, System.EventArgs e )
		{
			FixupButtons();
		}

		private void checkedListBox_ItemCheck( object sender, System.Windows.Forms.ItemCheckEventArgs e )
		{
			Item itemVal = (Item)ItemList[e.Index];

			bool check = e.NewValue == CheckState.Checked;
			// Stored before the list applies the new value, so FixupButtons below already sees it
			// through State.
			itemVal.Checked = check;

			// force the checked state to widen mandatory setting
			if( itemVal.CheckedMandatory && !check )
				e.NewValue = CheckState.Checked;

			if( e.Index == checkedListBox.SelectedIndex )
				FixupButtons();
		}

		private void UpDownShowHide_Resize( object sender, System.EventArgs e )
		{
			// Keeps the current spacing between the list and the buttons, with a minimum of 4. At
			// the designer sizes, width 280 and button width 80 give x = 200, gap = 200 − 192 = 8,
			// and a list width of 192.
			int gap = buttonDown.Location.X - checkedListBox.Width;
			gap = Math.Max( gap, 4 );

			int x = Width - buttonDown.Width;

			checkedListBox.Width = x - gap;

			buttonDown.Location = new Point( x, buttonDown.Location.Y );
			buttonUp.Location = new Point( x, buttonUp.Location.Y );
			buttonShow.Location = new Point( x, buttonShow.Location.Y );
			buttonHide.Location = new Point( x, buttonHide.Location.Y );
		}

		/// <summary>
		/// The form's autoscaling sizes this control before its children, so Resize came too early
		/// to place them: they are placed again once they are scaled too.
		/// </summary>
		protected override void ScaleCore( float dx, float dy )
		{
			base.ScaleCore( dx, dy );
			UpDownShowHide_Resize( this, EventArgs.Empty );
		}

		public void SetList( IList items )
		{
			checkedListBox.Items.Clear();
			ItemList = new ArrayList( items.Count );

			for( int i = 0; i < items.Count; i++ )
			{
				Item c = (Item)items[i];
				// Runs in two passes: First items come first, then the rest, each in input order.
				// So [A, B(First), C] becomes [B, A, C].
				if( c.First )
				{
					ItemList.Add( c );
					checkedListBox.Items.Add( c, c.State );
				}
			}

			for( int i = 0; i < items.Count; i++ )
			{
				Item c = (Item)items[i];
				if( !c.First )
				{
					ItemList.Add( c );
					checkedListBox.Items.Add( c, c.State );
				}
			}

			// No row is selected afterwards, so every button starts disabled.
			checkedListBox.SelectedIndex = -1;
			FixupButtons();
		}

		public Item [] GetList()
		{
			return (Item[])ItemList.ToArray( typeof( Item ) );
		}

		public Item [] GetList( bool Checked )
		{
			ArrayList l = new ArrayList();

			for( int i = 0; i < ItemList.Count; i++ )
			{
				Item c = (Item)ItemList[i];
				// Compares effective values, so mandatory items always count as checked.
				if( c.Checked == Checked )
					l.Add( c );
			}

			return (Item[])l.ToArray( typeof( Item ) );
		}
	}
}
