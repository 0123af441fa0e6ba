using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Fenvovo.ClientAce.BrowseControls
{
    /// <summary>
    /// Base class for the trace listeners of this library. Everything written is also raised
    /// as a <see cref="WriteTraceEvent"/>, so an output window can show the trace (the file
    /// listener raises nothing, so that a window gets each event once).
    /// </summary>
    internal abstract class NotifyTraceListener : TraceListener
    {
        #region Private member variables

        private readonly object m_EventLock = new object();
        private EventHandler<TraceEventArgs> m_WriteTraceEvent;
        private bool m_OutputWindowSet;
        #endregion

        #region Events / properties

        /// <summary>
        /// Raised for every text written to the listener. Subscribing sets
        /// <see cref="OutputWindowSet"/>.
        /// </summary>
        public event EventHandler<TraceEventArgs> WriteTraceEvent
        {
            add
            {
                lock (m_EventLock)
                {
                    m_WriteTraceEvent += value;
                    m_OutputWindowSet = m_WriteTraceEvent != null;
                }
            }
            remove
            {
                lock (m_EventLock)
                {
                    m_WriteTraceEvent -= value;
                    m_OutputWindowSet = m_WriteTraceEvent != null;
                }
            }
        }

        /// <summary>
        /// True while at least one handler is attached to <see cref="WriteTraceEvent"/>.
        /// </summary>
        public bool OutputWindowSet
        {
            get
            {
                return m_OutputWindowSet;
            }
        }
        #endregion

        #region Output

        /// <summary>
        /// Writes the text, unchanged, to the output of the derived listener.
        /// </summary>
        /// <param name="text">Text to write</param>
        protected abstract void WriteText(string text);

        /// <summary>
        /// Raises <see cref="WriteTraceEvent"/>.
        /// </summary>
        /// <param name="e">Event data</param>
        protected virtual void OnWriteTraceEvent(TraceEventArgs e)
        {
            EventHandler<TraceEventArgs> handler = m_WriteTraceEvent;

            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #region TraceListener overrides

        public override void Write(string message)
        {
            WriteText(message);
            OnWriteTraceEvent(new TraceEventArgs(message));
        }

        public override void WriteLine(string message)
        {
            WriteText(message + Environment.NewLine);
            OnWriteTraceEvent(new TraceEventArgs(message));
        }

        /// <summary>
        /// Writes one line per trace event and raises it with the event type as category.
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
            {
                return;
            }
            WriteEvent(source, eventType, id, message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            if (Filter != null && !Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
            {
                return;
            }

            string message = format;

            if (format != null && args != null && args.Length > 0)
            {
                message = String.Format(CultureInfo.InvariantCulture, format, args);
            }
            WriteEvent(source, eventType, id, message);
        }

        private void WriteEvent(string source, TraceEventType eventType, int id, string message)
        {
            // Same layout as the standard listeners ("source type: id : message"), prefixed with
            // the local time.
            string line = String.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3} : {4}",
                DateTime.Now, source, eventType, id, message);

            WriteText(line + Environment.NewLine);
            OnWriteTraceEvent(new TraceEventArgs(line, eventType.ToString()));
        }
        #endregion
    }

    /// <summary>
    /// Writes the trace to the debug output (attached debugger, or a debug viewer on Windows).
    /// </summary>
    internal class DebugTraceListener : NotifyTraceListener
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern void OutputDebugString(string message);

        public override bool IsThreadSafe
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Uses Debugger.Log rather than Debug.Write, which would come back here through
        /// Debug.Listeners.
        /// </summary>
        /// <param name="text">Text to write</param>
        protected override void WriteText(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return;
            }

            if (Debugger.IsLogging())
            {
                Debugger.Log(0, null, text);
            }
            else if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                OutputDebugString(text);
            }
        }
    }

    /// <summary>
    /// Appends the trace to a file and rolls it over into back files (name.1 newest, name.2
    /// older, ...) when it would exceed the attribute maxTraceSize (bytes). At most maxBackfiles
    /// back files are kept.
    /// </summary>
    internal class FileTraceListener : NotifyTraceListener
    {
        #region Private member variables

        private const string csMaxTraceSize = "maxTraceSize";
        private const string csMaxBackfiles = "maxBackfiles";
        private const long defaultMaxTraceSize = 1024 * 1024;
        private const long defaultMaxBackfiles = 5;

        private static readonly Encoding fileEncoding = new UTF8Encoding(false);

        private readonly object m_FileLock = new object();
        private readonly string m_FileName;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FileTraceListener"/> class.
        /// </summary>
        /// <param name="fileName">Trace file; a relative name is resolved against the folder of
        /// this library</param>
        public FileTraceListener(string fileName)
        {
            if (Path.IsPathRooted(fileName))
            {
                m_FileName = fileName;
            }
            else
            {
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                m_FileName = Path.Combine(folder, fileName);
            }
        }
        #endregion

        #region Properties

        public override bool IsThreadSafe
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region TraceListener overrides

        /// <summary>
        /// Raises nothing: the debug listener, on the same sources, raises each event for the
        /// output window.
        /// </summary>
        protected override void OnWriteTraceEvent(TraceEventArgs e)
        {
        }

        /// <summary>
        /// Lets the attributes maxTraceSize and maxBackfiles pass the attribute check.
        /// </summary>
        protected override string[] GetSupportedAttributes()
        {
            return new string[] { csMaxTraceSize, csMaxBackfiles };
        }

        /// <summary>
        /// Appends the text, rolling the file over first when it would grow beyond maxTraceSize.
        /// The file is closed after every write, so it can be read at any time.
        /// </summary>
        /// <param name="text">Text to write</param>
        protected override void WriteText(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return;
            }

            byte[] bytes = fileEncoding.GetBytes(text);

            lock (m_FileLock)
            {
                try
                {
                    long maxTraceSize = GetAttribute(csMaxTraceSize, defaultMaxTraceSize);
                    FileInfo fileInfo = new FileInfo(m_FileName);

                    // A value of 0 or less switches the size limit off. A single text larger
                    // than the limit still goes into a fresh file.
                    if (maxTraceSize > 0 && fileInfo.Exists && fileInfo.Length > 0 &&
                        fileInfo.Length + bytes.Length > maxTraceSize)
                    {
                        RollOver();
                    }

                    using (FileStream stream = new FileStream(m_FileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException)
                {
                    // Tracing must never break the caller; the text is lost.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        #endregion

        #region utility methods

        /// <summary>
        /// Moves the trace file to name.1, shifting the older back files up by one and
        /// deleting the one beyond maxBackfiles.
        /// </summary>
        private void RollOver()
        {
            long maxBackfiles = GetAttribute(csMaxBackfiles, defaultMaxBackfiles);

            if (maxBackfiles <= 0)
            {
                File.Delete(m_FileName);
                return;
            }

            string oldest = BackFileName(maxBackfiles);

            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }

            for (long index = maxBackfiles - 1; index >= 1; index--)
            {
                string backFile = BackFileName(index);

                if (File.Exists(backFile))
                {
                    File.Move(backFile, BackFileName(index + 1));
                }
            }
            File.Move(m_FileName, BackFileName(1));
        }

        private string BackFileName(long index)
        {
            return m_FileName + "." + index.ToString(CultureInfo.InvariantCulture);
        }

        private long GetAttribute(string name, long defaultValue)
        {
            long value;
            string text = Attributes[name];

            if (text != null && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return defaultValue;
        }
        #endregion
    }
}
