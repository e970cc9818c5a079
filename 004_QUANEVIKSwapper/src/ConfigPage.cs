/*
 * Hosts an editor control built by a Configuration for a given permission string, with Save, Reset
 * and Cancel buttons on a top bar. Create makes the window owned by another form and shows it
 * either modal or modeless. Reset throws away the current editor and asks config.CreateForm for a
 * fresh one, so unsaved edits are lost. Save passes the editor to config.Submit and closes; Cancel
 * only closes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;
using QUANEVIK.Servent;

namespace QUANEVIK.Swapper
{
	public class ConfigPage : System.Windows.Forms.Form
	{
		/// <summary>
		/// Create a ConfigPage in a new Form
		/// </summary>
		/// <returns>the new form</returns>
		public static System.Windows.Forms.Form Create(Form f, string title,
			Configuration config,
			string ViewPermissions,
			bool Modal)
		{
			Form nf = new ConfigPage(f.Icon, title, config, ViewPermissions);
			f.AddOwnedForm(nf);
			if(Modal)
				nf.ShowDialog();
			else
				nf.Show();
			return nf;
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonReset;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonSubmit;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonCancel;
		private QUANEVIK.ZALDETOR.Forms.ControlBar controlBar1;
		private System.Windows.Forms.Panel panel1;

		Control cForm = null;

		/// <summary>
		/// Constructor
		/// </summary>
		private ConfigPage(System.Drawing.Icon icon, string title,
			Configuration conf,
			string ViewPermissions)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.buttonCancel.Image = Images.Delete;
			this.buttonReset.Image = Images.Redo;
			this.buttonSubmit.Image = Images.Save;
			this.ViewPermissions = ViewPermissions;
			this.Text = title;
			if(icon != null)
				this.Icon = icon;
			// config must be assigned before the reset handler runs, since that handler calls
			// config.CreateForm to build the first editor.
			config = conf;
			buttonReset_Click(null, null);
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
			GC.Collect();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonCancel = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonReset = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonSubmit = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.controlBar1 = new QUANEVIK.ZALDETOR.Forms.ControlBar();
			this.panel1 = new System.Windows.Forms.Panel();
			this.controlBar1.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonCancel
			// 
			this.buttonCancel.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonCancel.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonCancel.Image = null;
			this.buttonCancel.ImageM = null;
			this.buttonCancel.ImageP = null;
			this.buttonCancel.ImagePM = null;
			this.buttonCancel.Location = new System.Drawing.Point(304, 8);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Pressed = false;
			this.buttonCancel.Size = new System.Drawing.Size(49, 23);
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.TabStop = false;
			this.buttonCancel.Text = "&Cancel";
			this.buttonCancel.ToolTipText = null;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// buttonReset
			// 
			this.buttonReset.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonReset.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonReset.Image = null;
			this.buttonReset.ImageM = null;
			this.buttonReset.ImageP = null;
			this.buttonReset.ImagePM = null;
			this.buttonReset.Location = new System.Drawing.Point(192, 8);
			this.buttonReset.Name = "buttonReset";
			this.buttonReset.Pressed = false;
			this.buttonReset.Size = new System.Drawing.Size(44, 23);
			this.buttonReset.TabIndex = 1;
			this.buttonReset.TabStop = false;
			this.buttonReset.Text = "&Reset";
			this.buttonReset.ToolTipText = null;
			this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
			// 
			// buttonSubmit
			// 
			this.buttonSubmit.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonSubmit.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonSubmit.Image = null;
			this.buttonSubmit.ImageM = null;
			this.buttonSubmit.ImageP = null;
			this.buttonSubmit.ImagePM = null;
			this.buttonSubmit.Location = new System.Drawing.Point(56, 8);
			this.buttonSubmit.Name = "buttonSubmit";
			this.buttonSubmit.Pressed = false;
			this.buttonSubmit.Size = new System.Drawing.Size(41, 23);
			this.buttonSubmit.TabIndex = 0;
			this.buttonSubmit.TabStop = false;
			this.buttonSubmit.Text = "&Save";
			this.buttonSubmit.ToolTipText = null;
			this.buttonSubmit.Click += new System.EventHandler(this.buttonSubmit_Click);
			// 
			// controlBar1
			// 
			this.controlBar1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.buttonCancel,
																					  this.buttonReset,
																					  this.buttonSubmit});
			this.controlBar1.Dock = System.Windows.Forms.DockStyle.Top;
			this.controlBar1.Name = "controlBar1";
			this.controlBar1.Size = new System.Drawing.Size(575, 40);
			this.controlBar1.TabIndex = 4;
			// 
			// panel1
			// 
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 40);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(575, 383);
			this.panel1.TabIndex = 5;
			// 
			// ConfigPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(575, 423);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.panel1,
																		  this.controlBar1});
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigPage";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "ConfigPage";
			this.controlBar1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		protected void buttonCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		Configuration config;
		string ViewPermissions;

		protected void buttonReset_Click(object sender, EventArgs e)
		{
			if(cForm != null)
			{	panel1.Controls.Clear();
				cForm = null;
			}
			cForm = config.CreateForm(ViewPermissions);
			if(cForm != null)
			{	cForm.Dock = DockStyle.Fill;
				cForm.BackColor = Color.White;
				cForm.TabIndex = 4;
			}
			// If CreateForm returned null, adding it does nothing and the panel stays empty.
			panel1.Controls.Add(cForm);
		}

		protected void buttonSubmit_Click(object sender, EventArgs e)
		{
			// With no editor there is nothing to submit, but the window still closes.
			if(this.cForm != null)
				config.Submit(cForm);
			this.Close();
		}
	}
}
