using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Dialog that takes the user through WizardBasePage pages in turn with Back, Next and Finish.
	/// Each page is Run when shown and told LeavePage when left; Finish calls Finished on every
	/// page. The pages share the Hashtable ht.
	/// </summary>
	public class Wizard : Form
	{
		public readonly Hashtable ht = new Hashtable();
		protected readonly IList Pages;
		protected int iPage = -1;
		private readonly Panel panelPage = new Panel();
		private readonly Button buttonBack = new Button();
		private readonly Button buttonNext = new Button();
		private readonly Button buttonFinish = new Button();
		private readonly Button buttonCancel = new Button();

		public Wizard(string Title, IList Pages)
		{
			this.Pages = Pages;
			Text = Title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ClientSize = new Size(592, 384 + 40);

			panelPage.Bounds = new Rectangle(0, 0, 592, 384);
			Button[] buttons = { buttonBack, buttonNext, buttonFinish, buttonCancel };
			string[] texts = { "< &Back", "&Next >", "&Finish", "Cancel" };
			for (int i = 0; i < buttons.Length; i++)
			{
				buttons[i].Text = texts[i];
				buttons[i].Bounds = new Rectangle(592 - (buttons.Length - i) * 88, 384 + 8, 80, 24);
				Controls.Add(buttons[i]);
			}
			Controls.Add(panelPage);
			buttonBack.Click += delegate { ShowPage(iPage - 1); };
			buttonNext.Click += delegate { ShowPage(iPage + 1); };
			buttonFinish.Click += delegate { Finish(); };
			buttonCancel.DialogResult = DialogResult.Cancel;
			CancelButton = buttonCancel;

			ShowPage(0);
		}

		protected void ShowPage(int i)
		{
			if (iPage >= 0)
			{
				WizardBasePage pageOld = (WizardBasePage)Pages[iPage];
				pageOld.LeavePage();
				panelPage.Controls.Remove(pageOld);
			}
			iPage = i;
			WizardBasePage page = (WizardBasePage)Pages[i];
			page.Dock = DockStyle.Fill;
			panelPage.Controls.Add(page);
			page.Run(this, ht);
			buttonBack.Enabled = i > 0;
			buttonNext.Enabled = i < Pages.Count - 1;
		}

		protected void Finish()
		{
			((WizardBasePage)Pages[iPage]).LeavePage();
			foreach (WizardBasePage page in Pages)
				page.Finished();
			DialogResult = DialogResult.OK;
		}
	}
}
