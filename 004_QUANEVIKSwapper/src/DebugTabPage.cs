/*
 * Decodes pasted bytes into descriptors for debugging, and offers buttons that show the servent
 * manager's state and force a garbage collection. buttonGo_Click reads the text box, turns it into
 * bytes as hex or through NetmonText2Buf depending on the radio buttons, then walks the bytes as
 * header-then-payload pairs. It writes each decoded part to a popup. Reads and writes of the text
 * box are bracketed by m.WaitOne and m.ReleaseMutex.
 */
using System;
using System.Windows.Forms;
using System.Text;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent;

namespace QUANEVIK.Swapper
{
	public class DebugTabPage : TabPageBase
	{
		private JBT.Forms.GoButton buttonGo;
		private JBT.Forms.XButton buttonClear;
		private System.Windows.Forms.TextBox textBoxInput;
		private JBT.Forms.XButton buttonServentInfo;
		private System.Windows.Forms.RadioButton radioButtonNetmon;
		private System.Windows.Forms.RadioButton radioButtonHex;
		private JBT.Forms.XButton buttonGC;
		private JBT.Forms.ControlBar controlBar1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DebugTabPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// These images are set after InitializeComponent because the designer code sets both
			// button images to null.
			buttonClear.Image = Images.Clear;
			buttonServentInfo.Image = Images.Info;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		protected void buttonServentInfo_Click(object sender, EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);

			JBT.Forms.TextPopup.Create((Form)App.Instance(), "Servent Info", 
				App.Instance().serventManager.ToString(true), 
				true, true);
		}

		protected void buttonClear_Click(object sender, EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);
			
