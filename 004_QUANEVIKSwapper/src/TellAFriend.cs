/*
 * Mails the user's message to a friend: the constructor gives the form the application's icon and
 * the button images, Send hands the typed address and message to SendFeedback.Send, and Cancel
 * only closes the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// Help / Tell a Friend: the user's message goes by mail to a friend's address, through the
	/// same SOAP mail relay as App.Register.
	/// </summary>
	public class TellAFriend : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelTo;
		private System.Windows.Forms.TextBox textBoxTo;
		private System.Windows.Forms.Label labelMessage;
		private System.Windows.Forms.TextBox textBoxMessage;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonSend;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TellAFriend()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.Icon=App.Instance().Icon;

			// Set after InitializeComponent, which assigns null to each button's Image, so setting
			// them earlier would be undone.
			buttonSend.Image=QUANEVIK.Swapper.Images.Mail;
			buttonCancel.Image=QUANEVIK.Swapper.Images.Delete;
		}

		private void buttonSend_Click(object sender, System.EventArgs e)
		{
			// The subject carries the application's UserAgent; the typed address goes as is, with
			// no check here, and the last argument is the message for a failed send.
			App app=App.Instance();
			// The relay sends from the publisher's address, as the registration mail does.
			SendFeedback.Send(this, String.Format("TELL A FRIEND: {0}", app.UserAgent), textBoxTo.Text, app.rGeneral.GetString("SmtpRegistrationTo"), textBoxMessage.Text, "Your message could not be sent.");
		}

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// components is never assigned in this form, so it stays null and this check skips
				// it.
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
			this.labelTo = new System.Windows.Forms.Label();
			this.textBoxTo = new System.Windows.Forms.TextBox();
			this.labelMessage = new System.Windows.Forms.Label();
			this.textBoxMessage = new System.Windows.Forms.TextBox();
			this.buttonSend = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonCancel = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.SuspendLayout();
			// 
			// labelTo
			// 
			this.labelTo.AutoSize = true;
			this.labelTo.Location = new System.Drawing.Point(16, 16);
			this.labelTo.Name = "labelTo";
			this.labelTo.Size = new System.Drawing.Size(153, 13);
			this.labelTo.TabIndex = 0;
			this.labelTo.Text = "Your friend\'s e-mail address:";
			// 
			// textBoxTo
			// 
			this.textBoxTo.Location = new System.Drawing.Point(16, 40);
			this.textBoxTo.Name = "textBoxTo";
			this.textBoxTo.Size = new System.Drawing.Size(408, 20);
			this.textBoxTo.TabIndex = 1;
			this.textBoxTo.Text = "";
			// 
			// labelMessage
			// 
			this.labelMessage.AutoSize = true;
			this.labelMessage.Location = new System.Drawing.Point(16, 72);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(53, 13);
			this.labelMessage.TabIndex = 2;
			this.labelMessage.Text = "Message:";
			// 
			// textBoxMessage
			// 
			this.textBoxMessage.AcceptsReturn = true;
			this.textBoxMessage.Location = new System.Drawing.Point(16, 96);
			this.textBoxMessage.Multiline = true;
			this.textBoxMessage.Name = "textBoxMessage";
			this.textBoxMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxMessage.Size = new System.Drawing.Size(408, 160);
			this.textBoxMessage.TabIndex = 3;
			this.textBoxMessage.Text = "";
			// 
			// buttonSend
			// 
			this.buttonSend.AutoSize = true;
			this.buttonSend.Image = null;
			this.buttonSend.Location = new System.Drawing.Point(280, 272);
			this.buttonSend.Name = "buttonSend";
			this.buttonSend.Pressed = false;
			this.buttonSend.Size = new System.Drawing.Size(42, 23);
			this.buttonSend.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Normal;
			this.buttonSend.TabIndex = 4;
			this.buttonSend.Text = "&Send";
			this.buttonSend.ToolTipText = null;
			this.buttonSend.Click += new System.EventHandler(this.buttonSend_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.AutoSize = true;
			this.buttonCancel.Image = null;
			this.buttonCancel.Location = new System.Drawing.Point(352, 272);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Pressed = false;
			this.buttonCancel.Size = new System.Drawing.Size(50, 23);
			this.buttonCancel.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Normal;
			this.buttonCancel.TabIndex = 5;
			this.buttonCancel.Text = "&Cancel";
			this.buttonCancel.ToolTipText = null;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// TellAFriend
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(440, 312);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.buttonCancel,
																		  this.buttonSend,
																		  this.textBoxMessage,
																		  this.labelMessage,
																		  this.textBoxTo,
																		  this.labelTo});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TellAFriend";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Tell a Friend";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
