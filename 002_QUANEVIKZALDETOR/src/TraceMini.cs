/*
 * Wraps DebugMessages so each line, block title and exception message from one component carries
 * that component's fixed prefix.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace QUANEVIK.ZALDETOR {
	public class TraceMini : ITraceMini {
    public TraceMini(string prefix) {
      TracePrefix = prefix;
    }

    public string TracePrefix;

    public void WriteBlock(string title, string s) {
      DebugMessages.WriteBlock(TracePrefix+title, s);
    }
    public void WriteLine(string s) {
      DebugMessages.WriteLine(TracePrefix+s);
    }
    public void WriteException(Exception ex, string s) {
      // Here the prefix sits on its own line above the caller's message.
      DebugMessages.WriteException(ex, TracePrefix + "\n" + s);
    }
    public void WriteException(Exception ex) {
      DebugMessages.WriteException(ex, TracePrefix);
    }

    /// <summary>
    /// Created lazily on the first Blank() call and shared after that.
    /// </summary>
    static TraceMini blank_p;
    public static TraceMini Blank() {
      if (blank_p == null) {
        blank_p = new TraceMini("");
      }
      return blank_p;
    }

  } // End class TraceMini
}
