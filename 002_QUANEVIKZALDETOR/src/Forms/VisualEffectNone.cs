namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// StepsMax is 0, so Render completes on its first pass, after the whole duration is spent on
	/// the render thread.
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

		protected override void Render(object state)
		{   // A secondary thread, so the GUI stays free while the duration passes
			if (tcDuration > 0)
				System.Threading.Thread.Sleep(tcDuration);
			base.Render(state);
		}
	}
}
