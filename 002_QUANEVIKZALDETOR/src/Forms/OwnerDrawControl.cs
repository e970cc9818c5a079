using System.ComponentModel;
using System.Windows.Forms;


namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Base for custom-painted controls: the whole control is painted in the Paint handler into an
	/// off-screen buffer, which avoids flicker.
	/// </summary>
	public class OwnerDrawControl : UserControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public OwnerDrawControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			this.SetStyle(ControlStyles.UserPaint, true);
			// AllPaintingInWmPaint skips the separate background erase, and DoubleBuffer only has
			// its effect together with UserPaint.
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.DoubleBuffer, true);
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
