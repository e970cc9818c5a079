/*
 * A panel that can paint its background as a linear gradient from BackColor to BackColor2, in the
 * direction set by BackLinearGradientMode. It does this when UseBackColorGradient is on and no
 * BackgroundImage is set; otherwise it paints as a normal panel. Setting any of the three
 * properties repaints the panel.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class Panel2 : System.Windows.Forms.Panel
	{
		#region Members

		Color BackColor2_p = SystemColors.Control;
		bool UseBackColorGradient_p = false;
		LinearGradientMode BackLinearGradientMode_p = LinearGradientMode.Horizontal;
		private System.ComponentModel.Container components = null;

		#endregion

		#region Construction

		public Panel2()
		{
			// UserPaint with AllPaintingInWmPaint makes the control paint its background inside
			// the paint message rather than in a separate erase step. Double buffering is turned
			// off.
			SetStyle( ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true ); 
			SetStyle( ControlStyles.DoubleBuffer, false ); 
			InitializeComponent();
		}

		#endregion

		#region Properties

		[Browsable(true)]
		[Category("Appearance")]
		public Color BackColor2 
		{
			get
			{
				return BackColor2_p;
			}
			set
			{
				BackColor2_p = value;
				Invalidate();
			}
		}

		[Browsable(true)]
		[Category("Appearance")]
		[DefaultValue(false)]
		public bool UseBackColorGradient 
		{
			get
			{
				return UseBackColorGradient_p;
			}
			set
			{
				UseBackColorGradient_p = value;
				Invalidate();
			}
		}

		[Browsable(true)]
		[Category("Appearance")]
		[DefaultValue(LinearGradientMode.Horizontal)]
		public LinearGradientMode BackLinearGradientMode 
		{
			get
			{
				return BackLinearGradientMode_p;
			}
			set
			{
				BackLinearGradientMode_p = value;
				Invalidate();
			}
		}

		#endregion
		#region Overrides
		#region OnPaintBackground
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// A zero width or height leaves nothing to fill, so painting stops here.
			if( Width * Height == 0 )
				return;
			if( BackgroundImage == null && UseBackColorGradient )
			{
				// The gradient spans the whole control from its top-left corner. For Horizontal,
				// the left edge is BackColor and the right edge is BackColor2.
				Rectangle rBackground = new Rectangle( new Point( 0, 0 ), Size );

				LinearGradientBrush lgb = new LinearGradientBrush( rBackground, BackColor, BackColor2, BackLinearGradientMode );

				pevent.Graphics.FillRectangle( lgb, rBackground );
                return;
			}
            base.OnPaintBackground(pevent);
		}
		#endregion

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
