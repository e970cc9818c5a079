using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// The heading of a page: its icon and its title. A click on the icon raises ImageClicked,
	/// on which App shows the page selection menu.
	/// </summary>
	public class TitleControl : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.PictureBox pictureBoxImage;
		private System.Windows.Forms.Label labelTitle;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public event EventHandler ImageClicked;

		public TitleControl()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		public Image Image
		{
			get
			{
				return pictureBoxImage.Image;
			}
			set
			{
				pictureBoxImage.Image=value;
			}
		}

		public string Title
		{
			get
			{
				return labelTitle.Text;
			}
			set
			{
				labelTitle.Text=value;
			}
		}

		private void pictureBoxImage_Click(object sender, System.EventArgs e)
		{
			if (ImageClicked!=null)
				ImageClicked(this, e);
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
			this.pictureBoxImage = new System.Windows.Forms.PictureBox();
			this.labelTitle = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// pictureBoxImage
			// 
			this.pictureBoxImage.Cursor = System.Windows.Forms.Cursors.Hand;
			this.pictureBoxImage.Dock = System.Windows.Forms.DockStyle.Left;
			this.pictureBoxImage.Name = "pictureBoxImage";
			this.pictureBoxImage.Size = new System.Drawing.Size(32, 32);
			this.pictureBoxImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBoxImage.TabIndex = 0;
			this.pictureBoxImage.TabStop = false;
			this.pictureBoxImage.Click += new System.EventHandler(this.pictureBoxImage_Click);
			// 
			// labelTitle
			// 
			this.labelTitle.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelTitle.Location = new System.Drawing.Point(32, 0);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new System.Drawing.Size(352, 32);
			this.labelTitle.TabIndex = 1;
			this.labelTitle.Text = "Title";
			this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// TitleControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.labelTitle,
																		  this.pictureBoxImage});
			this.Name = "TitleControl";
			this.Size = new System.Drawing.Size(384, 32);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
