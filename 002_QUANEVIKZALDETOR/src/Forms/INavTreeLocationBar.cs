/*
 * Declares a location bar that navigates tree nodes, steps a history by signed offsets and exposes
 * its control.
 */
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	#region Interfaces
	public interface INavTreeLocationBar
	{
		void Navigate(TreeNode tn, bool CallTreeSelectNode);
		bool HistoryCanGo(int delta);
		void HistoryGo(int delta);
		TreeNode Current { get; }
		Control GetControl();
	}
	#endregion
}
