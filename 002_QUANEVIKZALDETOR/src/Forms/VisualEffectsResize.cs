/*
 * Slides and grows a control from a start position and size to a stop position and size. The
 * constructor puts the control at its start state, Step moves it part of the way, and CompleteNow
 * snaps it to its final state.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class VisualEffectsResize : VisualEffectBase
	{
		private readonly Size sStart;
		private readonly Size sStop;
		private readonly Point pStart;
		private readonly Point pStop;
		private readonly DockStyle dStop;

		public VisualEffectsResize(
			System.Windows.Forms.Control c
			, int tcDuration
			, int StepsMax
			, VisualEffectEventHandler ehEffectComplete
			, System.Drawing.Size sStart
			, System.Drawing.Size sStop
			, System.Drawing.Point pStart
			, System.Drawing.Point pStop
			, DockStyle dStop)
			: base(
				c
				, tcDuration
				, StepsMax
				, ehEffectComplete)
		{
			this.sStart = sStart;
			this.sStop = sStop;
			this.pStart = pStart;
			this.pStop = pStop;
			this.dStop = dStop;

			// Docking is turned off first so the control's Location and Size can be set by hand;
			// the final dock style is restored in CompleteNow.
			c.Dock = DockStyle.None;
			c.Location = pStart;
			c.Size = sStart;
			c.BringToFront();
		}

		protected override void CompleteNow()
		{   // This must initiate the change
			base.CompleteNow();

			// Dock is set after Location and Size, so the given dock style can override the stop
			// bounds.
			c.Location = pStop;
			c.Size = sStop;
			c.Dock = dStop;
		}

		/// <summary>
		/// Each step covers the remaining distance divided by the estimated steps left. Base Render
		/// always passes at least 1, so the division is safe. Example: X at 10, pStop.X 100, 3
		/// steps left gives dx 30, so X becomes 40. Integer division can leave a gap, which
		/// CompleteNow closes.
		/// </summary>
		protected override void Step(int StepNum, int EstStepsLeft)
		{   // Called on the control's GUI thread
			base.Step(StepNum, EstStepsLeft);

			int dx = (pStop.X - c.Location.X) / EstStepsLeft;
			int dy = (pStop.Y - c.Location.Y) / EstStepsLeft;
			c.Location = new Point(c.Location.X + dx, c.Location.Y + dy);

			dx = (sStop.Width - c.Width) / EstStepsLeft;
			dy = (sStop.Height - c.Height) / EstStepsLeft;
			c.Size = new Size(c.Width + dx, c.Height + dy);
		}
	}
}
