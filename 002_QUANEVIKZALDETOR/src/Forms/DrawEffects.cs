/*
 * Holds drawing settings for one owner-drawn item, plus a delegate through which handlers adjust
 * them by ref. Init copies font and colors from the DrawItemEventArgs, and each brush property
 * asks GUIStuff.Brushes for a solid brush on every access.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class DrawEffects
	{
		public delegate void GetDrawEffectsHandler(object sender, DrawItemEventArgs e, ref DrawEffects de);
		public Color ForeColor;
		public Color BackColor;
		public Font Font;
		public Image Image;

		public Brush ForeBrush
		{
			get 
			{
				return GUIStuff.Brushes.SolidFromColor(ForeColor);
			}
		}
		public Brush BackBrush
		{
			get 
			{
				return GUIStuff.Brushes.SolidFromColor(BackColor);
			}
		}
		public Border3DStyle BorderStyle = default(Border3DStyle);

		public DrawEffects()
		{
		}

		/// <summary>
		/// Image and BorderStyle are left unchanged.
		/// </summary>
		public void Init(DrawItemEventArgs e)
		{
			
			Font = e.Font;
			ForeColor = e.ForeColor;
			BackColor = e.BackColor;
		}
	}
}