			// buttonGo_Click reads the text under the same WaitOne/ReleaseMutex pair.
			m.WaitOne();
			textBoxInput.Text = "";
			m.ReleaseMutex();
		}

		protected void buttonGo_Click(object sender, EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);

			StringBuilder output = new StringBuilder();

			m.WaitOne();
			string sText = textBoxInput.Text;
			m.ReleaseMutex();

			byte[] buf;
			if(radioButtonNetmon.Checked)
				buf = JBT.Raw.NetmonText2Buf(sText);
			else
			{
				// In hex mode, spaces, tabs and line breaks are removed so that a wrapped, grouped
				// dump parses as one hex run. Netmon text is passed on unchanged.
				sText = sText.Replace(" ", "")
								.Replace("\r", "")
								.Replace("\t", "")
								.Replace("\n", "");

				buf = JBT.Raw.HexString2Buf(sText);
			}

			byte[] temp = new byte[DescriptorHeader.SpecLength];
			int offset = 0;
			try
			{
				// Each pass consumes one header and its payload. For example, a buffer of
				// SpecLength + 10 bytes whose header announces a 4-byte payload decodes once and
				// leaves offset at SpecLength + 4. The 6 bytes that remain are fewer than a
				// header, so they are silently ignored.
				while(buf.Length - offset >= DescriptorHeader.SpecLength)
				{
					Array.Copy(buf, offset, temp, 0, temp.Length);
					offset += temp.Length;

					DescriptorHeader header = new DescriptorHeader(temp, true);
					output.AppendFormat("{0}\n", header.ToString());
					output.AppendFormat("{0}\n", JBT.Raw.Buf2HexString(header.GetRawData()));

					// If a header announces a 20-byte payload but only 5 bytes follow it, this
					// reports "Missing 15 bytes" and stops.
					if(offset + header.PayloadLength > buf.Length)
					{
						output.AppendFormat("Not enough data for payload.  Missing {0} bytes\n", 
							header.PayloadLength - (buf.Length - offset));

						break;
					}

					byte[] buf2 = new byte[header.PayloadLength];
					Array.Copy(buf, offset, buf2, 0, buf2.Length);
					offset += header.PayloadLength;	
					
					Payload payload = Payload.Construct(header, buf2);
					output.AppendFormat("{0}\n", payload.ToString());
					output.AppendFormat("{0}\n", JBT.Raw.Buf2HexString(payload.GetRawData()));
					output.AppendFormat("{0}\n", JBT.Raw.Buf2ASCIIString(payload.GetRawData()));
					output.Append("--------------------------\n");
				}
			}
			catch(Exception ex)
			{
				// A decode failure is appended after whatever was already decoded, and the popup
				// still opens.
				output.Append(ex.ToString());
			}

			JBT.Forms.TextPopup.Create((Form)App.Instance(), "Debug Info", 
				output.ToString(), 
				true, true);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DebugTabPage));
			this.textBoxInput = new System.Windows.Forms.TextBox();
			this.buttonGo = new QUANEVIK.ZALDETOR.Forms.GoButton();
			this.buttonClear = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.buttonServentInfo = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.radioButtonNetmon = new System.Windows.Forms.RadioButton();
			this.radioButtonHex = new System.Windows.Forms.RadioButton();
			this.buttonGC = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.controlBar1 = new QUANEVIK.ZALDETOR.Forms.ControlBar();
			this.controlBar1.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBoxInput
			// 
			this.textBoxInput.AcceptsReturn = true;
			this.textBoxInput.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxInput.Font = new System.Drawing.Font("Courier New", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.textBoxInput.Location = new System.Drawing.Point(0, 32);
			this.textBoxInput.Multiline = true;
			this.textBoxInput.Name = "textBoxInput";
			this.textBoxInput.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxInput.Size = new System.Drawing.Size(782, 514);
			this.textBoxInput.TabIndex = 100;
			this.textBoxInput.Text = "";
			// 
			// buttonGo
			// 
			this.buttonGo.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonGo.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonGo.Image = ((System.Drawing.Bitmap)(resources.GetObject("buttonGo.Image")));
			this.buttonGo.ImageM = null;
			this.buttonGo.ImageP = null;
			this.buttonGo.ImagePM = null;
			this.buttonGo.Location = new System.Drawing.Point(88, 8);
			this.buttonGo.Name = "buttonGo";
			this.buttonGo.Pressed = false;
			this.buttonGo.Size = new System.Drawing.Size(51, 26);
			this.buttonGo.TabIndex = 1;
			this.buttonGo.Text = "&Go";
			this.buttonGo.ToolTipText = null;
			this.buttonGo.Click += new System.EventHandler(this.buttonGo_Click);
			// 
			// buttonClear
			// 
			this.buttonClear.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonClear.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonClear.Image = null;
			this.buttonClear.ImageM = null;
			this.buttonClear.ImageP = null;
			this.buttonClear.ImagePM = null;
			this.buttonClear.Location = new System.Drawing.Point(0, 8);
			this.buttonClear.Name = "buttonClear";
			this.buttonClear.Pressed = false;
			this.buttonClear.Size = new System.Drawing.Size(40, 23);
			this.buttonClear.TabIndex = 0;
			this.buttonClear.Text = "&Clear";
			this.buttonClear.ToolTipText = null;
			this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
			// 
			// buttonServentInfo
			// 
			this.buttonServentInfo.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonServentInfo.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonServentInfo.Image = null;
			this.buttonServentInfo.ImageM = null;
			this.buttonServentInfo.ImageP = null;
			this.buttonServentInfo.ImagePM = null;
			this.buttonServentInfo.Location = new System.Drawing.Point(176, 8);
			this.buttonServentInfo.Name = "buttonServentInfo";
			this.buttonServentInfo.Pressed = false;
			this.buttonServentInfo.Size = new System.Drawing.Size(74, 23);
			this.buttonServentInfo.TabIndex = 3;
			this.buttonServentInfo.Text = "Servent &Info";
			this.buttonServentInfo.ToolTipText = null;
			this.buttonServentInfo.Click += new System.EventHandler(this.buttonServentInfo_Click);
			// 
			// radioButtonNetmon
			// 
			this.radioButtonNetmon.Location = new System.Drawing.Point(376, 12);
			this.radioButtonNetmon.Name = "radioButtonNetmon";
			this.radioButtonNetmon.Size = new System.Drawing.Size(112, 16);
			this.radioButtonNetmon.TabIndex = 10;
			this.radioButtonNetmon.Text = "MS &Netmon";
			// 
			// radioButtonHex
			// 
			this.radioButtonHex.Checked = true;
			this.radioButtonHex.Location = new System.Drawing.Point(476, 12);
			this.radioButtonHex.Name = "radioButtonHex";
			this.radioButtonHex.Size = new System.Drawing.Size(144, 16);
			this.radioButtonHex.TabIndex = 11;
			this.radioButtonHex.TabStop = true;
			this.radioButtonHex.Text = "He&x String";
			// 
			// buttonGC
			// 
			this.buttonGC.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonGC.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonGC.Image = null;
			this.buttonGC.ImageM = null;
			this.buttonGC.ImageP = null;
			this.buttonGC.ImagePM = null;
			this.buttonGC.Location = new System.Drawing.Point(280, 8);
			this.buttonGC.Name = "buttonGC";
			this.buttonGC.Pressed = false;
			this.buttonGC.Size = new System.Drawing.Size(56, 23);
			this.buttonGC.TabIndex = 4;
			this.buttonGC.Text = "GC&ollect";
			this.buttonGC.ToolTipText = null;
			this.buttonGC.Click += new System.EventHandler(this.buttonGC_Click);
			// 
			// controlBar1
			// 
			this.controlBar1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.buttonGC,
																					  this.radioButtonHex,
																					  this.radioButtonNetmon,
																					  this.buttonServentInfo,
																					  this.buttonGo,
																					  this.buttonClear});
			this.controlBar1.Dock = System.Windows.Forms.DockStyle.Top;
			this.controlBar1.Name = "controlBar1";
			this.controlBar1.Size = new System.Drawing.Size(782, 32);
			this.controlBar1.TabIndex = 12;
			// 
			// DebugTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.textBoxInput,
																		  this.controlBar1});
			this.Name = "DebugTabPage";
			this.Size = new System.Drawing.Size(782, 546);
			this.controlBar1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonGC_Click(object sender, EventArgs e)
		{
			GC.Collect();
		}
	}
}
