/*
 * Shows a borderless, centred splash window with two images and a status line on a white panel.
 * The panel is inset 3 pixels inside a red form, so the red shows as a thin frame. Setting
 * LoadMessage updates the status line and also writes the message to the debug log.
 */
namespace QUANEVIK.Swapper {
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using QUANEVIK.ZALDETOR;


	public class Splash : Form {
		private PictureBox pictureBox1;
		private PictureBox pictureBox2;
		private Label labelLoadMessage;
		private Panel panel1;

		/// <summary>
		/// The getter reads the label's current text. The setter changes what the user sees and
		/// also logs each message with a separator, so loading steps can be followed in the debug
		/// output.
		/// </summary>
		public string LoadMessage {
			get {return this.labelLoadMessage.Text;}
			set {
				this.labelLoadMessage.Text = value;
				QUANEVIK.ZALDETOR.DebugMessages.WriteLine(string.Format("Splash::LoadMessage [{0}] ===============",value));
			}
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Splash() {
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The container is disposed only on an explicit Dispose, not from the finalizer path.
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Splash));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.labelLoadMessage = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Bitmap)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(32, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(439, 136);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// pictureBox2
			// 
			this.pictureBox2.Image = ((System.Drawing.Bitmap)(resources.GetObject("pictureBox2.Image")));
			this.pictureBox2.Location = new System.Drawing.Point(264, 224);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(235, 80);
			this.pictureBox2.TabIndex = 1;
			this.pictureBox2.TabStop = false;
			// 
			// labelLoadMessage
			// 
			this.labelLoadMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelLoadMessage.Location = new System.Drawing.Point(0, 168);
			this.labelLoadMessage.Name = "labelLoadMessage";
			this.labelLoadMessage.Size = new System.Drawing.Size(500, 24);
			this.labelLoadMessage.TabIndex = 2;
			this.labelLoadMessage.Text = "Loading...";
			this.labelLoadMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.White;
			this.panel1.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.pictureBox1,
																				 this.labelLoadMessage,
																				 this.pictureBox2});
			this.panel1.Location = new System.Drawing.Point(3, 3);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(500, 300);
			this.panel1.TabIndex = 3;
			// 
			// Splash
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Red;
			this.ClientSize = new System.Drawing.Size(506, 306);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.panel1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Splash";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Splash";
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		
	}
}
