using System;
using System.Collections;
using System.Threading;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class VisualEffectEventArgs:EventArgs
	{
		public int StepsTaken;
		public int TimeTaken;
		public System.Windows.Forms.Control c;
	}

	public abstract class VisualEffectBase
	{
		protected readonly System.Windows.Forms.Control c;
		private readonly System.Windows.Forms.Control cForm;

		public readonly ArrayList Children = new ArrayList();
		protected readonly int tcDuration;
		protected readonly int StepsMax;

		public object UserData = null; // You can put whatever you want in here

		private delegate void DelegateStep(int StepNum, int EstStepsLeft);
		public VisualEffectEventHandler EffectComplete;
		private readonly DelegateStep dStep = null;
		private readonly Stuff.DelegateParams0 dCompleteNow = null;

		// MandatorySleep keeps the render thread (well more than 1 if many things are
		// all animating at once) from monopolizing the screen refreshes
		public int MandatorySleep = 0;

		public VisualEffectBase(
			System.Windows.Forms.Control c
			, int tcDuration
			, int StepsMax
			, VisualEffectEventHandler ehEffectComplete)
		{
			this.c = c;
			cForm = GUIStuff.GetForm(c);

			this.tcDuration = tcDuration;
			this.StepsMax = StepsMax;
			if (ehEffectComplete != null)
				EffectComplete += ehEffectComplete;

			dCompleteNow = new Stuff.DelegateParams0(CompleteNowShim);
			dStep = new DelegateStep(StepShim);

			// Example: 1000 ms over 10 steps gives a 25 ms floor between steps, a quarter of the
			// even share.
			MandatorySleep = this.StepsMax > 0 ? this.tcDuration / this.StepsMax / 4 : 0;
		}

		public void Start()
		{   // Begin on a secondary thread
			ThreadPool.QueueUserWorkItem(new WaitCallback(Render));
		}

		protected virtual void Render(object state)
		{   // A secondary thread
			int cMilliprev = -1;

			int cMillicur;
			int cMilliDurationLeft;
			int cMilliStart = Environment.TickCount;
			int StepNum = 0;
			while (true)
			{
				cMillicur = Environment.TickCount;
				cMilliDurationLeft = tcDuration - (cMillicur - cMilliStart);
				// Ends when time runs out or one step before StepsMax; CompleteNow then jumps to
				// the final state, so the last step is never interpolated.
				if (cMillicur > cMilliStart + tcDuration || StepNum >= StepsMax - 1)
				{
					c.Invoke(dCompleteNow);
					break; // Exit the while(true) {}
				}

				// Guestimate the number of steps left in the visual effect, and the
				// amount of time needed to maintain the visual effect's expected
				// completion time
				int EstStepsLeft = StepsMax - StepNum;
				int cMilliSleep = 100; // A guess
				if (StepNum > 0)
				{
					// cMilliprev is the measured length of the previous step and is at least 1, so
					// the division is safe once StepNum > 0.
					EstStepsLeft = Math.Max(1,
						Math.Min(EstStepsLeft,
						cMilliDurationLeft / cMilliprev));
					// Example: 600 ms left, previous step 50 ms, 10 steps left gives 600/10 - 50 =
					// 10 ms sleep.
					cMilliSleep = (cMilliDurationLeft / EstStepsLeft) - cMilliprev;
				}
				cMilliSleep = Math.Max(0, cMilliSleep);

				// Step runs on the control's GUI thread; EstStepsLeft is at least 1 so subclasses
				// can divide by it.
				c.Invoke(dStep, new object[] { StepNum, Math.Max(1, EstStepsLeft) });
				Thread.Sleep(Math.Max(cMilliSleep, MandatorySleep));
				// Clamped to 1 so the next pass never divides by zero.
				cMilliprev = Math.Max(1, Environment.TickCount - cMillicur);

				// Next step
				++StepNum;
			}

			// Completion is raised after CompleteNow, so handlers see the control in its final
			// state.
			VisualEffectEventArgs e = new VisualEffectEventArgs();
			e.TimeTaken = Environment.TickCount - cMilliStart;
			e.StepsTaken = StepNum;
			e.c = c;

			// By using "Invoke" we execute the completion event on the Primary thread
			// NOT a background thread so the code in the event handler doesn't need
			// to be thread safe
			e.c.Invoke(
				new Stuff.DelegateParams1(OnEffectComplete)
				, new object[] { e });
		}

		private void StepShim(int StepNum, int EstStepsLeft)
		{
			// Locks the whole form's painting during a step so moves and resizes appear as one
			// repaint; the finally always unlocks.
			if (cForm != null)
				System.Windows.Forms.Win32.LockWindowUpdate(cForm.Handle);
			try
			{
				Step(StepNum, EstStepsLeft);
			}
			finally
			{   // In a try/finally block so we will release the window everytime.
				if (cForm != null)
					System.Windows.Forms.Win32.LockWindowUpdate(IntPtr.Zero);
			}
		}

		/// <summary>
		/// Children step first, in the same GUI call, so nested effects stay in sync with this one.
		/// </summary>
		protected virtual void Step(int StepNum, int EstStepsLeft)
		{   // If you override this, call base.Step... from your override

			// "this" object is all AT ONCE of these Step 
			// functions
			foreach (VisualEffectBase eff in Children)
				eff.Step(StepNum, EstStepsLeft);
		}

		protected virtual void CompleteNow()
		{   // Go IMMEDIATELY to last step of animation, must be on main control GUI thread
			// If you override this, call base.CompleteNow() on your override

			// "this" object is all AT ONCE of these Step 
			// functions
			foreach (VisualEffectBase eff in Children)
				eff.CompleteNow();
		}

		private void CompleteNowShim()
		{  // Called from OTHER thread
			if (cForm != null)
				System.Windows.Forms.Win32.LockWindowUpdate(cForm.Handle);
			try
			{
				CompleteNow();
			}
			finally
			{   // In a try/finally block so we will release the window everytime.
				if (cForm != null)
					System.Windows.Forms.Win32.LockWindowUpdate(IntPtr.Zero);
			}
		}

		private void OnEffectComplete(object state)
		{
			OnEffectComplete((VisualEffectEventArgs)state);
		}

		protected virtual void OnEffectComplete(VisualEffectEventArgs e)
		{   // Called from THIS thread
			// Handler exceptions are logged and swallowed so the render thread's Invoke does not
			// fail.
			if (EffectComplete != null)
			{
				try
				{
					EffectComplete(this, e);
				}
				catch (System.Exception ex)
				{
					DebugMessages.WriteException(ex);
				}
			}
		}
	}
}
