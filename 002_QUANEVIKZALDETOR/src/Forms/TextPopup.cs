/*
 * Shows text in a resizable, non-modal window filled by one multiline TextBox with scroll bars;
 * colors and opacity come from the static Vs defaults, and Create attaches the window to an owner
 * form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace QUANEVIK.ZALDETOR.Forms
	{
	public class TextPopup : System.Windows.Forms.Form
		{
		/// <summary>
		/// Static settings read by each TextPopup constructor, so changing them affects only
		/// windows created afterwards.
		/// </summary>
		public class Vs
			{
			/// <summary>
			/// Color of the TextBox's background.
			/// </summary>
			public static Color		BackColor	= System.Drawing.SystemColors.Window;
			/// <summary>
			/// Sets the opacity of the pop up window.
			/// </summary>
			/// <value>Sholud be a value between 0.0 and 1.0</value>
			public static double	Opacity		= 1.0;
			}

		/// <summary>
		/// Uses f's icon, registers the popup as owned by f and shows it without blocking; f must
		/// not be null because f.Icon is read first.
		/// </summary>
		public static Form Create(Form f, string title, string text, bool ReadOnly, bool FixedFont)
			{
			Form tp = new TextPopup(f.Icon, title, text, ReadOnly, FixedFont);
			f.AddOwnedForm(tp);
			tp.Show();
			return tp;
			}

		#region Form Designer Variables
		private System.Windows.Forms.TextBox textBox1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		#endregion
		#region Constructor
		public TextPopup(System.Drawing.Icon icon, string title, string text, bool ReadOnly, bool FixedFont)
			{
			InitializeComponent();
			this.Opacity = Vs.Opacity;
			if (null != icon)
			{
				this.Icon = icon;
			}
			Text = title;
			this.textBox1.BackColor = Vs.BackColor;
			this.textBox1.ReadOnly = ReadOnly;
			this.textBox1.Text = Stuff.N2RN(text);
			if (FixedFont)
				{
				// Set so that Enter types a new line into the text instead of being passed to the
				// form.
				this.textBox1.AcceptsReturn = true;
				this.textBox1.Font = new Font("Courier New", 7.8F, FontStyle.Regular, GraphicsUnit.Point, ((System.Byte)(0)));
				}
			}
		#endregion
		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
			{
			if( disposing )
				{
				if (components != null) 
					{
					components.Dispose();
					}
				}
			base.Dispose( disposing );
			}
		private void InitializeComponent()
			{
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBox1.Size = new System.Drawing.Size(592, 366);
			this.textBox1.TabIndex = 0;
			this.textBox1.Text = "";
			// 
			// TextPopup
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(592, 366);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.textBox1});
			this.Name = "TextPopup";
			this.Text = "TextPopup";
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
			}
		#endregion
		}
	}
