/*
 * Edits the local authentication settings held in App.Instance().Auth: an on/off switch plus
 * realm, user and password text. LoadVisual copies the stored values into the controls and Save
 * writes them back. The checkbox handler enables the three text boxes only while the switch is on.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;

namespace QUANEVIK.Swapper
{
	public class AuthenticationConfig : ConfigPageBaseControl
	{
		private System.Windows.Forms.CheckBox checkBoxOn;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox textBoxRealm;
		private System.Windows.Forms.TextBox textBoxUser;
		private System.Windows.Forms.TextBox textBoxPass;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public AuthenticationConfig()
		{
			InitializeComponent();		}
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
			this.textBoxRealm = new System.Windows.Forms.TextBox();
			this.checkBoxOn = new System.Windows.Forms.CheckBox();
			this.textBoxUser = new System.Windows.Forms.TextBox();
			this.textBoxPass = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// textBoxRealm
			// 
			this.textBoxRealm.Location = new System.Drawing.Point(8, 144);
			this.textBoxRealm.Name = "textBoxRealm";
			this.textBoxRealm.Size = new System.Drawing.Size(216, 20);
			this.textBoxRealm.TabIndex = 1;
			this.textBoxRealm.Text = "Message identifying this machine.";
			// 
			// checkBoxOn
			// 
			this.checkBoxOn.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.checkBoxOn.Location = new System.Drawing.Point(8, 96);
			this.checkBoxOn.Name = "checkBoxOn";
			this.checkBoxOn.Size = new System.Drawing.Size(144, 24);
			this.checkBoxOn.TabIndex = 0;
			this.checkBoxOn.Text = "Authenticate Uploads";
			this.checkBoxOn.CheckedChanged += new System.EventHandler(this.checkBoxOn_CheckedChanged);
			// 
			// textBoxUser
			// 
			this.textBoxUser.Location = new System.Drawing.Point(8, 192);
			this.textBoxUser.Name = "textBoxUser";
			this.textBoxUser.Size = new System.Drawing.Size(216, 20);
			this.textBoxUser.TabIndex = 2;
			this.textBoxUser.Text = "Name of user.";
			// 
			// textBoxPass
			// 
			this.textBoxPass.Font = new System.Drawing.Font("Webdings", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this.textBoxPass.Location = new System.Drawing.Point(8, 240);
			this.textBoxPass.Name = "textBoxPass";
			this.textBoxPass.PasswordChar = '=';
			this.textBoxPass.Size = new System.Drawing.Size(216, 18);
			this.textBoxPass.TabIndex = 3;
			this.textBoxPass.Text = "fgdsafsafsafdewv";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(232, 144);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(37, 13);
			this.label2.TabIndex = 13;
			this.label2.Text = "Realm";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(232, 200);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(28, 13);
			this.label3.TabIndex = 14;
			this.label3.Text = "User";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(232, 248);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(54, 13);
			this.label4.TabIndex = 15;
			this.label4.Text = "Password";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(272, 72);
			this.label1.TabIndex = 16;
			this.label1.Text = "Use the settings on this page if you want to password protect the data that you a" +
				"re sharing.";
			// 
			// AuthenticationConfig
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.label1,
																		  this.label4,
																		  this.label3,
																		  this.label2,
																		  this.textBoxPass,
																		  this.textBoxUser,
																		  this.checkBoxOn,
																		  this.textBoxRealm});
			this.Name = "AuthenticationConfig";
			this.Size = new System.Drawing.Size(432, 304);
			this.ResumeLayout(false);

		}
		#endregion		

		public override void LoadVisual()
		{
			App.AuthenticationServices2 auth = App.Instance().Auth;
			checkBoxOn.Checked = auth.LocalAuthentication;
			// Setting Checked to the value it already has raises no CheckedChanged, so the handler
			// is called directly to make the text boxes' Enabled state match the loaded setting.
			checkBoxOn_CheckedChanged(this,null);
			textBoxPass.Text = auth.LocalPass;
			textBoxRealm.Text = auth.LocalRealm;
			textBoxUser.Text = auth.LocalUser;
		}

		/// <summary>
		/// Writes all four values even when the switch is off, so realm, user and password typed
		/// into the disabled boxes are still stored.
		/// </summary>
		public override void Save()
		{
			App.AuthenticationServices2 auth = App.Instance().Auth;
			auth.LocalAuthentication = checkBoxOn.Checked;
			auth.LocalPass = textBoxPass.Text;
			auth.LocalRealm = textBoxRealm.Text;
			auth.LocalUser = textBoxUser.Text;
		}


		private void checkBoxOn_CheckedChanged(object sender, EventArgs e)
		{
			this.textBoxPass.Enabled = this.textBoxRealm.Enabled = this.textBoxUser.Enabled =
				this.checkBoxOn.Checked;
		}

	}
}
