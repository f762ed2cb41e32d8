using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RendaRix
{
    /// <summary>
    /// A simple logging interface.
    /// This is compatible with log4net BUT requires that the CallerMemberName and trace parameters
    /// (if any) be explicitly supplied.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Writes an ERROR log
        /// </summary>
        /// <param name="message">
        /// The message to log
        /// </param>
        /// <param name="functionName">
        /// __LINE__ macro information goes here
        /// </param>
        /// <param name="trace">
        /// Whether to capture a stack trace into the 'extended information' field
        /// </param>
        void Error(string message, [CallerMemberName] string functionName = null, bool trace = true);

        /// <summary>
        /// Writes an ERROR log from a System.Exception
        /// </summary>
        /// <param name="exception">
        /// The exception to log from - message comes from exception.Message
        /// </param>
        /// <param name="functionName">
        /// __LINE__ macro information goes here
        /// </param>
        /// <param name="trace">
        /// Whether to capture a stack trace into the 'extended information' field (ignored, always true)
        /// </param>
        void Error(Exception exception, [CallerMemberName] string functionName = null, bool trace = true);

        /// <summary>
        /// Writes an ERROR log from a message and exception
        /// </summary>
        /// <param name="message">
        /// The message
        /// </param>
        /// <param name="exception">
        /// The exception to log from - exception.StackTrace will appear when stackTrace=true
        /// </param>
        /// <param name="functionName">
        /// __LINE__ macro information goes here
        /// </param>
        /// <param name="trace">
        /// Whether to capture a stack trace into the 'extended information' field
        /// </param>
        void Error(string message, Exception exception, [CallerMemberName] string functionName = null, bool trace = true);

        /// <summary>
        /// As per the log4net warning log with the addition of functionName to simulate the __LINE__ call (this is NOT log4net compatible)
        /// </summary>
        /// <param name="message">
        /// Message to be appended
        /// </param>
        /// <param name="functionName">
        /// __LINE__ macro information goes here
        /// </param>
        /// <param name="trace">
        /// Whether to capture a stack trace into the 'extended information' field (ignored, always true)</param>
        void Warning(string message, [CallerMemberName] string functionName = null, bool trace = true);

        /// <summary>
        /// As per the log4net information log with the addition of functionName to simulate the __LINE__ call (this is NOT log4net compatible)
        /// </summary>
        /// <param name="message">Message to be appended</param>
        /// <param name="functionName">__LINE__ macro information goes here</param>
        /// <param name="trace">
        /// Whether to capture a stack trace into the 'extended information' field (ignored, always true)
        /// </param>
        void Info(string message, [CallerMemberName] string functionName = null, bool trace = true);
    }
}
