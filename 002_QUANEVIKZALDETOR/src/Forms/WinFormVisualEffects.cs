/*
 * Declares the event signature that carries visual-effect event arguments.
 */
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	#region Delegates
	public delegate void VisualEffectEventHandler(object sender, VisualEffectEventArgs e);
	#endregion	
}
