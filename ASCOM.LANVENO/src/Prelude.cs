/*
 * Exception-wrapping helpers that run an action or function, send any failure to optional log
 * delegates, and then either swallow it or rethrow it. The delegates are static fields assigned
 * from outside, and while one is null its log call is skipped. On failure every Try overload
 * follows the same order: onError, then logging, then the optional rethrow, with onFinally last
 * whenever the try block was entered.
 */
using System;
using System.Runtime.CompilerServices;
using LANVENO.Server.Contracts;

// The focuser and filter wheel drivers set the log delegates and use Ext; the local server's setup view models override internal members; the tests reach the Kepler driver's.
[assembly: InternalsVisibleTo("ASCOM.LANVENO.Focuser"), InternalsVisibleTo("ASCOM.LANVENO.FilterWheel"), InternalsVisibleTo("ASCOM.LANVENO.LocalServer"), InternalsVisibleTo("Tests")]

namespace ASCOM.LANVENO
{
    public static class Prelude
    {
        /// <summary>
        /// The compiler fills caller with the calling member's name, so the log names the method
        /// that called Try, not Try itself. A null action is skipped, but onFinally still runs.
        /// </summary>
        public static void Try(Action action, [CallerMemberName] string caller = "", string message = "",
            Action<Exception> onError = null, Action onFinally = null, bool trace = true, bool rethrow = false)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                onError?.Invoke(e);
                if (trace)
                {
                    // A blank or whitespace-only message selects LogError with just the exception;
                    // any other text goes to LogErrorMsg with the exception attached.
                    if (message.IsNullOrWhiteSpace())
                        LogError?.Invoke(e, caller);
                    else
                        LogErrorMsg?.Invoke(message, e, caller);
                }

                // A bare throw keeps the original stack trace, and onFinally still runs before the
                // exception leaves.
                if (rethrow)
                    throw;
            }
            finally
            {
                onFinally?.Invoke();
            }
        }

        /// <summary>
        /// Same handling as the parameterless overload, with arg handed to action.
        /// </summary>
        public static void Try<T>(Action<T> action, T arg, [CallerMemberName] string caller = "", string message = "",
            Action<Exception> onError = null, Action onFinally = null, bool trace = true, bool rethrow = false)
        {
            try
            {
                action?.Invoke(arg);
            }
            catch (Exception e)
            {
                onError?.Invoke(e);
                if (trace)
                {
                    if (message.IsNullOrWhiteSpace())
                        LogError?.Invoke(e, caller);
                    else
                        LogErrorMsg?.Invoke(message, e, caller);
                }

                if (rethrow)
                    throw;
            }
            finally
            {
                onFinally?.Invoke();
            }
        }

        public static void Try<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2, [CallerMemberName] string caller = "",
            string message = "", Action<Exception> onError = null, Action onFinally = null, bool trace = true,
            bool rethrow = false)
        {
            try
            {
                action?.Invoke(arg1, arg2);
            }
            catch (Exception e)
            {
                onError?.Invoke(e);
                if (trace)
                {
                    if (message.IsNullOrWhiteSpace())
                        LogError?.Invoke(e, caller);
                    else
                        LogErrorMsg?.Invoke(message, e, caller);
                }

                if (rethrow)
                    throw;
            }
            finally
            {
                onFinally?.Invoke();
            }
        }

        /// <summary>
        /// Returns func's result, or default(T) after a failure that is caught and not rethrown,
        /// for example 0 for int or null for string. A caller cannot tell that apart from a real
        /// default result.
        /// </summary>
        public static T Try<T>(Func<T> func, [CallerMemberName] string caller = "", string message = "",
            Action<Exception> onError = null, Action onFinally = null, bool trace = true, bool rethrow = false)
        {
            // A null func returns default(T) before the try block, so onFinally is not called in
            // this case, unlike in the Action overloads.
            if (func == null) return default(T);
            try
            {
                return func();
            }
            catch (Exception e)
            {
                onError?.Invoke(e);
                if (trace)
                {
                    if (message.IsNullOrWhiteSpace())
                        LogError?.Invoke(e, caller);
                    else
                        LogErrorMsg?.Invoke(message, e, caller);
                }

                if (rethrow)
                    throw;
            }
            finally
            {
                onFinally?.Invoke();
            }

            return default(T);
        }

        /// <summary>
        /// The level defaults to Debug. Because caller is a CallerMemberName parameter, calling the
        /// delegate without it fills in the invoking member's name.
        /// </summary>
        internal delegate void LogMessageDelegate(string message, [CallerMemberName] string caller = "",
            LanvenoLogLevel level = LanvenoLogLevel.Debug);

        internal delegate void LogErrorDelegate(Exception ex, [CallerMemberName] string caller = "");

        internal delegate void LogErrorMsgDelegate(string message, Exception ex, [CallerMemberName] string caller = "");

        /// <summary>
        /// Every call in this class uses ?. on these fields, so leaving them unset only turns
        /// logging off.
        /// </summary>
        internal static LogMessageDelegate LogMessage;
        internal static LogErrorDelegate LogError;
        internal static LogErrorMsgDelegate LogErrorMsg;
    }
}
