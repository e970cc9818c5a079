/*
 * Fills in the application-specific hooks of the base Starter. They show the splash screen in its
 * own message loop, run the App singleton as the main form, and save any command-line arguments to
 * the registry. On quit they shut the App down, and after a fatal error they ask the user whether
 * to upload the error logs. When these hooks are called is decided by the base class.
 */
namespace QUANEVIK.Swapper {
	using System;
	using System.Collections;
	using System.Diagnostics;
	using System.Windows.Forms;
	using Microsoft.Win32;

	using QUANEVIK.ZALDETOR;
	using QUANEVIK.ZALDETOR.Forms;
	using QUANEVIK.Servent;

	public class Starter : QUANEVIK.ZALDETOR.Starter {
		/// <summary>
		/// Created with the Starter, so it already exists before MakeASplash starts a message loop
		/// for it, and LoadMessage can be set on it.
		/// </summary>
		public Splash SplashScreen = new Splash();

		protected override void MakeASplash(object state) {
			base.MakeASplash(state);
			// Blocks this thread until the splash form closes.
			Application.Run(this.SplashScreen);
		}

		protected override void Quit() {
			base.Quit();
			App.Instance().Quit();
			// Off the UI thread this is the unhandled-exception handler, and the runtime ends the
			// process when it returns: wait for Quit2 to save the settings and end it instead.
			if (App.Instance().InvokeRequired)
				System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
		}

		protected override void RunApp() {
			App app = App.Instance();
			// Blocks until the App form closes, which ends the main loop.
			Application.Run(app);
		}

		protected override void ProcessArgs() {
			base.ProcessArgs();

			// With no arguments, nothing is written to the registry.
			if (this.args.Length > 0) {
				RegistryKey rkey = null;

				try {
					rkey = Registry.CurrentUser.CreateSubKey(App.CommandLineArgRegistryKeyName);

					string line = Format.List(this.args," ");
					// The value name is the process id plus the tick count, for example
					// "1234.56789". A second process, or a later call, writes a new value instead
					// of overwriting an earlier one. The data is the arguments joined with spaces.
					rkey.SetValue(String.Format("{0}.{1}",Process.GetCurrentProcess().Id,Environment.TickCount),line);

					DebugMessages.WriteFormat("MAIN: Wrote command line arg string[{0}]",line);
				} catch (Exception ex) {
					DebugMessages.WriteException(ex);
				}

				// The key is closed outside the try block, so it is still closed when SetValue
				// throws after CreateSubKey succeeded.
				if (rkey != null) {
					rkey.Close();
				}
			}
		}

		protected override void NotifyUserOfFatalError(Exception ex, string Msg) {
			// Answering No ends the handler with nothing sent.
			DialogResult result = MessageBox.Show(null,String.Format("This application just experienced a fatal error.:\nWould you like to upload your errors to the publisher?"),"Fatal Error",MessageBoxButtons.YesNo,MessageBoxIcon.Error);
			if (DialogResult.Yes == result) {
				ReportErrors mailit = new ReportErrors();
				System.Web.Mail.MailMessage msg_s = new System.Web.Mail.MailMessage();
				// Uses the entry assembly name when no App exists yet. Otherwise it uses the App's
				// UserAgent, and either one is then given an "ERROR: " prefix.
				msg_s.Subject = System.Reflection.Assembly.GetEntryAssembly().FullName;
				if (App.InstanceCreated) {
					msg_s.Subject = App.Instance().UserAgent;
				}
				msg_s.Subject = "ERROR: "+msg_s.Subject;
				msg_s.Body = DebugMessages.AppInfo(true,new DictionaryEntry("Exception",ex.ToString()));
				msg_s.To = "errors@vendor.example";
				msg_s.From = msg_s.To;

				// Every debug log file is attached.
				foreach (string log_file in DebugMessages.log.GetFileNames()) {
					msg_s.Attachments.Add(new System.Web.Mail.MailAttachment(log_file));
				}
				{
					IAsyncResult async = mailit.Begin(msg_s,"http://www.vendor.example/mailman.aspx","logs.zip",true);
					// Waits for the upload to finish before calling End, which keeps the result
					// dialog from appearing too early.
					async.AsyncWaitHandle.WaitOne();
					{
						string message;
						try {
							// Any exception thrown here selects the apology text instead of the
							// thank-you text.
							mailit.End(async);
							message = "Thank you for uploading your logs.\nWe will analyze them \nand attempt to prepare a fix for a future release";
						} catch (Exception ex2) {
							DebugMessages.WriteException(ex2);
							message = "Unfortunately, the application is in a state where your logs could not be sent\nThank your for trying to help.";
						}

						MessageBox.Show(null,message,"Upload Errors Complete");
					}
				}
			}
		}
	}
}
