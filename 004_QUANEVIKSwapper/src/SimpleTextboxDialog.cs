using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// A dialog asking for one line of text. Bound to a live text box, every change typed here is
	/// copied to that box at once; CloseState then tells the caller whether to keep it.
	/// </summary>
	public class SimpleTextboxDialog : System.Windows.Forms.Form
	{
		public System.Windows.Forms.TextBox textBox;
		private System.Windows.Forms.Label labelPrompt;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// True after OK, False after Cancel or any other close.
		/// </summary>
		public Ternary CloseState=Ternary.Invalid;

		private TextBox liveBoundBox=null;

		public SimpleTextboxDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		public void Init(string title, string prompt, string initialText)
		{
			this.Text=title;
			labelPrompt.Text=prompt;
			textBox.Text=initialText;
		}

		public void Init(string title, string prompt, TextBox liveBoundBox)
		{
			Init(title, prompt, liveBoundBox.Text);
			this.liveBoundBox=liveBoundBox;
		}

		private void textBox_TextChanged(object sender, System.EventArgs e)
		{
			if (liveBoundBox!=null)
				liveBoundBox.Text=textBox.Text;
		}

		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			CloseState=Ternary.True;
			this.Close();
		}

		private void SimpleTextboxDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (CloseState!=Ternary.True)
				CloseState=Ternary.False;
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
			this.textBox = new System.Windows.Forms.TextBox();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelPrompt
			// 
			this.labelPrompt.AutoSize = true;
			this.labelPrompt.Location = new System.Drawing.Point(16, 16);
			this.labelPrompt.Name = "labelPrompt";
			this.labelPrompt.Size = new System.Drawing.Size(35, 13);
			this.labelPrompt.TabIndex = 0;
			this.labelPrompt.Text = "label1";
			// 
			// textBox
			// 
			this.textBox.Location = new System.Drawing.Point(16, 40);
			this.textBox.Name = "textBox";
			this.textBox.Size = new System.Drawing.Size(336, 20);
			this.textBox.TabIndex = 1;
			this.textBox.Text = "";
			this.textBox.TextChanged += new System.EventHandler(this.textBox_TextChanged);
			// 
			// buttonOk
			// 
			this.buttonOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOk.Location = new System.Drawing.Point(176, 80);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(80, 24);
			this.buttonOk.TabIndex = 2;
			this.buttonOk.Text = "&Ok";
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(272, 80);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(80, 24);
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "&Cancel";
			// 
			// SimpleTextboxDialog
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(368, 120);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.buttonCancel,
																		  this.buttonOk,
																		  this.textBox,
																		  this.labelPrompt});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SimpleTextboxDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SimpleTextboxDialog";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.SimpleTextboxDialog_Closing);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
