using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace AyaNova.PlugIn.V8
{
    /// <summary>
    /// Where a pass of the engine reports what it is doing: the log file, the counts the window
    /// shows, and the flag that Stop clears. Not a window, despite the name it keeps from the
    /// plug-in it came from.
    /// </summary>
    internal class ProgressForm
    {
        static readonly object LogLock = new object();
        static string _logFile;
        static StreamWriter _log;
        static volatile ProgressForm _current;
        static volatile string _currentKind;
        static ConcurrentDictionary<string, int> _counts = new ConcurrentDictionary<string, int>();

        volatile bool _keepGoing = true;

        /// <summary>A new pass: it becomes Current, with its counts starting from nothing.</summary>
        public ProgressForm()
        {
            _counts = new ConcurrentDictionary<string, int>();
            _currentKind = null;
            _current = this;
        }

        /// <summary>The file Append, Op and SubOp write to; null writes nothing.</summary>
        public static string LogFile
        {
            get { return _logFile; }
            set
            {
                lock (LogLock)
                {
                    CloseLog();
                    _logFile = value;
                }
            }
        }

        /// <summary>Closes the log file; a later line opens it again and adds to it.</summary>
        public static void CloseLog()
        {
            lock (LogLock)
            {
                if (_log != null)
                {
                    _log.Dispose();
                    _log = null;
                }
            }
        }

        /// <summary>The pass running now, null when none is.</summary>
        public static ProgressForm Current
        {
            get { return _current; }
        }

        /// <summary>Records and files started in the running (or last) pass, by kind. The window reads it while the engine writes it.</summary>
        public static ConcurrentDictionary<string, int> Counts
        {
            get { return _counts; }
        }

        /// <summary>The kind being moved now, such as "Part".</summary>
        public static string CurrentKind
        {
            get { return _currentKind; }
            internal set { _currentKind = value; }
        }

        /// <summary>Cleared by Stop (from the window's thread); the engine checks it between records.</summary>
        public bool KeepGoing
        {
            get { return _keepGoing; }
            set { _keepGoing = value; }
        }

        /// <summary>The pass is over: it is no longer Current. The counts stay for the window to show.</summary>
        public void End()
        {
            if (_current == this)
                _current = null;
        }

        public void Append(string text)
        {
            Write(text);
        }

        public void Op(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                Write("> " + text);
        }

        public void SubOp(string text)
        {
            // The engine sends an empty one to clear the line a window would show; the log skips it.
            if (!string.IsNullOrWhiteSpace(text))
                Write("    " + text);
        }

        static void Write(string text)
        {
            lock (LogLock)
            {
                if (_logFile == null)
                    return;
                if (_log == null)
                    _log = new StreamWriter(_logFile, true, new UTF8Encoding(false)) { AutoFlush = true };
                _log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text);
            }
        }
    }
}
