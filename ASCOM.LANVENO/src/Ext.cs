/*
 * Static helpers shared by the driver: running work on the UI thread through a Dispatcher that
 * callers must assign first, running calls with their exceptions caught, calling an action only
 * for non-null input, and null or empty checks for collections and strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Threading;

namespace ASCOM.LANVENO
{
    internal static class Ext
    {
        /// <summary>
        /// Must be set before OnUiThread or AddRange runs, because both read it without a null
        /// check.
        /// </summary>
        internal static Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// The clear and every add run as one dispatched action, so a collection bound to the UI is
        /// changed only on the Dispatcher's thread, and a lazy items sequence is enumerated there
        /// too. With initialize false, items are appended to what is already there.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> list, IEnumerable<T> items, bool initialize = true)
        {
            OnUiThread(() =>
            {
                if (initialize) list.Clear();
                foreach (var item in items) list.Add(item);
            });
        }

        /// <summary>
        /// Runs inline when already on the Dispatcher's thread; otherwise the caller blocks until
        /// the UI thread has run the action.
        /// </summary>
        public static void OnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess()) action?.Invoke();
            else Dispatcher.Invoke(action);
        }

        public static void TryC(Action action, string message = "Failed")
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception)
            {
            }
        }

        public static void Try(Action action, Action<Exception> onCatch = null, Action onFinally = null)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                onCatch?.Invoke(e);
            }
            finally
            {
                onFinally?.Invoke();
            }
        }

        public static void Do<T>(this T input, Action<T> action)
        {
            if (input == null) return;

            action?.Invoke(input);
        }

        public static bool IsNullOrEmpty(this ICollection array)
        {
            return !(array != null && array.Count > 0);
        }

        public static bool IsEmpty(this ICollection array)
        {
            // Unlike IsNullOrEmpty, a null collection is not handled, because Count is read
            // directly.
            return array.Count <= 0;
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
