/*
 * A listing tab page adds a details pane: the inherited listView is docked left, then comes a
 * splitter, then a MoreInfo control docked right. The constructor gives MoreInfo's content panel
 * to the base class as InfoPanel. On first activation, the splitter is moved so the list is just
 * wide enough for its visible columns.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using QUANEVIK.ZALDETOR;
using System.Drawing.Imaging;
using System.Web;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// Summary description for TabPageListingWithInfo.
	/// </summary>
	public class TabPageListingWithInfo : TabPageListing
	{
		MoreInfo moreInfo1;
        System.Windows.Forms.Splitter splitter1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public TabPageListingWithInfo()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			this.InfoPanel=moreInfo1.panelContent;
		}
	

		protected override void ActivateFirstTime()
		{
			ResizeSplitter();
		}

		protected void ResizeSplitter()
		{
			// Adds up the columns with positive width plus 2 px each, so widths 100, 0 and 150
			// give 102+152=254.
			int Width=0;
			foreach (ColumnHeader header in this.listView.Columns)
			{
				if (header.Width>0)
                    Width+=header.Width+2;
			}

            try
            {
                // Leaves at least 50 px for the info pane but never goes below 25. A page 200 wide
                // turns 254 into 150, and a page under 75 wide gives 25.
                Width=Math.Min(Width,this.Width-50);
                Width=Math.Max(Width,25);
            }
            catch (Exception ex)
            {
                JBT.DebugMessages.WriteException(ex);
            }
			DebugMessages.WriteFormat("Old:{0};New={1}",this.splitter1.SplitPosition,Width);
			// SplitPosition resizes listView, the left-docked control next to the splitter.
			this.splitter1.SplitPosition=Width;

		}

		
		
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.moreInfo1 = new QUANEVIK.Swapper.MoreInfo();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.SuspendLayout();
            // 
            // labelNoListing
            // 
            this.labelNoListing.Size = new System.Drawing.Size(456, 416);
            // 
            // listView
            // 
            this.listView.Dock = System.Windows.Forms.DockStyle.Left;
            this.listView.Size = new System.Drawing.Size(360, 416);
            // 
            // moreInfo1
            // 
            this.moreInfo1.Dock = System.Windows.Forms.DockStyle.Right;
            this.moreInfo1.Location = new System.Drawing.Point(368, 0);
            this.moreInfo1.Name = "moreInfo1";
            this.moreInfo1.Size = new System.Drawing.Size(88, 416);
            this.moreInfo1.TabIndex = 103;
            // 
            // splitter1
            // 
            this.splitter1.Location = new System.Drawing.Point(360, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(8, 416);
            this.splitter1.TabIndex = 104;
            this.splitter1.TabStop = false;
            // 
            // TabPageListingWithInfo
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.moreInfo1,
                                                                          this.splitter1,
                                                                          this.listView,
                                                                          this.labelNoListing});
            this.Name = "TabPageListingWithInfo";
            this.Size = new System.Drawing.Size(456, 416);
            this.ResumeLayout(false);

		}
		#endregion


	}
}
