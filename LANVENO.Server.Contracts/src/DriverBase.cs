/*
 * Gives camera and filter-wheel driver classes a shared ASCOM TraceLogger, logging by level that
 * also goes to System.Diagnostics.Trace, disposal helpers and profile read/write wrappers. The
 * constructor creates the logger from the subclass's LogName and turns it on. Subclasses supply
 * AscomDriver, whose uppercase text prefixes each Trace line, and the ReadProfile/WriteProfile
 * overloads that take an open Profile. LogStart keeps a prefix that the next LogFinish completes
 * and clears, so the two are used in pairs. Failures while creating the logger, disposing or
 * handling a profile are caught and logged, not thrown.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace LANVENO.Server.Contracts
{
    /// <summary>
    /// Base class for class instantiated by LANVENO camera or filter wheel ASCOM drivers
    /// </summary>
    public abstract class DriverBase
    {
        /// <summary>
        /// Stays null when TraceLogger creation fails or after Dispose; IsLogEnabled, LogMessage
        /// and LogError then skip the ASCOM log.
        /// </summary>
        private ASCOM.Utilities.TraceLogger _log;
        protected abstract AscomDriver AscomDriver { get; }
        protected bool Disposed { get; private set; }
        public ASCOM.Utilities.TraceLogger LogFile => _log;
        /// <summary>
        /// Reads false and ignores writes while no logger exists, and it also gates the Trace copy
        /// of every log line.
        /// </summary>
        public virtual bool IsLogEnabled
        {
            get
            {
                return _log?.Enabled ?? false;
            }
            set
            {
                if (_log != null) _log.Enabled = value;
            }
        }

        /// <summary>
        /// LogMessage drops any message whose level compares lower than this value; LogError
        /// ignores it.
        /// </summary>
        public LanvenoLogLevel LogLevel { get; set; } = LanvenoLogLevel.Information;
        /// <summary>
        /// Prefix built by LogStart and written, then cleared, by LogFinish.
        /// </summary>
        private string _logStart = string.Empty;
        protected abstract string LogName { get; }

        protected DriverBase()
        {
            // LogName is read here, during base construction, so its override must not rely on
            // fields the derived constructor sets.
            InitializeLog();
        }

        private void InitializeLog()
        {
            try
            {
                _log = new ASCOM.Utilities.TraceLogger("", LogName);
            }
            catch (Exception e) {
                // A creation failure goes only to Trace and leaves _log null; construction still
                // completes.
                System.Diagnostics.Trace.WriteLine(e);
            }
            IsLogEnabled = true;
        }

        public virtual void Dispose()
        {
            // Written first, while the logger still exists and is enabled.
            LogMessage("disposing", nameof(Dispose), LanvenoLogLevel.Information);

            try
            {
                IsLogEnabled = false;
                // Disposes the logger and nulls the field, so later log calls skip the ASCOM log,
                // and their Trace copies stop too because IsLogEnabled now reads false.
                Dispose(ref _log);
                Disposed = true;
            }
            catch (Exception e)
            {
                LogError(e, nameof(Dispose));
            }
        }

        /// <summary>
        /// Disposes whatever IDisposable field is passed by ref and resets it to default, so a
        /// second call finds null and does nothing; exceptions are logged, not rethrown.
        /// </summary>
        protected void Dispose<T>(ref T disposable) where T : IDisposable
        {
            try
            {
                disposable?.Dispose();
                disposable = default(T);
            }
            catch (Exception e)
            {
                LogError(e, nameof(Dispose));
            }
        }

        #region Logging
        protected void LogStart(string message, [CallerMemberName] string funcName = "")
        {
            _log.LogStart(funcName, message);
            // Kept so the matching LogFinish can write the start and finish text as a single Trace
            // line.
            _logStart = "INFO:  " + AscomDriver.ToString().ToUpper() + ": " + funcName + "\t" + message;
        }

        protected void LogFinish(string message)
        {
            _log.LogFinish(message);
            // Writes the saved prefix with the finish text, then clears it, so a LogFinish without
            // a LogStart writes only its own message.
            System.Diagnostics.Trace.WriteLineIf(IsLogEnabled, _logStart + message);
            _logStart = string.Empty;
        }

        public void LogMessage(string message, [CallerMemberName] string funcName = "", LanvenoLogLevel level = LanvenoLogLevel.Information)
        {
            if (LogLevel > level) return;
            _log?.LogMessage(funcName, message);
            System.Diagnostics.Trace.WriteLineIf(IsLogEnabled, "INFO:  " + AscomDriver.ToString().ToUpper() + ": " + funcName + "()\t" + message);
        }

        public void LogError(string message = "", Exception ex = null, [CallerMemberName] string funcName = "")
        {
            // Joins the parts as "message - Exception: 'text'"; for example "open failed" with an
            // exception message "timeout" gives "open failed - Exception: 'timeout'". With a blank
            // message only the exception part remains.
            var sb = new StringBuilder();
            var start = false;
            if (!string.IsNullOrWhiteSpace(message))
            {
                sb.Append(message);
                start = true;
            }

            if (ex != null)
            {
                if (start) sb.Append(" - ");
                sb.Append("Exception: '" + ex.Message + "'");
            }
            _log?.LogIssue(funcName, sb.ToString());
            System.Diagnostics.Trace.WriteLineIf(IsLogEnabled, string.Format("ERROR: {0}: {1}()\t{2}", AscomDriver.ToString().ToUpper(), funcName, sb));
        }

        public void LogError(Exception ex, [CallerMemberName] string funcName = "")
        {
            // A null exception produces an empty message, but the entry is still written.
            var message = ex != null ? "Exception: '" + ex.Message + "'" : string.Empty;
            _log?.LogIssue(funcName, message);
            System.Diagnostics.Trace.WriteLineIf(IsLogEnabled, "ERROR: " + AscomDriver.ToString().ToUpper() + ": " + funcName + "()\t" + message);
        }
        #endregion

        /// <summary>
        /// Reads the driver's profile
        /// </summary>
        public virtual void ReadProfile()
        {
            // Opens a Profile, lets the subclass read from it and disposes it; read errors are
            // logged and swallowed, so the caller gets no exception.
            using (var profile = new ASCOM.Utilities.Profile(true))
            {
                try
                {
                    ReadProfile(profile);
                }
                catch (Exception ex)
                {
                    LogError(ex, nameof(ReadProfile));
                }
            }
        }

        /// <summary>
        /// Writes driver's profile
        /// </summary>
        public virtual void WriteProfile()
        {
            // Same pattern as ReadProfile: subclass write errors are logged and not passed to the
            // caller.
            using (var profile = new ASCOM.Utilities.Profile(true))
            {
                try
                {
                    WriteProfile(profile);
                }
                catch (Exception ex)
                {
                    LogError(ex, nameof(WriteProfile));
                }
            }
        }

        protected abstract void ReadProfile(ASCOM.Utilities.Profile driverProfile);
        protected abstract void WriteProfile(ASCOM.Utilities.Profile driverProfile);
    }
}
