namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// StepsMax is 0, so Render completes on its first pass and the whole duration is spent in
	/// CompleteNow.
	/// </summary>
	public class VisualEffectNone : VisualEffectBase
	{
		public VisualEffectNone(
			System.Windows.Forms.Control c
			, int tcDuration
			, VisualEffectEventHandler ehEffectComplete)
			: base(
				c
				, tcDuration
				, 0
				, ehEffectComplete)
		{
		}

		protected override void CompleteNow()
		{   // This must initiate the change
			base.CompleteNow();

			// This sleep runs on the GUI thread with window updates locked, blocking the UI for
			// tcDuration.
			if (tcDuration > 0)
				System.Threading.Thread.Sleep(tcDuration);
		}
	}
}
