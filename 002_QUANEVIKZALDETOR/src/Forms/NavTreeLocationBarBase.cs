/*
 * Keeps a browser-like history of visited tree nodes, with Index pointing at the current one, and
 * calls the overridable Render after every move.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	public abstract class NavTreeLocationBarBase : INavTreeLocationBar
	{
		#region INavTreeLocationBar
		public abstract Control GetControl();
		#endregion

		protected readonly ArrayList History = new ArrayList();
		protected int Index = -1;

		#region Ctor
		public NavTreeLocationBarBase()
		{
		}
		#endregion Ctor

		#region Render

		public TreeNode Current
		{
			get{ return Index<0 ? null : (TreeNode)History[Index]; }
		}

		protected IList GetRootToCurrentPath()
		{
			TreeNode tn = Current;
			if( null == tn )
			{
				return Stuff.Ks.listEmpty;
			}

			ArrayList al = new ArrayList();

			do
			{
				// Inserting at the front puts the root first and the current node last.
				al.Insert( 0, tn );
				tn = tn.Parent;
			}while( null != tn );

			return al;
		}

		public void Navigate( TreeNode tn, bool CallTreeSelectNode )
		{
			// Navigating after going back drops the forward entries: History [A, B, C] at Index 0
			// becomes [A], then [A, D] at Index 1.
			if( ( Index < History.Count-1 ) && ( Index > -1 )  )
			{
				History.RemoveRange( Index+1, History.Count - Index - 1 );
			}
			History.Add( tn );
			Index = History.Count-1;
			Render();
			if( CallTreeSelectNode )
			{
				tn.TreeView.SelectedNode = tn;
			}
		}

		public bool HistoryCanGo( int delta )
		{
			int n = Index + delta;
			return ( ( n >= 0 ) && ( n < History.Count) );
		}

		public void HistoryGo( int delta )
		{
			// Index is not range-checked here; HistoryCanGo tests the same delta.
			Index += delta;
			Render();
		}

		protected virtual void Render(){}
		#endregion

		#region Effects
		protected virtual VisualEffectBase CreatePageTransitionEffects( Control c )
		{
            return new VisualEffectNone(c, 0, null);
		}
		#endregion

	}
}
