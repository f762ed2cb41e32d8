/*
 * Base for driver objects that forward changes to an internal server client of type T, with the
 * same logging, disposal and profile wrappers as DriverBase. Subclasses provide Client,
 * AscomDriver, LogName and the overloads that take a Profile. ServerCommand works as a flag:
 * SendMessageToServer runs its action on Client only when called with the flag set and Client is
 * not null, and it clears ServerCommand while the action runs. ReadProfile and WriteProfile clear
 * the flag while the subclass works with the profile and then set it to true, whatever it was
 * before.
 */
using System;
using System.Text;

namespace LANVENO.Server.Contracts
{
	public abstract class InternalServerDriverBase<T> where T : class
    {
        private ASCOM.Utilities.TraceLogger _log;
        protected bool Disposed { get; private set; }
        /// <summary>
        /// Null means no client, and CheckClientState and SendMessageToServer then treat that as
        /// nothing to send to.
        /// </summary>
        protected abstract T Client { get;  }
        /// <summary>
        /// Decides whether SendMessageToServer&lt;T1&gt; sends. It starts false, so nothing is
        /// forwarded until a caller sets it or a profile wrapper's finally sets it to true.
        /// </summary>
        public bool ServerCommand { get; set; }
        protected abstract AscomDriver AscomDriver { get; }
        public ASCOM.Utilities.TraceLogger LogFile => _log;
        public LanvenoLogLevel LogLevel { get; set; } = LanvenoLogLevel.Information;
        /// <summary>
        /// True only when LogLevel lets Verbose messages through, as LogMessage gates them.
        /// </summary>
        public bool IsTraceEnabled => LogLevel <= LanvenoLogLevel.Verbose;
        public virtual bool IsLogEnabled
        {
            get
            {
                return _log?.Enabled ?? false;
            }
            set
            {
                if(_log != null) _log.Enabled = value;
            }
        }
        private string _logStart = string.Empty;
        protected abstract string LogName { get; }


        protected InternalServerDriverBase()
        {
            InitializeLog();
        }

        private void InitializeLog()
        {
            try
            {
                _log = new ASCOM.Utilities.TraceLogger("", LogName);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }

            IsLogEnabled = true;
        }

		/// <summary>
		/// Returns true if internal server client is not null
		/// </summary>
        protected bool CheckClientState()
        {
            return (Client != null);
        }

        /// <summary>
        /// Stores arg1 in the caller's backing field, then attempts a send with the current
        /// ServerCommand whether or not the value changed; the field keeps the new value even when
        /// the send is skipped or fails.
        /// </summary>
        protected void SendMessageToServer<T1>(ref T1 property, T1 arg1, Action<T> action)
        {
            if (!Equals(property, arg1)) property = arg1;
            SendMessageToServer(action, ServerCommand);
        }

        /// <summary>
        /// Returns true only when isServerCommand is true, Client is not null and the action runs
        /// without throwing; called with the default false it returns false and does nothing.
        /// </summary>
        protected bool SendMessageToServer(Action<T> action, bool isServerCommand = false)
        {
            bool result = false;
            if (!isServerCommand) return result;

            if (!CheckClientState()) return false;

            // Saved so the flag can be restored after the action, whether or not it fails.
            var saveCommand = ServerCommand;
            try
            {
                // Cleared during the action, so any SendMessageToServer<T1> call made while it
                // runs sees false and sends nothing.
                ServerCommand = false;
                action?.Invoke(Client);
                result = true;
            }
            catch (Exception ex)
            {
                LogError(ex, nameof(SendMessageToServer));
            }
            // Reached on both success and failure, because the catch does not rethrow.
            ServerCommand = saveCommand;
            return result;
        }

        public virtual void Dispose()
        {
            // Logged before the logger is disposed below.
            LogMessage("disposing", nameof(Dispose), LanvenoLogLevel.Information);

            try
            {
                IsLogEnabled = false;
                // After this the ?. log calls skip the ASCOM log, and Trace output stops because
                // IsLogEnabled reads false.
                Dispose(ref _log);
                Disposed = true;
            }
            catch (Exception e)
            {
                LogError(e, nameof(Dispose));
            }
        }

