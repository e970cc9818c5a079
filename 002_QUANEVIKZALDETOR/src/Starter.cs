using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using System.IO;

namespace QUANEVIK.ZALDETOR {

	///<summary>An object to embody the standard starting of a Windows application</summary>
	///<remarks>
	///The standard starting is:
	///    process switches
	///    create folders, log file if appropriate
	///    check for only instance
	///    start something
	///</remarks>
	public abstract class Starter {

		///<summary>Hold the remaining, unprocessed command line params</summary>
		public string[] args;

		///<summary>The key to be used in building a unique folder path</summary>
		public string AppKey;

		///<summary>... application-specific...</summary>
		protected abstract void RunApp();

		///<summary>A non-abstract version</summary>
		protected virtual void Quit() {}

		//Hashtable of switches
		public Hashtable Switches = new Hashtable();

		///<summary>Default to true, one instance per user</summary>
		public bool SingleInstance = true;

		/// <summary>
		/// The log is flushed and closed before the dialog is shown, so the error record is on disk
		/// even if the process ends while the dialog is open.
		/// </summary>
		protected virtual void EHWorker(Exception ex, string Msg) {
			DebugMessages.WriteException(ex, Msg);
			if (DebugMessages.log != null) {
				DebugMessages.log.Flush();
				DebugMessages.log.Close();
			}

			// A failure while notifying the user is only logged, so Quit always runs.
			try {
				this.NotifyUserOfFatalError(ex, Msg);
			}
			catch (Exception ex2) {
				DebugMessages.WriteException(ex2);
			}
			Quit();
		}

		///<summary>Create and register exception handlers</summary>
		public Starter() {
			// The handlers are registered in the constructor, before Main runs, so errors thrown
			// during setup are also caught.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UEEH);
			Application.ThreadException += new ThreadExceptionEventHandler(AUTE);
		}

		///<summary>Derived class can override to do special handling, but do NOT call base</summary>
		protected virtual void NotifyUserOfFatalError(Exception ex, string Msg) {
			MessageBox.Show(null, string.Format("This application just experienced a fatal error:\n{0}", ex), "Fatal Error",
				MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		///<summary>This is called when we get an exception that is not handled any other way</summary>
		protected virtual void UEEH(object sender, UnhandledExceptionEventArgs e) {
			this.EHWorker((Exception) e.ExceptionObject, string.Format("UEEH Invoked!  We are in trouble! IsTerminating={0}", e.IsTerminating));
		}

		///<summary>This is called when a Windows Forms thread gets an exception that is not handled any other way</summary>
		protected virtual void AUTE(object sender, ThreadExceptionEventArgs t) {
			this.EHWorker(t.Exception, "AUTE Invoked!  We are in trouble!");
		}

		///<summary>Process the switches from the command line</summary>
		protected virtual void ProcessArgs() {
			// args is passed by ref so the switch parser can replace it with the arguments that
			// are left over.
			Stuff.HashtableFromIList(Stuff.ArgsSwitches(ref args, '/'), true, Switches);
		}

		///<summary>Basic frame work for setting up folders for an application
		///Current Closet folder: EXE path
		///CurrentDirectory: UserApplicationData + app
		///</summary>
		protected virtual void SetupFolders() {
			Environment.CurrentDirectory = Path.GetDirectoryName(Application.ExecutablePath);
			string s = string.Format("{0}", Environment.CurrentDirectory);

			// The exe folder set above is replaced by the per-user folder, which later steps rely
			// on as the current directory.
			s = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			s = Stuff.ConcatPaths(s, this.AppKey);
			DebugMessages.WriteLine(string.Format("User settings folder: {0}", s));
			// CreateDirectory does nothing if the folder already exists.
			Directory.CreateDirectory(s);
			Environment.CurrentDirectory = s;
		}

		///<summary>Standard log file setup</summary>
		protected virtual void SetupLog() {
			// This relies on SetupFolders having already set the current directory. The literal
			// errors_{0}.txt is passed as an argument, so its {0} is not formatted here and stays
			// for RotatingFile.
			DebugMessages.log = new RotatingFile(string.Format("{0}{1}Logs{1}Errors{1}{2}", 
				Environment.CurrentDirectory, Path.DirectorySeparatorChar, "errors_{0}.txt"), 32768, 32);
			DebugMessages.WriteBlock("App Info", DebugMessages.AppInfo());
			DebugMessages.log.Flush();
		}

		///<summary>To be overridden, calling base first</summary>
		///<returns>0 = normal exit, -1 = error</returns>
		public virtual int Main() {
			try {
				this.ProcessArgs();
				this.SetupFolders();
				this.SetupLog();
				// The check runs after the log is set up, so a second instance records why it
				// exited, and it still returns 0.
				if (this.SingleInstance && ! (Stuff.IsOnlyInstance && this.IsOnlyInstanceInFolder())) {
					DebugMessages.WriteLine("Another instance exists!  Exiting!");
					return 0;
				}
				// The splash runs on a pool thread at the same time as RunApp.
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.MakeASplash));
				this.RunApp();
			}
			catch (Exception ex) {
				EHWorker(ex, "App Quiter");
				return -1;
			}
			return 0;
		}

		///<summary>Held while the program runs, locked; closed by the system when the process ends</summary>
		private FileStream instanceLock;

		///<summary>False when another instance holds the lock file in the settings folder (the current
		///directory). Under Mono, GetProcessesByName calls other Mono processes "mono-sgen", so
		///Stuff.IsOnlyInstance sees this process only.</summary>
		protected bool IsOnlyInstanceInFolder() {
			instanceLock = new FileStream(Stuff.ConcatPaths(Environment.CurrentDirectory, this.AppKey + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			try {
				instanceLock.Lock(0, 1);
				return true;
			}
			catch (IOException) {
				instanceLock.Close();
				return false;
			}
		}

		///<summary>Pass opportunity to create a splash to another thread</summary>
		protected virtual void MakeASplash(object state) {}
	}
}
