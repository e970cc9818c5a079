using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// The dialog a WizardBasePage is run in; nothing creates one.
	/// </summary>
	public class Wizard : Form
	{
	}
}