        /// <summary>
        /// Named T1 so it does not hide the class parameter T; resets the field to default so a
        /// repeated call does nothing.
        /// </summary>
        protected void Dispose<T1>(ref T1 disposable) where T1 : IDisposable
        {
            try
            {
                disposable?.Dispose();
                disposable = default(T1);
            }
            catch (Exception e)
            {
                LogError(e, nameof(Dispose));
            }
        }

        #region Logging
        protected void LogStart(string message, [System.Runtime.CompilerServices.CallerMemberName] string funcName = "")
        {
            // Unlike LogMessage and LogError, this call does not check _log for null first.
            _log.LogStart(funcName, message);
            // Saved for the matching LogFinish, which writes it as one Trace line with the finish
            // text.
            _logStart = "INFO:  " + AscomDriver.ToString().ToUpper() + ": " + funcName + "\t" + message;
        }

        protected void LogFinish(string message)
        {
            _log.LogFinish(message);
            System.Diagnostics.Trace.WriteLineIf(IsLogEnabled, _logStart + message);
            // Cleared so a later LogFinish without a LogStart writes only its own text.
            _logStart = string.Empty;
        }

        public void LogMessage(string message, [System.Runtime.CompilerServices.CallerMemberName] string funcName = "", LanvenoLogLevel level = LanvenoLogLevel.Information)
        {
            // Same gate that IsTraceEnabled uses: a Verbose message passes only when LogLevel is
            // Verbose or lower.
            if (LogLevel > level) return;
            _log?.LogMessage(funcName, message);
            System.Diagnostics.Trace.WriteLineIf(IsLogEnabled, "INFO:  " + AscomDriver.ToString().ToUpper() + ": " + funcName + "()\t" + message);
        }

        public void LogError(string message = "", Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string funcName = "")
        {
            // Builds "message - Exception: 'text'", leaving out the parts that are blank or null;
            // it is not filtered by LogLevel.
            var sb = new StringBuilder();
            var start = false;
            if (!string.IsNullOrWhiteSpace(message))
            {
                sb.Append(message);
                start = true;
            }

            if (ex != null)
            {
                if(start) sb.Append(" - ");
                sb.Append("Exception: '" + ex.Message + "'");
            }
            _log?.LogIssue(funcName, sb.ToString());
            System.Diagnostics.Trace.WriteLineIf(IsLogEnabled, $"ERROR: {AscomDriver.ToString().ToUpper()}: {funcName}()\t{sb}");
        }

        public void LogError(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string funcName = "")
        {
            // A null exception gives an empty message, but the entry is still written.
            var message = ex != null ? "Exception: '" + ex.Message + "'" : string.Empty;
            _log?.LogIssue(funcName, message);
            System.Diagnostics.Trace.WriteLineIf(IsLogEnabled, "ERROR: " + AscomDriver.ToString().ToUpper() + ": " + funcName + "()\t" + message);
        }
        #endregion
        public void ReadProfile()
        {
            using (var profile = new ASCOM.Utilities.Profile(true))
            {
                // Any send made while the subclass reads sees false and does nothing.
                ServerCommand = false;
                try
                {
                    ReadProfile(profile);
                }
                catch (Exception ex)
                {
                    LogError(ex, nameof(ReadProfile));

                }
                finally
                {
                    // Always true after this point, even if the flag was false before the call, so
                    // later changes are forwarded.
                    ServerCommand = true;
                }
            }
        }

        public void WriteProfile()
        {
            using (var profile = new ASCOM.Utilities.Profile(true))
            {
                // Any send made while the subclass writes sees false and does nothing.
                ServerCommand = false;
                try
                {
                    WriteProfile(profile);
                }
                catch (Exception ex)
                {
                    LogError(ex, nameof(WriteProfile));

                }
                finally
                {
                    // Like ReadProfile, this leaves ServerCommand true whatever it was on entry.
                    ServerCommand = true;
                }
            }
        }

        protected abstract void ReadProfile(ASCOM.Utilities.Profile driverProfile);
        protected abstract void WriteProfile(ASCOM.Utilities.Profile driverProfile);
    }
}
