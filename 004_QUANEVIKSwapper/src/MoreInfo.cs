/*
 * Displays a read-only, multiline text pane under a "More Info" title. Its Data property can be
 * set from any thread, because Data marshals the call through Invoke onto the text box's thread.
 * The first assignment saves the designer's prompt text as Default, and null restores it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;


namespace QUANEVIK.Swapper
{
	public class MoreInfo : System.Windows.Forms.UserControl
	{
		public System.Windows.Forms.TextBox textBoxInfo;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		public string Default = null;

		public MoreInfo()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			titleControl1.Image = SystemIcons.Information.ToBitmap();
		}
		public System.Windows.Forms.Panel panelContent;
		private TitleControl titleControl1;
		public string Data
		{
			set
			{
				if (textBoxInfo.InvokeRequired)
				{
					// Invoke blocks until Data_set has run on the text box's thread.
					textBoxInfo.Invoke(new Stuff.DelegateParams1(Data_set), new Object[] {value});
				}
				else
				{
					Data_set(value);
				}
			}
		}
		protected void Data_set(Object o)
		{
			String s = (String)o;
			// Default is captured once, on the first call, from whatever text the box holds at
			// that moment.
			if (Default == null)
			{
				Default = textBoxInfo.Text;
			}
			if (s == null)
			{
				textBoxInfo.Text = Default;
			}
			else
			{
				textBoxInfo.Text = Stuff.N2RN(s);
			}
			// textBoxInfo is made the only visible child of panelContent.
			foreach (Control c in panelContent.Controls)
			{
				if (c==textBoxInfo)
				{
					c.Visible = true;
				}
				else
				{
					c.Visible = false;
				}
			}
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
		private void InitializeComponent()
		{
			this.textBoxInfo = new System.Windows.Forms.TextBox();
			this.panelContent = new System.Windows.Forms.Panel();
			this.titleControl1 = new QUANEVIK.Swapper.TitleControl();
			this.panelContent.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBoxInfo
			// 
			this.textBoxInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxInfo.Location = new System.Drawing.Point(0, 8);
			this.textBoxInfo.Multiline = true;
			this.textBoxInfo.Name = "textBoxInfo";
			this.textBoxInfo.ReadOnly = true;
			this.textBoxInfo.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxInfo.Size = new System.Drawing.Size(384, 528);
			this.textBoxInfo.TabIndex = 0;
			this.textBoxInfo.Text = "To see more information,\r\nselect an item on the\r\ncontrol to the left.";
			this.textBoxInfo.WordWrap = false;
			// 
			// panelContent
			// 
			this.panelContent.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.textBoxInfo});
			this.panelContent.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelContent.DockPadding.Top = 8;
			this.panelContent.Location = new System.Drawing.Point(0, 32);
			this.panelContent.Name = "panelContent";
			this.panelContent.Size = new System.Drawing.Size(384, 536);
			this.panelContent.TabIndex = 2;
			// 
			// titleControl1
			// 
			this.titleControl1.Dock = System.Windows.Forms.DockStyle.Top;
			this.titleControl1.Image = null;
			this.titleControl1.Name = "titleControl1";
			this.titleControl1.Size = new System.Drawing.Size(384, 32);
			this.titleControl1.TabIndex = 3;
			this.titleControl1.Title = "More Info";
			// 
			// MoreInfo
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                    this.panelContent,
                                                                    this.titleControl1});
			this.Name = "MoreInfo";
			this.Size = new System.Drawing.Size(384, 568);
			this.panelContent.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	}
}
