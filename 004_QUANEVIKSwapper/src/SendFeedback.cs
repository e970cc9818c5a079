/*
 * Shows a fixed-size dialog where the user types comments and then sends or cancels them. The
 * constructor lays out the controls, then applies the application icon and the button images. Send
 * builds the subject from the user agent and hands the text to the static Send method, which other
 * forms in the assembly can also call with their own subject, recipients and failure text; Cancel
 * just closes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// Help / Send Feedback: the user's comments go by mail to the publisher, through the same
	/// SOAP mail relay and address as App.Register.
	/// </summary>
	public class SendFeedback : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelPrompt;
		private System.Windows.Forms.TextBox textBoxFeedback;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonSend;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SendFeedback()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.Icon=App.Instance().Icon;

			// Set after InitializeComponent, which assigns null to both images and would otherwise
			// overwrite them.
			buttonSend.Image=QUANEVIK.Swapper.Images.Mail;
			buttonCancel.Image=QUANEVIK.Swapper.Images.Delete;
		}

		private void buttonSend_Click(object sender, System.EventArgs e)
		{
			App app=App.Instance();
			// The same configured address is both sender and recipient, so the sender is not the
			// user's address; a subject looks like "FEEDBACK: " followed by app.UserAgent.
			string to=app.rGeneral.GetString("SmtpRegistrationTo");
			Send(this, String.Format("FEEDBACK: {0}", app.UserAgent), to, to, textBoxFeedback.Text, "Your feedback could not be sent.");
		}

		/// <summary>
		/// Sends the mail through the relay, synchronously, and closes the form; if that fails the
		/// form stays open, with its text, and says why.
		/// </summary>
		internal static void Send(Form form, string subject, string to, string from, string body, string failure)
		{
			QUANEVIK.ZALDETOR.com.callelix.www.Smtp smtp=new QUANEVIK.ZALDETOR.com.callelix.www.Smtp();
			QUANEVIK.ZALDETOR.com.callelix.www.Message msg=new QUANEVIK.ZALDETOR.com.callelix.www.Message();
			msg.Subject=subject;
			msg.Body=body;
			msg.To=to;
			msg.From=from;
			// SendMessage blocks the UI thread, so the wait cursor is the sign of progress;
			// finally restores it whether the form closed or an error box was shown.
			form.Cursor=Cursors.WaitCursor;
			try
			{
				smtp.SendMessage(msg);
				form.Close();
			}
			catch (Exception ex)
			{
				DebugMessages.WriteException(ex);
				MessageBox.Show(form, String.Format("{0}\n{1}", failure, ex.Message), form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				form.Cursor=Cursors.Default;
			}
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
			this.labelPrompt = new System.Windows.Forms.Label();
			this.textBoxFeedback = new System.Windows.Forms.TextBox();
			this.buttonSend = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonCancel = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.SuspendLayout();
			// 
			// labelPrompt
			// 
			this.labelPrompt.AutoSize = true;
			this.labelPrompt.Location = new System.Drawing.Point(16, 16);
			this.labelPrompt.Name = "labelPrompt";
			this.labelPrompt.Size = new System.Drawing.Size(262, 13);
			this.labelPrompt.TabIndex = 0;
			this.labelPrompt.Text = "Tell us what you think, what you miss, what went wrong:";
			// 
			// textBoxFeedback
			// 
			this.textBoxFeedback.AcceptsReturn = true;
			this.textBoxFeedback.Location = new System.Drawing.Point(16, 40);
			this.textBoxFeedback.Multiline = true;
			this.textBoxFeedback.Name = "textBoxFeedback";
			this.textBoxFeedback.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxFeedback.Size = new System.Drawing.Size(408, 192);
			this.textBoxFeedback.TabIndex = 1;
			this.textBoxFeedback.Text = "";
			// 
			// buttonSend
			// 
			this.buttonSend.AutoSize = true;
			this.buttonSend.Image = null;
			this.buttonSend.Location = new System.Drawing.Point(280, 248);
			this.buttonSend.Name = "buttonSend";
			this.buttonSend.Pressed = false;
			this.buttonSend.Size = new System.Drawing.Size(42, 23);
			this.buttonSend.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Normal;
			this.buttonSend.TabIndex = 2;
			this.buttonSend.Text = "&Send";
			this.buttonSend.ToolTipText = null;
			this.buttonSend.Click += new System.EventHandler(this.buttonSend_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.AutoSize = true;
			this.buttonCancel.Image = null;
			this.buttonCancel.Location = new System.Drawing.Point(352, 248);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Pressed = false;
			this.buttonCancel.Size = new System.Drawing.Size(50, 23);
			this.buttonCancel.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Normal;
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "&Cancel";
			this.buttonCancel.ToolTipText = null;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// SendFeedback
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(440, 288);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.buttonCancel,
																		  this.buttonSend,
																		  this.textBoxFeedback,
																		  this.labelPrompt});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SendFeedback";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Send Feedback";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
