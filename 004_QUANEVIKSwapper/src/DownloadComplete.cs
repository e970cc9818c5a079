/*
 * A modeless dialog reports a finished download, showing the file's name, size, a large
 * content-type icon and its folder, with buttons to open the file, open the folder or close.
 * Create can be called from any thread: it queues Create2 on the App form's thread with
 * BeginInvoke, and Create2 builds the form, makes App its owner and shows it. The static
 * ShowDialogOnDownloadComplete flag is shared by every instance. On closing, the dialog updates
 * that flag from the checkbox and saves the config only if the value changed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// Summary description for DownloadComplete.
	/// </summary>
	public class DownloadComplete : System.Windows.Forms.Form
	{
		/// <summary>
		/// Process-wide switch. DownloadComplete_Closing writes it, and config.Save persists it.
		/// </summary>
		public static bool ShowDialogOnDownloadComplete = true;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonOpen;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonOpenFolder;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonClose;
		private System.Windows.Forms.Label labelDownloadComplete;
		private System.Windows.Forms.CheckBox checkBoxDontShowInFuture;
		private System.Windows.Forms.Label labelSaved1;
		private System.Windows.Forms.Label labelLocation1;
		public readonly string Filename;
		private System.Windows.Forms.Label labelSaved2;
		private System.Windows.Forms.Label labelSaved3;
		private System.Windows.Forms.Label labelLocation2;
		private System.Windows.Forms.Label labelLocation3;
		private System.Windows.Forms.PictureBox pictureBoxMime;
		public readonly string Dir;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DownloadComplete(string Filename)
		{
			InitializeComponent();

			// The file must exist here, because fi.Length below throws FileNotFoundException
			// otherwise.
			FileInfo fi=new FileInfo(Filename);

			this.Icon=App.Instance().Icon;

			this.Filename=Filename;
			this.Dir=Path.GetDirectoryName(Filename);

			buttonClose.Image=QUANEVIK.Swapper.Images.Delete;
			buttonOpen.Image=QUANEVIK.Swapper.Images.New;
			buttonOpenFolder.Image=QUANEVIK.Swapper.Images.Open;


			// The designer texts "{0}" and "Downloaded: {0}" serve as format templates, so this
			// step works only once per instance.
			this.labelSaved2.Text=String.Format(this.labelSaved2.Text,Path.GetFileName(Filename));
			this.labelSaved3.Text=String.Format(this.labelSaved3.Text,QUANEVIK.ZALDETOR.Format.FileSize(fi.Length));

			Image i=QUANEVIK.ZALDETOR.Forms.GUIStuff.GetMimeImageLarge(JBT.ContentTypeStuff.ContentTypeFromFileName(Filename));
			if (i!=null)
			{
				this.pictureBoxMime.Visible=true;
				this.pictureBoxMime.Image=i;
				this.pictureBoxMime.Size=i.Size;

				// Centres the icon vertically on labelSaved2 using integer halves: a label 13 high
				// and an icon 32 high give Y+6-16, which is 10 px above the label's top.
				this.pictureBoxMime.Location=new Point(labelSaved2.Location.X,labelSaved2.Location.Y+labelSaved2.Height/2-i.Height/2);
                
				// Shifts the label right by the icon width plus a 4 px gap (36 px for a 32 px
				// icon) so the text does not overlap the icon.
				this.labelSaved2.Location=new Point(labelSaved2.Location.X+i.Width+4,labelSaved2.Location.Y);

			}
			else
			{
				this.pictureBoxMime.Visible=false;
			}
			
			
			this.labelLocation2.Text=String.Format(this.labelLocation2.Text,Dir);
			
		}

		/// <summary>
		/// Runs on the App form's thread through Create's BeginInvoke, and o1 must be the file path
		/// string.
		/// </summary>
		static void Create2(object o1)
		{
			string Filename=(string)o1;
			DownloadComplete d=new DownloadComplete(Filename);

			App.Instance().AddOwnedForm(d);
			d.Show();
		}

		public static void Create(string Filename)
		{
			// Returns without waiting for the dialog to be built or shown.
			App.Instance().BeginInvoke(new JBT.Stuff.DelegateParams1(Create2),new object[]{Filename});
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonOpen = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonOpenFolder = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonClose = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.labelDownloadComplete = new System.Windows.Forms.Label();
			this.checkBoxDontShowInFuture = new System.Windows.Forms.CheckBox();
			this.labelSaved1 = new System.Windows.Forms.Label();
			this.labelLocation1 = new System.Windows.Forms.Label();
			this.labelSaved2 = new System.Windows.Forms.Label();
			this.labelSaved3 = new System.Windows.Forms.Label();
			this.labelLocation2 = new System.Windows.Forms.Label();
			this.labelLocation3 = new System.Windows.Forms.Label();
			this.pictureBoxMime = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// buttonOpen
			// 
			this.buttonOpen.AutoSize = true;
			this.buttonOpen.Image = null;
			this.buttonOpen.Location = new System.Drawing.Point(192, 272);
			this.buttonOpen.Name = "buttonOpen";
			this.buttonOpen.Pressed = false;
			this.buttonOpen.Size = new System.Drawing.Size(42, 23);
			this.buttonOpen.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Normal;
			this.buttonOpen.TabIndex = 0;
			this.buttonOpen.Text = "&Open";
			this.buttonOpen.ToolTipText = null;
			this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
			// 
			// buttonOpenFolder
			// 
			this.buttonOpenFolder.AutoSize = true;
			this.buttonOpenFolder.Image = null;
			this.buttonOpenFolder.Location = new System.Drawing.Point(264, 272);
			this.buttonOpenFolder.Name = "buttonOpenFolder";
			this.buttonOpenFolder.Pressed = false;
			this.buttonOpenFolder.Size = new System.Drawing.Size(74, 23);
			this.buttonOpenFolder.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Normal;
			this.buttonOpenFolder.TabIndex = 1;
			this.buttonOpenFolder.Text = "Open &Folder";
			this.buttonOpenFolder.ToolTipText = null;
			this.buttonOpenFolder.Click += new System.EventHandler(this.buttonOpenFolder_Click);
			// 
			// buttonClose
			// 
			this.buttonClose.AutoSize = true;
			this.buttonClose.Image = null;
			this.buttonClose.Location = new System.Drawing.Point(368, 272);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Pressed = false;
			this.buttonClose.Size = new System.Drawing.Size(42, 23);
			this.buttonClose.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Normal;
			this.buttonClose.TabIndex = 2;
			this.buttonClose.Text = "&Close";
			this.buttonClose.ToolTipText = null;
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// labelDownloadComplete
			// 
			this.labelDownloadComplete.AutoSize = true;
			this.labelDownloadComplete.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelDownloadComplete.Location = new System.Drawing.Point(16, 16);
			this.labelDownloadComplete.Name = "labelDownloadComplete";
			this.labelDownloadComplete.Size = new System.Drawing.Size(110, 13);
			this.labelDownloadComplete.TabIndex = 3;
			this.labelDownloadComplete.Text = "Download Complete";
			// 
			// checkBoxDontShowInFuture
			// 
			this.checkBoxDontShowInFuture.Location = new System.Drawing.Point(16, 239);
			this.checkBoxDontShowInFuture.Name = "checkBoxDontShowInFuture";
			this.checkBoxDontShowInFuture.Size = new System.Drawing.Size(224, 24);
			this.checkBoxDontShowInFuture.TabIndex = 3;
			this.checkBoxDontShowInFuture.Text = "&Dont show this dialog in the future.";
			// 
			// labelSaved1
			// 
			this.labelSaved1.AutoSize = true;
			this.labelSaved1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelSaved1.Location = new System.Drawing.Point(16, 49);
			this.labelSaved1.Name = "labelSaved1";
			this.labelSaved1.Size = new System.Drawing.Size(41, 13);
			this.labelSaved1.TabIndex = 5;
			this.labelSaved1.Text = "Saved:";
			// 
			// labelLocation1
			// 
			this.labelLocation1.AutoSize = true;
			this.labelLocation1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelLocation1.Location = new System.Drawing.Point(16, 148);
			this.labelLocation1.Name = "labelLocation1";
			this.labelLocation1.Size = new System.Drawing.Size(52, 13);
			this.labelLocation1.TabIndex = 6;
			this.labelLocation1.Text = "Location:";
			// 
			// labelSaved2
			// 
			this.labelSaved2.AutoSize = true;
			this.labelSaved2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.labelSaved2.Location = new System.Drawing.Point(16, 82);
			this.labelSaved2.Name = "labelSaved2";
			this.labelSaved2.Size = new System.Drawing.Size(18, 13);
			this.labelSaved2.TabIndex = 7;
			this.labelSaved2.Text = "{0}";
			// 
			// labelSaved3
			// 
			this.labelSaved3.AutoSize = true;
			this.labelSaved3.Location = new System.Drawing.Point(16, 115);
			this.labelSaved3.Name = "labelSaved3";
			this.labelSaved3.Size = new System.Drawing.Size(87, 13);
			this.labelSaved3.TabIndex = 8;
			this.labelSaved3.Text = "Downloaded: {0}";
			// 
			// labelLocation2
			// 
			this.labelLocation2.AutoSize = true;
			this.labelLocation2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelLocation2.Location = new System.Drawing.Point(16, 173);
			this.labelLocation2.Name = "labelLocation2";
			this.labelLocation2.Size = new System.Drawing.Size(18, 13);
			this.labelLocation2.TabIndex = 9;
			this.labelLocation2.Text = "{0}";
			// 
			// labelLocation3
			// 
			this.labelLocation3.AutoSize = true;
			this.labelLocation3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelLocation3.Location = new System.Drawing.Point(16, 206);
			this.labelLocation3.Name = "labelLocation3";
			this.labelLocation3.Size = new System.Drawing.Size(317, 13);
			this.labelLocation3.TabIndex = 10;
			this.labelLocation3.Text = "(This file can also be accessed from the Shared Folders Page)";
			// 
			// pictureBoxMime
			// 
			this.pictureBoxMime.Location = new System.Drawing.Point(208, 40);
			this.pictureBoxMime.Name = "pictureBoxMime";
			this.pictureBoxMime.Size = new System.Drawing.Size(32, 32);
			this.pictureBoxMime.TabIndex = 11;
			this.pictureBoxMime.TabStop = false;
			// 
			// DownloadComplete
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(440, 318);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pictureBoxMime,
																		  this.labelLocation3,
																		  this.labelLocation2,
																		  this.labelSaved3,
																		  this.labelSaved2,
																		  this.labelLocation1,
																		  this.labelSaved1,
																		  this.checkBoxDontShowInFuture,
																		  this.labelDownloadComplete,
																		  this.buttonClose,
																		  this.buttonOpenFolder,
																		  this.buttonOpen});
			this.Name = "DownloadComplete";
			this.Text = "Download Complete";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.DownloadComplete_Closing);
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonOpen_Click(object sender, System.EventArgs e)
		{
			App.Instance().PlayFiles(new string[]{Filename});
		}

		private void buttonOpenFolder_Click(object sender, System.EventArgs e)
		{
			// Passes the directory to the shell as both the target and the working directory.
			QUANEVIK.ZALDETOR.Shell.Execute(null,Dir,null,Dir,QUANEVIK.ZALDETOR.Shell.ShowCommand.SW_NORMAL);
		}

		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			this.Close();	
		}	
	
		private void DownloadComplete_Closing(object sender,System.ComponentModel.CancelEventArgs e)
		{
			bool show=!this.checkBoxDontShowInFuture.Checked;
			// Saves the config only when the checkbox changed the flag, so closing without a
			// change writes nothing.
			if (show!=DownloadComplete.ShowDialogOnDownloadComplete)
			{
				DownloadComplete.ShowDialogOnDownloadComplete=show;
				App.Instance().config.Save(null);
			}
		}
	}
}
