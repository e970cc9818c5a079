using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// A base class for a tab page.
	/// </summary>
	public class TabPageBase : QUANEVIK.ZALDETOR.Forms.PageBase
	{
		protected JBT.DbgMutex m=new JBT.DbgMutex();

		//event EventHandler PageHidden
		private event EventHandler PageHiddenChanged_p;

		//property bool IsActive
		public override bool IsActive
		{
			get
			{
				// The designer has no running application instance, so a page in design mode
				// always reports itself active.
				if (DesignMode)
					return true;

				// The page counts as active when it, or any control that contains it, is the
				// application's active page.
				TabPageBase tp=App.Instance().ActivePage;

				for (Control c=this; c!=null; c=c.Parent)
				{
					if (c==tp)
						return true;
				}

				return false;
			}
		}

		//event PageHiddenChanged
		public event EventHandler PageHiddenChanged
		{
			// Synchronized accessors lock the page instance, so subscribers added or removed from
			// other threads cannot lose each other's updates.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add	
			{	
				PageHiddenChanged_p+=value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	
			{	
				PageHiddenChanged_p-=value;
			}
		}

		//property PageHidden
		bool PageHidden_p=false;
		public bool PageHidden
		{
			get
			{
				return PageHidden_p;
			}
			set
			{
				// Handlers fire only on a real change; setting the same value again raises
				// nothing.
				if (value==PageHidden_p)
					return;
				PageHidden_p=value;
				if (PageHiddenChanged_p!=null)
				{
					// Exceptions from subscribers are swallowed so a failing handler cannot stop
					// the state change.
					try
					{
						PageHiddenChanged_p(this,null);
					}
					catch (Exception) {}
				}
			}
		}

		//Title Control
		public TitleControl titleControl=null;

		/// <summary>
		/// Shows the given HTML in the info panel, reusing an existing viewer when present.
		/// A null value clears the panel.
		/// </summary>
		public void InfoSetHtml(string html)
		{
			// Null is turned into an empty infopane document, so the viewer is cleared rather than
			// left with stale content.
			if (html==null)
			{
				//this serves as our "clear"
				HtmlInfopane hp=new HtmlInfopane();
				hp.WriteStart();
				hp.WriteStop();
				html=hp.ToString();
			}

			// With no info panel the call does nothing.
			if (InfoPanel!=null)
			{
				HTMLViewer day;

				// An existing viewer is reused only when it is the panel's sole control; otherwise
				// a new viewer replaces whatever the panel holds.
				if (InfoPanel.Controls.Count==1 && InfoPanel.Controls[0] is HTMLViewer)
				{
					day=(HTMLViewer)InfoPanel.Controls[0];
					day.ShowHTML(html);
				}
				else
				{
					day=new HTMLViewer();
	
					day.ShowHTML(html);

					InfoPanelControl=day;
				}
			}
		}

		//property InfoSetHtmlViewer
		protected HTMLViewer InfoSetHtmlViewer
		{
			get
			{
				// An empty panel makes the index throw; that is logged and null is returned.
				try
				{
					if (InfoPanel.Controls[0] is HTMLViewer)
					{
						return (HTMLViewer)InfoPanel.Controls[0];
					}
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e);
				}

				return null;
			}
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TabPageBase()
		{
			// Required for designer support.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Name = "TabPageBase";
			this.Size = new System.Drawing.Size(714, 518);
		}
		#endregion
	}
}
