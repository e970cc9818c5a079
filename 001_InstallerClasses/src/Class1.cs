/*
 * Installs native images with ngen.exe for every quanevik.*.dll and quanevik.*.exe file in the
 * directory of the path passed as the Args parameter, and removes them again on uninstall. Install
 * and Uninstall both call ProcessQuanevikFiles, which finds that directory, collects the files and
 * calls RunNGEN once for each ngen command. The Spit flag turns on a visible ngen window, a text
 * trace log and errors from the compile step; it is only set where it is declared, to false.
 */
using System;
using System.IO;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
 

namespace InstallerClasses
{
    public class InstallerPlaceholder
    {
        public InstallerPlaceholder()
        {
        }
    }

    [RunInstaller(true)]
    public class compile : System.Configuration.Install.Installer
    {
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
            private static extern int GetCORSystemDirectory([MarshalAs(UnmanagedType.LPWStr)]StringBuilder pbuffer, int cchBuffer, out int dwlength);
        private System.ComponentModel.Container components = null;
        private bool Spit = false;
        public compile()
        {
            InitializeComponent();
        }
        static string GetNGENPath()
        {
             StringBuilder sb = new StringBuilder(1024);
            int dwLength;
            GetCORSystemDirectory(sb, sb.Capacity, out dwLength);
            return sb.ToString();
        }
        /// <summary>
        /// Its full path is only written to the trace log; RunNGEN starts ngen.exe by bare name,
        /// with the working directory set to the runtime directory.
        /// </summary>
        static string GetNGEN()
        {  
            return string.Format(@"{0}ngen.exe", GetNGENPath());
        }
        // run ngen.exe
        void RunNGEN(string args, bool ThrowOnError)
        {
            ProcessStartInfo p = new ProcessStartInfo();
            p.FileName="ngen.exe";
            p.WorkingDirectory=GetNGENPath();
            p.ErrorDialog = true;
            p.Arguments=args;
            p.WindowStyle=Spit?ProcessWindowStyle.Normal:ProcessWindowStyle.Hidden;
            try
            {
                Process np = Process.Start(p);
                np.WaitForExit();
            }
            catch(System.Exception ex)
            {
                if(ThrowOnError)
                {
                    // Wrapping the error in InstallException makes it fail the install step
                    // instead of escaping as a general exception.
                    throw new InstallException(ex.StackTrace+"\n"+ex.Message,ex);
                }
            }
        }
        public void ProcessQuanevikFiles(bool Compile)
        {
            if(Spit)
            {
                File.Delete(@"c:\foo.txt");
            }
            StreamWriter w = Spit?File.CreateText(@"c:\foo.txt") : null;
            if(w!=null)
            {
                w.AutoFlush=true;
            }
            if(w!=null) w.WriteLine(string.Format("ngen: {0}",GetNGEN()));
            string Path = Context.Parameters["Args"];
            if(w!=null) w.WriteLine(string.Format("Path={0}",Path));
            if(string.IsNullOrEmpty(Path))
            {
                throw new InstallException("No arguments specified");
            }
            // Keeps the part before the last separator, so "C:\App\setup.exe" gives "C:\App"; a
            // value with no separator makes Substring throw.
            Path=Path.Substring(0,Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
            if(w!=null) w.WriteLine(string.Format("Path={0}",Path));
            if(w!=null) w.WriteLine("aaaaaaaaaa");
            ArrayList m = new ArrayList();
            m.AddRange(System.IO.Directory.GetFiles(Path,"quanevik.*.dll"));
            if(w!=null) w.WriteLine("bbbbbbbbbb");
            m.AddRange(System.IO.Directory.GetFiles(Path,"quanevik.*.exe"));
            if(w!=null) w.WriteLine("cccccccccc");
            if(w!=null) w.WriteLine(m.Count.ToString());
            try
            {
                
                foreach(string dll in m)
                {
                    System.IO.FileInfo f = new FileInfo(dll);
                    string name = f.Name;
                    // Removes the extension to get the name passed to /delete, so
                    // "quanevik.Core.dll" gives "quanevik.Core".
                    name = name.Substring(0,name.LastIndexOf(f.Extension));

                    string args="/delete \""+name+"\"";
                    // Any existing native image is removed first, ignoring errors, so a missing
                    // image does not stop the loop and compiling starts from a clean state.
                    RunNGEN(args,false);
                    if(Compile)
                    {
                        string command="\""+dll+"\"";
                        // Compile errors are thrown only when Spit is true; otherwise each file is
                        // tried and the loop goes on.
                        RunNGEN(command,Spit);
                    }
                }
            }
            finally
            {
                if(w!=null) w.Close();
            }
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install (stateSaver);
            // The base installer runs first, then this step compiles the images.
            ProcessQuanevikFiles(true);
        }
        public override void Uninstall(System.Collections.IDictionary stateSaver)
        {
            base.Uninstall (stateSaver);
            // Passing false only deletes the native images and compiles nothing.
            ProcessQuanevikFiles(false);
        }
        
        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
