/*
 * Location bar that shows the path from the root to the current node as a row of buttons in a
 * ControlBar. Render rebuilds the row on every navigation. Each button keeps its node in Tag, so a
 * click can navigate up to that node.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class NavTreeLocationBarLL : NavTreeLocationBarBase
	{
		#region Variables
			protected ControlBar cb;
		#endregion Variables

		#region Events
			protected EventHandler ehNavClicked;
		#endregion Events

		#region Ctor
			protected readonly TreeView tv;
			public NavTreeLocationBarLL( TreeView tv )
			{
				this.tv = tv;
				cb = new ControlBar();
				ehNavClicked		= new EventHandler( NavClicked );
			}
		#endregion Ctor - Widgets Creation

		#region Render
			public override Control GetControl(){ return cb; }

			protected virtual void NavClicked( object sender, EventArgs e )
			{
				Control c = (Control)sender;
				TreeNode tn = (TreeNode)c.Tag;
				Navigate( tn, true );
			}

			protected override void Render()
			{
				IList al = GetRootToCurrentPath();
				// The bar is rebuilt from scratch on every render; the old buttons are disposed, so
				// their handles and click handlers go away with them.
				while( cb.Controls.Count > 0 ) cb.Controls[0].Dispose();
				ArrayList aCbs = new ArrayList();
				for( int i=0; i<al.Count; i++ )
				{
					TreeNode tn = (TreeNode)al[i];
					Control c;
					// Every button except the last gets a click handler. The last button is the
					// current node, so it has no handler and its pressing effects are turned off.
					if( i < al.Count-1 )
					{
						c = CreateNavNonLeaf( tn, i );
					}
					else
					{
						c = CreateNavLeaf( tn, i );
					}
					PostCreate( c, tn, i );
					aCbs.Add( c );
				}
				cb.AppendRange( (Control[])aCbs.ToArray(typeof(Control)) );

			}

		/// <summary>
		/// Tag carries the node that NavClicked reads. TabIndex is set from the history Index, so
		/// it is the same for every button.
		/// </summary>
		protected virtual void PostCreate( Control c, TreeNode tn, int index ){ c.Tag   = tn; c.TabIndex = Index; }
			private XButton CreateNavButton( TreeNode tn, int index )
			{
				XButton cb = new XButton();
				cb.Text = tn.Text;
				cb.Image	= GUIStuff.ImageFromImageTreeNode( tn );
				cb.AutoSize = true;
				return cb;
			}
			protected virtual Control CreateNavLeaf( TreeNode tn, int index )
			{
				XButton cb = CreateNavButton( tn, index );
				cb.PerformMaxVisiblePressingEffects = false;
				return cb;
			}
			protected virtual Control CreateNavNonLeaf( TreeNode tn, int index )
			{
				XButton cb = CreateNavButton( tn, index );
				cb.Click += ehNavClicked;
				return cb;
			}
		#endregion Render
	}
}
