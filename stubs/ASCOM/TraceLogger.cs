// Stand-in for the ASCOM Platform (trace log file): only the members this project calls.
using System;
using System.IO;
using System.Threading;

namespace ASCOM.Utilities
{
    // Writes to <documents>/ASCOM/Logs <date>/ASCOM.<type>.<time>.txt unless a file name is given; the
    // file is created by the first line written while Enabled.
    public class TraceLogger : IDisposable
    {
        private static int _count;
        private StreamWriter _writer;
        private bool _lineOpen;

        public TraceLogger(string logFileName, string logFileType)
        {
            var now = DateTime.Now;
            LogFileName = !string.IsNullOrEmpty(logFileName) ? logFileName : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ASCOM", $"Logs {now:yyyy-MM-dd}",
                $"ASCOM.{logFileType}.{now:HHmm.ssfff}.{Interlocked.Increment(ref _count)}.txt");
        }

        public bool Enabled { get; set; }

        public string LogFileName { get; }

        public void LogMessage(string identifier, string message) => Line(identifier, message?.Replace("\r", "\\r").Replace("\n", "\\n"), true);

        public void LogMessageCrLf(string identifier, string message) => Line(identifier, message, true);

        public void LogIssue(string identifier, string message) => LogMessage(identifier, "ISSUE: " + message);

        public void LogStart(string identifier, string message) => Line(identifier, message, false);

        public void LogFinish(string message)
        {
            lock (this)
            {
                Write(message + Environment.NewLine);
                _lineOpen = false;
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        private void Line(string identifier, string message, bool end)
        {
            lock (this)
            {
                if (_lineOpen)
                    Write(Environment.NewLine);
                Write($"{DateTime.Now:HH:mm:ss.fff} {identifier,-25} {message}" + (end ? Environment.NewLine : string.Empty));
                _lineOpen = !end;
            }
        }

        private void Write(string text)
        {
            if (!Enabled)
                return;
            if (_writer == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFileName));
                _writer = new StreamWriter(LogFileName, true) { AutoFlush = true };
            }
            _writer.Write(text);
        }
    }
}
