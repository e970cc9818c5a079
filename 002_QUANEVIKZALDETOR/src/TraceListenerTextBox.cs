/*
 * Routes System.Diagnostics trace output into a WinForms TextBox, appending or prepending each
 * message and trimming the text when it grows too long. The Pause property attaches the listener
 * to Trace.Listeners or detaches it; a new listener starts detached, so Pause must be set to false
 * before any output shows up. A DbgMutex serialises Pause changes and writes.
 */
using System;
using System.Web;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR
{
    /// <summary>
    /// Summary description for TraceListenerTextBox.
    /// </summary>
    public class TraceListenerTextBox : System.Diagnostics.TraceListener
    {
        public TextBox  textBox;
        public bool     Append;    // true: append text; false: prepend text.

        bool Pause_p;
        public bool Pause
            {
            get
                {
                return Pause_p;
                }
            set
                {
                    m.WaitOne();
                    try
                    {
                        if (value)
                        {
                            System.Diagnostics.Trace.Listeners.Remove(this);
                        }
                        else
                        {
                            System.Diagnostics.Trace.Listeners.Add(this);
                        }
                        Pause_p = value;
                    }
                    finally
                    {
                        m.ReleaseMutex();
                    }
                }
            }

        
        protected void Construct(TextBox textBox, bool Append)
            {
            Pause = true;
            this.textBox = textBox;
            this.Append = Append;
            }

        /// <summary>
        /// Detaches the listener from Trace.Listeners when it is finalised.
        /// </summary>
        ~TraceListenerTextBox()
            {
            Pause = true;
            }

        /// <summary>
        /// Field initialisers run before the constructor body, so the mutex exists when Construct
        /// sets Pause.
        /// </summary>
        DbgMutex m = new DbgMutex();

        public TraceListenerTextBox(TextBox textBox, bool Append)
            {
            Construct(textBox, Append);
            }

        public TraceListenerTextBox(TextBox textBox, bool Append, string name) : base(name)
            {
            Construct(textBox, Append);
            }

        string msglast = null;

        public override void Write(string msg) // Required.
            {
            if (!Pause)
                {
                m.WaitOne();
                try
                    {
                    // Exceptions from updating the TextBox are discarded so Write does not throw
                    // into the tracing caller.
                    try
                        {
                        // A message equal to the previous one is dropped, so a line traced twice
                        // in a row appears once.
                        if (msg != msglast)
                            {
                            msglast = msg;
                                msg = QUANEVIK.ZALDETOR.Stuff.N2RN(msg);
                            textBox.Text = (Append) ? textBox.Text + msg : msg + textBox.Text;
                            // Past 320000 characters the text is cut: appending keeps everything
                            // after the first 240000 characters (320010 leaves the last 80010),
                            // prepending keeps the first 240000.
                            if (textBox.Text.Length > 320000)
                                {
                                if (Append)
                                    textBox.Text = textBox.Text.Substring(240000);
                                else
                                    textBox.Text = textBox.Text.Substring(0, 240000);
                                }
                            }
                        }
                    catch(Exception /*ex*/)
                        {
                        }
                    }
                finally
                    {
                    m.ReleaseMutex();
                    }
                }
            }

        #region WriteLine
        public override void WriteLine(string msg)      // Required.
            {
            Write(msg + "\n");
            }
        #endregion
        }

    }
