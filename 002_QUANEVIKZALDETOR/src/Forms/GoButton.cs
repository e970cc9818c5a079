using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms {
	/// <summary>
	/// Summary description for GoButton.
	/// </summary>
	public class GoButton : XButton
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public GoButton()
		{
			// required for Windows.Forms Class Composition Designer support
			InitializeComponent();
			// AutoSize is set after InitializeComponent assigns the image, so the first size
			// calculation includes it.
			AutoSize = true;
			Style = XButton.ButtonStyle.Normal;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(GoButton));
			this.Image = ((System.Drawing.Bitmap)resources.GetObject("$this.Image"));
		}
		#endregion
	}
}
