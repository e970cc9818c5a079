/*
 * Adds a page area under the location bar and shows the current tree node there: a list of the
 * node's children, or a centered label for a leaf. GetControl must run before any navigation
 * because it creates panelPage, which Render, the effects and the cleanup handler all use. Each
 * Render adds the new page beside the old ones and starts a resize effect on it. When the effect
 * completes, the older pages are disposed. List clicks, the list's back action and its context
 * menu lead into Navigate or into the tree's own menu.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class NavTreeCool : NavTreeLocationBarLL
	{
		#region Enums
		/// <summary>
		/// Random must stay last, because its int value is used as the exclusive upper bound when a
		/// concrete effect is picked.
		/// </summary>
		public enum PageTransitionEffect{ ExpandUpperLeftToFill, ExpandUpperRightToFill,
			ExpandLowerLeftToFill, ExpandLowerRightToFill, ExpandLeftToFill, ExpandRightToFill, ExpandTopToFill, ExpandBottomToFill, Random }
		#endregion enums

		#region Events
			protected EventHandler ehListItemClicked;
			protected VisualEffectEventHandler	ehPageTransition;
			protected EventHandler		ehContextPopup;
			protected MouseEventHandler ehListMouseDown;
			protected EventHandler		ehNavigatePrev;
		#endregion Events

		protected Panel panelPage;

		#region Ctor
			public NavTreeCool( TreeView tv ):base( tv )
			{
				ehListItemClicked	= new EventHandler( ListItemClicked );
				ehListMouseDown		= new MouseEventHandler( ListMouseDown );
				ehPageTransition	= new VisualEffectEventHandler( PageTransitionComplete );
				ehContextPopup		= new EventHandler( ContextPopup );
                ehNavigatePrev      = new EventHandler(NavigatePrev); 
			}
		#endregion Ctor - Widgets Creation

		#region Page Creation

        protected virtual void NavigatePrev(object sender, EventArgs e)
        {
            // The sender is a page list whose Tag is the node it lists, set in CreatePageNonLeaf.
            // Going back shows that node's parent without selecting it in the tree; nothing
            // happens at the root.
            Control c = (Control)sender;
            TreeNode tn = (TreeNode)c.Tag;
            tn = tn.Parent;
            if (null != tn)
            {
                Navigate(tn, false);
            }
 
        }
        
        protected virtual void PageTransitionComplete( object sender, VisualEffectEventArgs e )
		{
			VisualEffectBase veb = (VisualEffectBase)sender;
			// UserData is the snapshot of panelPage.Controls taken in Render, which includes the
			// new page. Every other control still in the panel is removed and disposed together
			// with its context menu, leaving only the new page.
			ICollection icc = (ICollection)veb.UserData;
			int n = 0;
			foreach( Control cdok in icc )
			{
				if( !Object.ReferenceEquals( cdok, e.c ) )
				{
					if( panelPage.Controls.Contains( cdok ) )
					{
						panelPage.Controls.Remove( cdok );
						if( null != cdok.ContextMenu )
							cdok.ContextMenu.Dispose();
						cdok.Dispose();
						n += 1;
					}
				}
			}
			e.c.Select();
			e.c.Focus();
		}

		#region Events

		#region ContextMenu

		protected void ContextPopup( object sender, EventArgs e )
		{
			if( null == tv.ContextMenu )
				return;
			// The list's own menu has no items and only serves as a trigger. The tree's menu is
			// shown for the first selected node, at the point recorded by the last mouse press in
			// the list.
			ContextMenu cm = (ContextMenu)sender;
			XListBox xlb = (XListBox)cm.SourceControl;
			foreach( TreeNode tn in xlb.SelectedItems )
			{
				tv.SelectedNode = tn;
				tv.ContextMenu.Show( xlb, ptMouseDown );
				break;
			}
		}

		private Point ptMouseDown;
		/// <summary>
		/// The popup event carries no position, so the latest press location in the list is kept
		/// for ContextPopup.
		/// </summary>
		protected virtual void ListMouseDown( object sender, MouseEventArgs e )
		{
			ptMouseDown = new Point( e.X, e.Y );
		}
		#endregion ContextMenu

		#region List Item Clicked

		protected virtual void ListItemClicked( object sender, EventArgs e )
		{
			XListBox xlb = (XListBox)sender;
			// Only the first selected node is used. It is selected in its tree before Navigate,
			// which is also told to select it.
			foreach( TreeNode tn in xlb.SelectedItems )
			{
				tn.TreeView.SelectedNode = tn;
				Navigate( tn, true );
				break;
			}
		}
		#endregion List Item Clicked
		#endregion Events
		#region Page Creators

			protected virtual Control CreatePageStandard()
			{
				XListBox xlb = new XListBox();
                xlb.NavigatePrev += ehNavigatePrev;
				xlb.ContextMenu = new ContextMenu();
				xlb.ContextMenu.Popup += ehContextPopup;
				xlb.ItemClick += ehListItemClicked;
				xlb.MouseDown += ehListMouseDown;
				xlb.iSelected = 0;
				return xlb;
			}
			protected virtual Control CreatePageNonLeaf( TreeNode tn )
			{
				// The cast requires any override of CreatePageStandard to still return an
				// XListBox.
				XListBox xlb = (XListBox)CreatePageStandard();
				xlb.Tag = tn;
				xlb.Items.AddRange(tn.Nodes);
				return xlb;
			}
			protected virtual Control CreatePageLeaf( TreeNode tn )
			{
				Label l = new Label();
				l.Text = tn.Text;
				l.TextAlign = ContentAlignment.MiddleCenter;
				return l;
			}
			protected override void Render()
			{
				base.Render();
				TreeNode tn = Current;
				Control cxlb;
				if( tn.GetNodeCount(false) > 0 )
				{
					cxlb = CreatePageNonLeaf( tn );
				}
				else
				{
					cxlb = CreatePageLeaf( tn );
				}

				// An overridden page creator may return null to show no page; the bar has already
				// been rebuilt by then.
				if( null == cxlb )
					return;

				VisualEffectBase veb = null;

					panelPage.Controls.Add( cxlb );
					veb = CreatePageTransitionEffects( cxlb );
				veb.EffectComplete += ehPageTransition;
				// The snapshot is taken after the new page is added, so the completion handler can
				// tell the old pages from the new one.
				veb.UserData = new ArrayList( panelPage.Controls );
				veb.Start();
			}
		#endregion Page Creators
		#endregion Page Creation
		#region Effects
			public PageTransitionEffect PageTransition = PageTransitionEffect.Random;
			public int PageTransitionDuration = 1000;
			protected VisualEffectBase CreatePageTransitionEffects( Control c, PageTransitionEffect eff, int tcDuration, int StepsMax )
			{
				if( PageTransitionEffect.Random == eff )
				{
					// With Random, eff is 8, so Next(8) yields 0 to 7, one of the eight concrete
					// effects.
					eff = (PageTransitionEffect)Stuff.random.Next( (int)eff );
				}
				VisualEffectBase veb = null;
				switch( eff )
				{
					case PageTransitionEffect.ExpandLowerLeftToFill:
						// Each case passes new Size(0, 0), or zero on one axis for the edge
						// effects, along with panelPage.Size and a point at the corner or edge
						// named by the effect.
						veb = new VisualEffectsResize( c, tcDuration, StepsMax, null, new Size( 0, 0 ), panelPage.Size, new Point( 0, panelPage.Height), new Point( 0, 0 ), DockStyle.Fill );
						break;
					case PageTransitionEffect.ExpandLowerRightToFill:
						veb = new VisualEffectsResize( c, tcDuration, StepsMax, null, new Size( 0, 0 ), panelPage.Size, new Point( panelPage.Width, panelPage.Height), new Point( 0, 0 ), DockStyle.Fill );
						break;
					case PageTransitionEffect.ExpandUpperLeftToFill:
						veb = new VisualEffectsResize( c, tcDuration, StepsMax, null, new Size( 0, 0 ), panelPage.Size, new Point( 0, 0), new Point( 0, 0 ), DockStyle.Fill );
						break;
					case PageTransitionEffect.ExpandUpperRightToFill:
						veb = new VisualEffectsResize( c, tcDuration, StepsMax, null, new Size( 0, 0 ), panelPage.Size, new Point( panelPage.Width, 0), new Point( 0, 0 ), DockStyle.Fill );
						break;

					case PageTransitionEffect.ExpandLeftToFill:
						veb = new VisualEffectsResize( c, tcDuration, StepsMax, null, new Size( 0, panelPage.Height ), panelPage.Size, new Point( 0, 0), new Point( 0, 0 ), DockStyle.Fill );
						break;
					case PageTransitionEffect.ExpandRightToFill:
						veb = new VisualEffectsResize( c, tcDuration, StepsMax, null, new Size( 0, panelPage.Height ), panelPage.Size, new Point( panelPage.Width, 0), new Point( 0, 0 ), DockStyle.Fill );
						break;
					case PageTransitionEffect.ExpandTopToFill:
						veb = new VisualEffectsResize( c, tcDuration, StepsMax, null, new Size( panelPage.Width, 0), panelPage.Size, new Point( 0, 0), new Point( 0, 0 ), DockStyle.Fill );
						break;
					case PageTransitionEffect.ExpandBottomToFill:
						veb = new VisualEffectsResize( c, tcDuration, StepsMax, null, new Size( panelPage.Width, 0), panelPage.Size, new Point( 0, panelPage.Height), new Point( 0, 0 ), DockStyle.Fill );
						break;
					default:
						throw new Exception( String.Format( "Unrecognized page transition = {0}", eff ) );
				}
				return veb;
			}
			protected override VisualEffectBase CreatePageTransitionEffects( Control c )
			{
				return CreatePageTransitionEffects( c, PageTransition, PageTransitionDuration, 30 );
			}
		#endregion Effects

		#region Assembly
			protected virtual Control AssembleControls( Control Bar, Control Page )
			{
				Panel p = new Panel();
				p.BackColor = Color.Transparent;
				// The page is added before the bar, so under WinForms docking the Top bar claims
				// its strip and the Fill page takes the remaining area.
				Page.Dock = DockStyle.Fill;
				p.Controls.Add( Page );
				Bar.Dock = DockStyle.Top;
				p.Controls.Add( Bar );
					
				return p;
			} 
			public override Control GetControl()
			{
				panelPage = new Panel();
				Control ctlbar = base.GetControl();
				Control ctlpage = panelPage;
				return AssembleControls( ctlbar, ctlpage );
			}
		#endregion Assembly
	}
}
