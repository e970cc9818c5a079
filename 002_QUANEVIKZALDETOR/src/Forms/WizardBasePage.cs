using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Summary description for WizardBasePage.
	/// </summary>
	public class WizardBasePage : System.Windows.Forms.UserControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		/// <summary>
		/// Set by Run; null until the page has been run at least once.
		/// </summary>
		protected Wizard wizard;
		protected Hashtable ht;

		public WizardBasePage()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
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
			// 
			// WizardBasePage
			// 
			this.Name = "WizardBasePage";
			this.Size = new System.Drawing.Size(592, 384);

		}
		#endregion

		/// <summary>
		/// Stores the wizard and shared table so later overrides can read them; an override should
		/// call this base before using either field.
		/// </summary>
		public virtual void Run( Wizard wizard, Hashtable ht ) { 
			DebugMessages.WriteLine( String.Format( "Running wizard page {0}", this.GetType().Name ) );
			this.wizard = wizard;
			this.ht = ht;
		}

		/// <summary>
		/// Only logs here; overrides add the work to do when the user moves off this page.
		/// </summary>
		public virtual void LeavePage( ) { 
			DebugMessages.WriteLine( String.Format( "Leaving wizard page {0}", this.GetType().Name ) );
		}
		
		/// <summary>
		/// Only logs here; overrides add what happens when the wizard completes.
		/// </summary>
		public virtual void Finished() {
			DebugMessages.WriteLine( String.Format( "Finished wizard page {0}", this.GetType().Name ) );
		}
	}
}
