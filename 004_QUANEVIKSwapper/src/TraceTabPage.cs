using System;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// Trace tab (DEV): a log of internal states, the program's Trace output appended to a text
	/// box by a TraceListenerTextBox.
	/// </summary>
	public class TraceTabPage : TabPageBase
	{
		private System.Windows.Forms.TextBox textBoxTrace;
		private Listener tl;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TraceTabPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			tl=new Listener(textBoxTrace);
			GUIPaused=false;

			textBoxTrace.ContextMenu=new ContextMenu();
			textBoxTrace.ContextMenu.Popup+=new EventHandler(contextMenu_Popup);
		}

		/// <summary>
		/// Rebuilt on every popup, as the listing pages rebuild theirs, so Pause shows the current state.
		/// </summary>
		void contextMenu_Popup(object sender, EventArgs e)
		{
			textBoxTrace.ContextMenu.MenuItems.Clear();
			textBoxTrace.ContextMenu.MenuItems.Add(ContextMenuHelpers.CreateItem("Pause",this,"GUIPaused",Images.Pause));
		}

		/// <summary>
		/// Trace lines come from every thread; each is appended on the text box's own thread.
		/// </summary>
		class Listener : TraceListenerTextBox
		{
			public Listener(TextBox textBox) : base(textBox, true)
			{
			}

			public override void Write(string msg)
			{
				if (textBox.InvokeRequired)
				{
					// BeginInvoke keeps the order of the lines and never blocks the writer; a
					// line that cannot be posted is lost, as the base class loses failed ones.
					try
					{
						textBox.BeginInvoke(new Stuff.DelegateParams1(Write2), new object[] {msg});
					}
					catch (Exception) {}
				}
				else
				{
					base.Write(msg);
				}
			}

			void Write2(object msg)
			{
				base.Write((string)msg);
			}
		}

		/// <summary>
		/// While paused the listener is out of Trace.Listeners, so nothing is appended.
		/// </summary>
		public bool GUIPaused
		{
			get
			{
				return tl.Pause;
			}
			set
			{
				// Pause adds the listener again on every false, so it is set only on a change.
				if (value!=tl.Pause)
					tl.Pause=value;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				GUIPaused=true;
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.textBoxTrace = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// textBoxTrace
			// 
			this.textBoxTrace.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxTrace.Font = new System.Drawing.Font("Courier New", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.textBoxTrace.MaxLength = 0;
			this.textBoxTrace.Multiline = true;
			this.textBoxTrace.Name = "textBoxTrace";
			this.textBoxTrace.ReadOnly = true;
			this.textBoxTrace.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxTrace.Size = new System.Drawing.Size(782, 546);
			this.textBoxTrace.TabIndex = 0;
			this.textBoxTrace.Text = "";
			this.textBoxTrace.WordWrap = false;
			// 
			// TraceTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.textBoxTrace});
			this.Name = "TraceTabPage";
			this.Size = new System.Drawing.Size(782, 546);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
