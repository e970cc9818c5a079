using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using System.Threading;
using System.Collections;
using System.Drawing.Imaging;
using System.Text;
using System.Security.Permissions;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR {
  /// <summary>
  /// Provides functions for generating debugging messages.
  /// </summary>
  public class DebugMessages {
    static Mutex m = new Mutex();

    public DebugMessages() {
    }

    // If condition is false, write an assertion block with the message, details and stack trace,
    // then flush and close the log.
    public static void Assert(bool condition) {
      if (!condition)Assert(condition, null, null);
    }
    public static void Assert(bool condition, string message) {
      if (!condition)Assert(condition, message, null);
    }
    public static void Assert(bool condition, string message, string detailMessage) {
      if (!condition) {
        string s =
            $"Message: {message}\n" +
            $"Details: {detailMessage}\n" +
            $"StackTrace:\n{Format.Indent(new StackTrace().ToString())}";
      
        WriteBlock("ASSERTION FAILED", s);
        if (log != null) {
          log.Flush();
          log.Close();
        }
      }
    }

    public static void WriteLine(string s) {
      m.WaitOne();
      try {
        s = Prefix + " " + s;
        Trace.WriteLine(s);
        if (log != null) {
          log.Append(s);
          log.AppendLineFeed();
        }
      } catch(Exception) {
      } finally {
        m.ReleaseMutex();
      }
    }

    public static void WriteFormat(string format, params object[] args) {
      WriteLine(string.Format(format, args));
    }
    
    public static RotatingFile log = null;

    public static string PrefixFormat = "[{0:x3}, {1}:{2:00}:{3:00}.{4:000}]";

    public static string Prefix {
      get {
        DateTime dt = DateTime.Now;
        string s = string.Format(PrefixFormat, AppDomain.GetCurrentThreadId(), dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
        return s;
      }
    }
    private static string Header(string title) {
      string s = $"{title} ---------------- vvvvvvvvvvvv";
      return s;
    }
    private static string Footer(string title) {
      string s = $"{title} ---------------- ^^^^^^^^^^^^";
      return s;
    }

    public static void WriteLine(object o) { // If the object is null it prints a blank line.
      string s = (o == null) ? null : o.ToString();
      WriteLine(s);
    }

    [Conditional("DEBUG")]
    public static void WriteLineDebug(object o) { // If the object is null it prints a blank line.
      string s = (o == null) ? null : o.ToString();
      WriteLine(s);
    }

    // This method provides an easy way to print a big blob of output.
    // First it prints a big barely noticable delimiting prefix.
    // Then it prints the big blob of output.
    // Then it prints a big noticable delimiting suffix.
    // The hope is that this allows for easily noticable beginnings and ends to messages.
    public static void WriteBlock(string title, string s) {
      m.WaitOne();
      try {
        string SS = Prefix + " ";
        string hdr = SS + Header(title);
        string ftr = SS + Footer(title);
        Trace.WriteLine(hdr);
        Trace.WriteLine(s);
        Trace.WriteLine(ftr);
        if (log != null) {
          log.Append(hdr);
          log.AppendLineFeed();
          log.Append(s);
          log.AppendLineFeed();
          log.Append(ftr);
          log.AppendLineFeed();
        }
      } catch (Exception) {
      } finally {
        m.ReleaseMutex();
      }
    }

    public static void WriteBlock(string title, object o) {
      string s = (o == null) ? null : o.ToString();
      WriteBlock(title, s);
    }
    
    public static void WriteBuf(string title, byte[] buf) {
      WriteBuf(title, buf, 0, buf.Length);
    }
    public static void WriteBuf(string title, byte[] buf, long offset, long size) {
      string s = Format.InsertLineBreaks(Raw.Buf2ASCIIString(buf, offset, size, false, false), 64);
      WriteBlock($"{title}; len={size}", s);
    }

    public static void WriteException(Exception e, string Msg) {
      string s = e.ToString();
      WriteBlock("Exception Occurred", Msg == null ? s : Msg + "\n" + s);
    }
    public static void WriteException(Exception ex) { WriteException(ex, null); }

    // Call this function to get a string that barely indicates the possibility that something unusual has occured,
    // sufficient to inform an experienced engineer who's diagnosing a problem but who wouldn't want to get worried by scary messages.
    public static string ExceptionOccurred(Exception e, bool fatal) {
      return ExceptionOccurred(e, fatal ? "Fatal Exception" : "NonFatal Exception");
    }
    public static string ExceptionOccurred(Exception e, string title) {
      StringBuilder sb = new StringBuilder();
      sb.Append(Header(title));
      sb.Append(e.ToString());
      sb.Append(Footer(title));
      return sb.ToString();
    }

    private static void PerformanceCounterEntry(ArrayList pcs, string categoryName, string counterName, string instanceName) {
      try {
        if (instanceName == null) instanceName = "";
        PerformanceCounter pc = new PerformanceCounter(categoryName, counterName, instanceName);
        pc.ReadOnly = true;
        // Rate counters need two samples; the first read of a new counter returns zero.
        pc.NextValue();
        pcs.Add(pc);
      } catch (System.Exception) {
      }
    }

    public static string LogCounters() {
      StringBuilder sb = new StringBuilder();
      ArrayList pcs = new ArrayList();
      PerformanceCounterEntry(pcs, "Memory", "Available MBytes", null);
      string sInstance = Assembly.GetEntryAssembly().GetName().Name;
      string[] sa1 = new string[] {
              @"% Privileged Time",
              @"% Processor Time",
              @"% User Time",
              @"Creating Process ID",
              @"Elapsed Time",
              @"Handle Count",
              @"ID Process",
              @"IO Data Bytes/sec",
              @"IO Data Operations/sec",
              @"IO Other Bytes/sec",
              @"IO Other Operations/sec",
              @"IO Read Bytes/sec",
              @"IO Read Operations/sec",
              @"IO Write Bytes/sec",
              @"IO Write Operations/sec",
              @"Page Faults/sec",
              @"Page File Bytes",
              @"Page File Bytes Peak",
              @"Pool Nonpaged Bytes",
              @"Pool Paged Bytes",
              @"Priority Base",
              @"Private Bytes",
              @"Thread Count",
              @"Virtual Bytes",
              @"Virtual Bytes Peak",
              @"Working Set",
              @"Working Set Peak",
              @"% Processor Time",
              };
      foreach (string sCounter in sa1) {
        PerformanceCounterEntry(pcs, "Process", sCounter, sInstance);
      }

      //.Net CLR Remoting	Context Proxies
      //.Net CLR Remoting	Context-Bound Classes Loaded
      //.Net CLR Remoting	Context-Bound Objects Alloc / sec
      //.Net CLR Remoting	Contexts
      //.Net CLR Remoting	Remote Calls/sec
      //.Net CLR Remoting	Total Remote Calls
      //.Net CLR Remoting	Channels
      string[] sa2 = new string[] {
              "Context Proxies",
              "Context-Bound Classes Loaded",
              "Context-Bound Objects Alloc / sec",
              "Contexts",
              "Remote Calls/sec",
              "Total Remote Calls",
              "Channels",
            };
      foreach (string sCounter in sa2) {
        PerformanceCounterEntry(pcs, ".NET CLR Remoting", sCounter, sInstance);
      }


      //.Net CLR Exceptions	# of Exceps Thrown
      //.Net CLR Exceptions	# of Exceps Thrown / sec
      //.Net CLR Exceptions	# of Filters / sec
      //.Net CLR Exceptions	# of Finallys / sec
      //.Net CLR Exceptions	Throw To Catch Depth / sec
      string[] sa3 = new string[] {
              "# of Exceps Thrown",
              "# of Exceps Thrown / sec",
              "# of Filters / sec",
              "# of Finallys / sec",
              "Throw To Catch Depth / sec",
              };
      foreach (string sCounter in sa3) {
        PerformanceCounterEntry(pcs, ".NET CLR Exceptions", sCounter, sInstance);
      }


      //.Net CLR Interop	# of CCWs
      //.Net CLR Interop	# of marshalling
      //.Net CLR Interop	# of Stubs
      //.Net CLR Interop	# of TLB exports / sec
      //.Net CLR Interop	# of TLB imports / sec
      string[] sa4 = new string[] {
              "# of CCWs",
              "# of marshalling",
              "# of Stubs",
              "# of TLB exports / sec",
              "# of TLB imports / sec",
              };
      foreach (string sCounter in sa4) {
        PerformanceCounterEntry(pcs, ".NET CLR Interop", sCounter, sInstance);
      }


      //.Net CLR Jit	# of IL Bytes Jitted
      //.Net CLR Jit	# of Methods Jitted
      //.Net CLR Jit	% Time in Jit
      //.Net CLR Jit	IL Bytes Jitted / sec
      //.Net CLR Jit	Standard Jit Failures
      //.Net CLR Jit	Total # of IL Bytes Jitted
      string[] sa5 = new string[] {
              "# of IL Bytes Jitted",
              "# of Methods Jitted",
              "% Time in Jit",
              "IL Bytes Jitted / sec",
              "Standard Jit Failures",
              "Total # of IL Bytes Jitted",
              };
      foreach (string sCounter in sa5) {
        PerformanceCounterEntry(pcs, ".NET CLR Jit", sCounter, sInstance);
      }


      //.Net CLR Loading	% Time Loading
      //.Net CLR Loading	Assembly Search Length
      //.Net CLR Loading	Bytes in Loader Heap
      //.Net CLR Loading	Current appdomains
      //.Net CLR Loading	Current Assemblies
      //.Net CLR Loading	Current Classes Loaded
      //.Net CLR Loading	Rate of appdomains
      //.Net CLR Loading	Rate of appdomains unloaded
      //.Net CLR Loading	Rate of Assemblies
      //.Net CLR Loading	Rate of Classes Loaded
      //.Net CLR Loading	Rate of Load Failures
      //.Net CLR Loading	Total # of Load Failures
      //.Net CLR Loading	Total Appdomains
      //.Net CLR Loading	Total appdomains unloaded
      //.Net CLR Loading	Total Assemblies
      //.Net CLR Loading	Total Classes Loaded
      string[] sa6 = new string[] {
              "% Time Loading",
              "Assembly Search Length",
              "Bytes in Loader Heap",
              "Current appdomains",
              "Current Assemblies",
              "Current Classes Loaded",
              "Rate of appdomains",
              "Rate of appdomains unloaded",
              "Rate of Assemblies",
              "Rate of Classes Loaded",
              "Rate of Load Failures",
              "Total # of Load Failures",
              "Total Appdomains",
              "Total appdomains unloaded",
              "Total Assemblies",
              "Total Classes Loaded",
              };
      foreach (string sCounter in sa6) {
        PerformanceCounterEntry(pcs, ".NET CLR Loading", sCounter, sInstance);
      }


      //.Net CLR LocksAndThreads	# of current logical Threads
      //.Net CLR LocksAndThreads	# of current physical Threads
      //.Net CLR LocksAndThreads	# of current recognized threads
      //.Net CLR LocksAndThreads	# of total recognized threads
      //.Net CLR LocksAndThreads	Contention Rate / sec
      //.Net CLR LocksAndThreads	Current Queue Length
      //.Net CLR LocksAndThreads	Queue Length / sec
      //.Net CLR LocksAndThreads	Queue Length Peak
      //.Net CLR LocksAndThreads	rate of recognized threads / sec
      //.Net CLR LocksAndThreads	Total # of Contentions
      string[] sa7 = new string[] {
              "# of current logical Threads",
              "# of current physical Threads",
              "# of current recognized threads",
              "# of total recognized threads",
              "Contention Rate / sec",
              "Current Queue Length",
              "Queue Length / sec",
              "Queue Length Peak",
              "rate of recognized threads / sec",
              "Total # of Contentions",
              };
      foreach (string sCounter in sa7) {
        PerformanceCounterEntry(pcs, ".NET CLR LocksAndThreads", sCounter, sInstance);
      }


      //.Net CLR Memory	# Bytes in all Heaps
      //.Net CLR Memory	# GC Handles
      //.Net CLR Memory	# Gen 0 Collections
      //.Net CLR Memory	# Gen 1 Collections
      //.Net CLR Memory	# Gen 2 Collections
      //.Net CLR Memory	# Induced GC
      //.Net CLR Memory	# of Pinned Objects
      //.Net CLR Memory	# of Sink Blocks in use
      //.Net CLR Memory	# Total committed Bytes
      //.Net CLR Memory	# Total reserved Bytes
      //.Net CLR Memory	% Time in GC
      //.Net CLR Memory	Allocated Bytes/sec
      //.Net CLR Memory	Finalization Survivors
      //.Net CLR Memory	Gen 0 heap size
      //.Net CLR Memory	Gen 0 Promoted Bytes/Sec
      //.Net CLR Memory	Gen 1 heap size
      //.Net CLR Memory	Gen 1 Promoted Bytes/Sec
      //.Net CLR Memory	Gen 2 heap size
      //.Net CLR Memory	Large Object Heap size
      //.Net CLR Memory	Promoted Finalization-Memory from Gen 0
      //.Net CLR Memory	Promoted Finalization-Memory from Gen 1
      //.Net CLR Memory	Promoted Memory from Gen 0
      //.Net CLR Memory	Promoted Memory from Gen 1
      string[] sa8 = new string[] {
              "# Bytes in all Heaps",
              "# GC Handles",
              "# Gen 0 Collections",
              "# Gen 1 Collections",
              "# Gen 2 Collections",
              "# Induced GC",
              "# of Pinned Objects",
              "# of Sink Blocks in use",
              "# Total committed Bytes",
              "# Total reserved Bytes",
              "% Time in GC",
              "Allocated Bytes/sec",
              "Finalization Survivors",
              "Gen 0 heap size",
              "Gen 0 Promoted Bytes/Sec",
              "Gen 1 heap size",
              "Gen 1 Promoted Bytes/Sec",
              "Gen 2 heap size",
              "Large Object Heap size",
              "Promoted Finalization-Memory from Gen 0",
              "Promoted Finalization-Memory from Gen 1",
              "Promoted Memory from Gen 0",
              "Promoted Memory from Gen 1",
              };
      foreach (string sCounter in sa8) {
        PerformanceCounterEntry(pcs, ".NET CLR Memory", sCounter, sInstance);
      }

      //.Net CLR Exceptions	# of Exceps Thrown
      string[] sa9 = new string[] {
              "# of Exceps Thrown",
              };
      foreach (string sCounter in sa9) {
        PerformanceCounterEntry(pcs, ".NET CLR Exceptions", sCounter, sInstance);
      }

      // One wait gives every counter its second sample.
      Thread.Sleep(1000);
      foreach (PerformanceCounter pc in pcs) {
        try {
          sb.AppendFormat("{0}.{1}.{2} = {3}\n", pc.InstanceName, pc.CategoryName, pc.CounterName, pc.NextValue());
        } catch (System.Exception) {
        }
        pc.Dispose();
      }

      return sb.ToString();
    }

    public static string AppInfo() {
      return AppInfo(false);
    }

    public static string AppInfo(bool ShowCounters, params DictionaryEntry[] des) {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat(@"Environment.Version = {0}" + "\n", Environment.Version);
      sb.AppendFormat(@"Environment.OSVersion = {0}" + "\n", Environment.OSVersion);
      sb.AppendFormat(@"Environment.CurrentDirectory = {0}" + "\n", Environment.CurrentDirectory);
      sb.AppendFormat(@"EntryAssembly.FullName = {0}" + "\n", Assembly.GetEntryAssembly().FullName);
      try {
        sb.AppendFormat(@"Application.ProductName = {0}" + "\n", Application.ProductName);
        sb.AppendFormat(@"Application.ProductVersion = {0}" + "\n", Application.ProductVersion);
      } catch (Exception) {
      }

      string buildtype;
#if DEBUG
      buildtype = "Debug";
#else
      buildtype = "Release";
#endif
      sb.AppendFormat("buildtype = {0}\n", buildtype);

      if (ShowCounters) {
        sb.Append(LogCounters());
      }

      foreach (DictionaryEntry de in des) {
        sb.AppendFormat("{0} = {1}\n", de.Key, de.Value);
      }

      return Stuff.N2RN(sb.ToString());
    }
  } // End class DebugMessages
}
