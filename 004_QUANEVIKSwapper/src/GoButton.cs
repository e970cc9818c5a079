namespace QUANEVIK.Swapper
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// Button showing the image from its resources, sized automatically to fit it, in Windows
	/// style.
	/// </summary>
	public class GoButton : QUANEVIK.ZALDETOR.Forms.XButton
	{
		private System.ComponentModel.Container components = null;

		public GoButton()
		{
			InitializeComponent();

			// AutoSize is set after InitializeComponent so the size follows the image already
			// loaded from resources.
			AutoSize = true;
			Style = ButtonStyle.Windows;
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(GoButton));
			this.Image = ((System.Drawing.Bitmap)(resources.GetObject("$this.Image")));
		}
		#endregion
	}
}
