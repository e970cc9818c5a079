/*
 * Builds a tab page with a top strip holding a control bar and a base area where a left-docked
 * bottom panel, a splitter and a filling extra panel share the width. ExtraPanelShow and
 * ExtraPanelHide toggle the extra pane by switching the bottom panel between left and fill
 * docking, and record the choice in Shown so that reinstalling the base controls keeps it; Run
 * applies ExtraPanelInitiallyShown.
 */
namespace QUANEVIK.Swapper
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using QUANEVIK.ZALDETOR;
	using QUANEVIK.ZALDETOR.Forms;
	
	public class TabPage2Frames : TabPageBase
	{
		/// <summary>
		/// Starts true to match the designer layout, where the extra pane is visible; read again
		/// whenever the base controls are reinstalled.
		/// </summary>
		private bool Shown = true;
		public bool ExtraPanelInitiallyShown = false;
		public Panel panelTop;
		public ControlBar controlBar;
		public Panel panelBase;
		public Panel panelBottom;
		public Splitter splitter;
		public Panel panelExtra;
		private System.ComponentModel.IContainer components = null;

		public TabPage2Frames()
		{
			InitializeComponent();
			Theme.Initialize(panelTop);
			Theme.Initialize(panelBase);
			Theme.Initialize(panelBottom);
			splitter.BackColor = System.Drawing.SystemColors.Highlight;
		}

		protected bool StdBaseControlsInstalled
		{
			get 
			{
				return panelBase.Controls.Contains(panelBottom);
			}

			set
			{
				DebugMessages.Assert(!InvokeRequired);
				if (value)
				{
					panelBase.Controls.Clear();
					// Re-adds the panels in the designer's order; WinForms docks the last
					// collection entry first, so panelBottom takes the left edge, then the
					// splitter, and panelExtra fills what is left.
					panelBase.Controls.AddRange(new System.Windows.Forms.Control[] {
						this.panelExtra,
						this.splitter,
						this.panelBottom});
					this.splitter.Visible = this.panelExtra.Visible = Shown;
				}
				else
				{
					panelBase.Controls.Clear();
				}
			}
		}

		protected void ExtraPanelShow()
		{
			panelBottom.Dock = DockStyle.Left;
			splitter.Show();
			panelExtra.Show();
			Shown = true;
		}


		protected void ExtraPanelHide()
		{
			panelBottom.Dock = DockStyle.Fill;
			splitter.Hide();
			panelExtra.Hide();
			Shown = false;
		}

		
		public override void Run()
		{
			base.Run ();
			if (ExtraPanelInitiallyShown)
			{
				ExtraPanelShow();
			}
			else
			{
				ExtraPanelHide();
			}
		}

		public void ControlBarAssimilation(Control.ControlCollection controls)
		{
			// A null collection means the controls already sitting in panelTop.
			if (controls == null) controls = panelTop.Controls;
			controlBar.Visible = true;
			controlBar.Dock = DockStyle.Top;
			controlBar.Assimilate(controls);
		}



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
			this.panelTop = new System.Windows.Forms.Panel();
			this.controlBar = new QUANEVIK.ZALDETOR.Forms.ControlBar();
			this.panelBase = new System.Windows.Forms.Panel();
			this.panelBottom = new System.Windows.Forms.Panel();
			this.splitter = new System.Windows.Forms.Splitter();
			this.panelExtra = new System.Windows.Forms.Panel();
			this.panelTop.SuspendLayout();
			this.panelBase.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelTop
			// 
			this.panelTop.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.controlBar});
			this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelTop.Name = "panelTop";
			this.panelTop.Size = new System.Drawing.Size(714, 48);
			this.panelTop.TabIndex = 101;
			// 
			// controlBar
			// 
			this.controlBar.Dock = System.Windows.Forms.DockStyle.Top;
			this.controlBar.Name = "controlBar";
			this.controlBar.Size = new System.Drawing.Size(714, 0);
			this.controlBar.TabIndex = 0;
			this.controlBar.Text = "controlBar1";
			this.controlBar.Visible = false;
			this.controlBar.Resize += new System.EventHandler(this.controlBar_Resize);
			// 
			// panelBase
			// 
			this.panelBase.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.panelExtra,
																					this.splitter,
																					this.panelBottom});
			this.panelBase.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelBase.Location = new System.Drawing.Point(0, 48);
			this.panelBase.Name = "panelBase";
			this.panelBase.Size = new System.Drawing.Size(714, 470);
			this.panelBase.TabIndex = 102;
			// 
			// panelBottom
			// 
			this.panelBottom.Dock = System.Windows.Forms.DockStyle.Left;
			this.panelBottom.Name = "panelBottom";
			this.panelBottom.Size = new System.Drawing.Size(528, 470);
			this.panelBottom.TabIndex = 0;
			// 
			// splitter
			// 
			this.splitter.Location = new System.Drawing.Point(528, 0);
			this.splitter.Name = "splitter";
			this.splitter.Size = new System.Drawing.Size(4, 470);
			this.splitter.TabIndex = 1;
			this.splitter.TabStop = false;
			// 
			// panelExtra
			// 
			this.panelExtra.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelExtra.Location = new System.Drawing.Point(532, 0);
			this.panelExtra.Name = "panelExtra";
			this.panelExtra.Size = new System.Drawing.Size(182, 470);
			this.panelExtra.TabIndex = 2;
			// 
			// TabPage2Frames
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.panelBase,
																		  this.panelTop});
			this.Name = "TabPage2Frames";
			this.panelTop.ResumeLayout(false);
			this.panelBase.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void controlBar_Resize(object sender, System.EventArgs e)
		{
			// The top strip follows the bar's height only while the bar shows; the bar starts
			// hidden with zero height.
			if (controlBar.Visible) panelTop.Height = controlBar.Height;
		}
	}
}
