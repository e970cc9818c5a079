/*
 * Puts a single Hide button in a user control; clicking it takes the enclosing TabPage out of its
 * TabControl's TabPages, and setting TabPageHidden to false puts it back. Both parent lookups walk
 * up the Parent chain from this control and cache the first match, so the TabControl is still
 * known after the page has been detached from it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
	{
	/// <summary>
	/// A User Control that adds a "Hide" button to a TabPage.
	/// </summary>
	public class TabPageButtonHide : System.Windows.Forms.UserControl
		{
		#region Form Designer Variables
		private System.Windows.Forms.Button button1;
		private System.ComponentModel.Container components = null;
		#endregion
		#region Constructor
		public TabPageButtonHide()
			{
			InitializeComponent();
			}
		#endregion
		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
			{
			if( disposing )
				{
				if (components != null)
					{
					components.Dispose();
					}
				}
			base.Dispose( disposing );
			}
		/// <summary>
		/// Filled by the first lookup that finds a match; a null result is not cached, so the walk
		/// is repeated on the next call.
		/// </summary>
		private System.Windows.Forms.TabControl GetTabControl_p = null;
		private System.Windows.Forms.TabPage GetTabPage_p = null;
		private System.Windows.Forms.TabControl GetTabControl()
			{
			if (null == GetTabControl_p)
				{
				System.Windows.Forms.Control p = this.Parent;
				while (null != p && !(p is System.Windows.Forms.TabControl))
					{
					p = p.Parent;
					}
				GetTabControl_p = (null == p) ? null : (System.Windows.Forms.TabControl) p;
				}
			return GetTabControl_p;
			}
		private System.Windows.Forms.TabPage GetTabPage()
			{
			if (null == GetTabPage_p)
				{
				System.Windows.Forms.Control p = this.Parent;
				while (null != p && !(p is System.Windows.Forms.TabPage))
					{
					p = p.Parent;
					}
				GetTabPage_p = (null == p) ? null : (System.Windows.Forms.TabPage) p;
				}
			return GetTabPage_p;
			}
		public bool TabPageHidden
			{
			get
				{
				bool present = false;
				System.Windows.Forms.TabControl tc = GetTabControl();
				if (null != tc)
					{
					System.Windows.Forms.TabControl.TabPageCollection tpc = tc.TabPages;
					present = tpc.Contains(GetTabPage());
					}
				// With no TabControl found, present stays false and the page reports itself as
				// hidden.
				return !present;
				}
			set
				{
				// Exceptions, such as the one raised when GetTabControl() returns null, are caught
				// and the call then has no effect.
				try
					{
					System.Windows.Forms.TabControl.TabPageCollection tpc = GetTabControl().TabPages;
					bool present = !this.TabPageHidden;
					if(value && present != false)
						{
						tpc.Remove(GetTabPage());
						}
					else if(!value && !present)
						{
						// Add appends the page at the end of TabPages, so a restored page may not
						// return to its former position.
						tpc.Add(GetTabPage());
						}
					}
				catch (System.Exception /* e */)
					{
					}
				}
			}
		protected void buttonHide_Click(object sender, System.EventArgs e)
			{
			this.TabPageHidden = true;
			}
		private void InitializeComponent()
			{
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Dock = System.Windows.Forms.DockStyle.Right;
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(80, 24);
			this.button1.TabIndex = 0;
			this.button1.Text = "&Hide";
			this.button1.Click += new System.EventHandler(this.buttonHide_Click);
			// 
			// TabPageButtonHide
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.button1});
			this.Name = "TabPageButtonHide";
			this.Size = new System.Drawing.Size(80, 24);
			this.ResumeLayout(false);
			}
		#endregion
		}
	}
