/*
 * A user control with a top button strip (Save and Reset) and a scrolling panel that fills the
 * rest for editor fields. The constructor sets the button images from Images, moves the button
 * panel's controls into a ControlBar, and then calls Reset.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;


namespace QUANEVIK.Swapper
{
	/// <summary>
	/// Summary description for MetaDataEditorFrame.
	/// </summary>
	public class MetaDataEditorFrame : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// A caller-owned value that nothing in this control reads.
		/// </summary>
		public object UserData;
		// There are two basic sections to the metadataeditorwindow, the fields
		// and the buttons (with custom images, etc).
		private System.Windows.Forms.Panel panelControls;

		#region Controls...
		public System.Windows.Forms.Panel panelFields;
		public QUANEVIK.ZALDETOR.Forms.XButton buttonReset;
		public QUANEVIK.ZALDETOR.Forms.XButton buttonSubmit;
		#endregion Controls...

		/// <summary>
		/// Leaves an empty field panel with both buttons disabled; callers refill panelFields and
		/// enable the buttons as needed.
		/// </summary>
		public void Reset()
		{
			this.panelFields.Controls.Clear();
			this.buttonReset.Enabled = false;
			this.buttonSubmit.Enabled = false;
		}
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MetaDataEditorFrame()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Reading these properties runs the Images static constructor if it has not run yet.
			buttonReset.Image = Images.Redo;
			buttonSubmit.Image = Images.Save;

			ControlBar cbar = new ControlBar();
			// Assimilate is given the panel's existing buttons before the bar is added, so the bar
			// takes over Reset and Save.
			cbar.Assimilate(panelControls.Controls);
			cbar.Dock = DockStyle.Top;
			// Shrinks the designer-set height of 56 to the bar's own height, so the fields panel
			// fills the space that is left.
			panelControls.Height = cbar.Height;	// Reset height, now..
			panelControls.Controls.Add(cbar);

			this.Reset();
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
			this.panelControls = new System.Windows.Forms.Panel();
			this.panelFields = new System.Windows.Forms.Panel();
			this.buttonReset = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonSubmit = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.panelControls.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelControls
			// 
			this.panelControls.Controls.AddRange(new System.Windows.Forms.Control[] {
																								this.buttonReset,
																								this.buttonSubmit});
			this.panelControls.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelControls.Name = "panelControls";
			this.panelControls.Size = new System.Drawing.Size(400, 56);
			this.panelControls.TabIndex = 0;
			// 
			// panelFields
			// 
			this.panelFields.AutoScroll = true;
			this.panelFields.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelFields.Location = new System.Drawing.Point(0, 56);
			this.panelFields.Name = "panelFields";
			this.panelFields.Size = new System.Drawing.Size(400, 304);
			this.panelFields.TabIndex = 1;
			// 
			// buttonReset
			// 
			this.buttonReset.AutoSize = true;
			this.buttonReset.Image = null;
			this.buttonReset.ImageM = null;
			this.buttonReset.ImageP = null;
			this.buttonReset.ImagePM = null;
			this.buttonReset.Location = new System.Drawing.Point(222, 17);
			this.buttonReset.Name = "buttonReset";
			this.buttonReset.Pressed = false;
			this.buttonReset.Size = new System.Drawing.Size(44, 23);
			this.buttonReset.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Simple;
			this.buttonReset.TabIndex = 3;
			this.buttonReset.TabStop = false;
			this.buttonReset.Text = "&Reset";
			this.buttonReset.ToolTipText = null;
			// 
			// buttonSubmit
			// 
			this.buttonSubmit.AutoSize = true;
			this.buttonSubmit.Image = null;
			this.buttonSubmit.ImageM = null;
			this.buttonSubmit.ImageP = null;
			this.buttonSubmit.ImagePM = null;
			this.buttonSubmit.Location = new System.Drawing.Point(134, 17);
			this.buttonSubmit.Name = "buttonSubmit";
			this.buttonSubmit.Pressed = false;
			this.buttonSubmit.Size = new System.Drawing.Size(41, 23);
			this.buttonSubmit.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Simple;
			this.buttonSubmit.TabIndex = 2;
			this.buttonSubmit.TabStop = false;
			this.buttonSubmit.Text = "&Save";
			this.buttonSubmit.ToolTipText = null;
			// 
			// MetaDataEditorFrame
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.panelFields,
																					 this.panelControls});
			this.Name = "MetaDataEditorFrame";
			this.Size = new System.Drawing.Size(400, 360);
			this.panelControls.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
