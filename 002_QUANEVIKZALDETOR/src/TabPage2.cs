using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR
	{
	/// <summary>
	///   A TabPage that corrects the background color.
	/// </summary>
	/// <remarks>
	/// Source: http://support.microsoft.com/default.aspx?scid=kb;en-us;828688&Product=win2000
	///		When you use Microsoft Windows XP tab pages that 
	///		contain controls configured for XP-style themes, 
	///		the background color of the tab page may be incorrect.
	/// </remarks>
	public class TabPage2 : TabPage
		{
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Invalid until the first background paint checks the system; once False, the check is
		/// never run again.
		/// </summary>
		private Ternary FixableEnvironment = Ternary.Invalid;
		public TabPage2() : this("")
			{
			}
		public TabPage2(string text) : base(text)
			{
			InitializeComponent();
			}
		/// <summary>
		///		On Windows XP or later, when a manifest file exists next to
		///		the entry assembly, paints the tab page's background white.
		///	</summary>
		/// <remarks>
		/// Source: http://support.microsoft.com/default.aspx?scid=kb;en-us;828688&Product=win2000
		///	</remarks>
		private void FixManifest()
			{
			// Runs only while the page still has the default Control color, so a color set by the
			// caller is kept and, once White is set, this check stops passing.
			if (Ternary.False != FixableEnvironment && this.BackColor == SystemColors.Control)
				{
				//Check operating system
				FixableEnvironment = Ternary.False;
				OperatingSystem os = Environment.OSVersion;
				Version v = os.Version;
				// Version 5.1 is Windows XP, so 5.1 and up and every later major version qualify.
				if (v.Major == 5 && v.Minor >= 1 || v.Major > 5)
					{
					FixableEnvironment = (File.Exists(String.Format("{0}.manifest", Assembly.GetEntryAssembly().Location))) ? Ternary.True : Ternary.NA;
					}

				if (Ternary.True == FixableEnvironment)
					{
					this.BackColor = Color.White;
					}
				}
			}
		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs pevent)
			{
			//Windows XP Application Test
			//Source:http://support.microsoft.com/default.aspx?scid=kb;en-us;828688&Product=win2000
			FixManifest();
			// The fix runs first so this same paint already uses the new color.
			base.OnPaintBackground(pevent);
			}
		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
			{
			if (disposing && (components != null) )
				{
				components.Dispose();
				}
			base.Dispose(disposing);
			}
		private void InitializeComponent()
			{
			components = new System.ComponentModel.Container();
			}
		#endregion
		}
	}
