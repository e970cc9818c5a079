using System;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// XButton's construction (tooltip, spacing and behaviour defaults) and the measuring of its
	/// text.
	/// </summary>
	public partial class XButton
	{
		private System.ComponentModel.Container components;

		/// <summary>
		/// With the defaults a 16x16 image and "&amp;Go" in the standard font come to 51x26.
		/// </summary>
		public XButton()
		{
			components = new System.ComponentModel.Container();
			toolTip = new System.Windows.Forms.ToolTip(components);
			MouseOverSound = "";
			BSpace = 3;
			HSpace = 4;
			VSpace = 2;
			MouseEffects = true;
			UseTextHelper = true;
			AutoSize_p = true;
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
			BackColorHovering = BackColorPressed = BackColorPressing = BackColor;
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Measured the way CustomPaint draws the text, and kept until ResetCachedTextSize.
		/// </summary>
		public Size GetTextSize(Graphics g)
		{
			if(TextSize_p.IsEmpty && Text.Length > 0) {
				if(UseTextHelper)
					TextSize_p = System.Windows.Forms.Win32.TextHelper.GetTextSize(g, Text, Font);
				else
					TextSize_p = Size.Ceiling(g.MeasureString(Text, Font));
			}
			return TextSize_p;
		}

		/// <summary>
		/// Drops the measured text size after a text or font change and resizes the button to fit.
		/// </summary>
		public void ResetCachedTextSize()
		{
			TextSize_p = Size.Empty;
			ReCalc = true;
			AutoResize();
		}
	}
}
