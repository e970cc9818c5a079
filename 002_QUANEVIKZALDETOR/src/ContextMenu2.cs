using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Summary description for ContextMenu2.
	/// </summary>
	public class ContextMenu2 : System.Windows.Forms.ContextMenu
	{
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// A context menu whose items can be read after its Popup handlers have run.
		/// </summary>
		public ContextMenu2()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		public System.Windows.Forms.Menu.MenuItemCollection MenuItemsAfterPopup 
		{
			get 
			{
				// Raises Popup first so handlers that build the items on demand have filled
				// MenuItems before the caller reads it.
				OnPopup(new EventArgs());
				return MenuItems;
			}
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
