/*
 * Small extension helpers: collection refills marshalled onto the UI thread, wrappers that swallow
 * or hand off exceptions, and null or empty checks. AddRange runs through OnUiThread, which uses
 * the static Dispatcher, so that property has to be assigned before either is called.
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
        /// OnUiThread and AddRange marshal to this dispatcher, and they read it without a null
        /// check, so it must be set before they are used.
        /// </summary>
        internal static Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// With initialize true (the default), the collection is cleared first, so the call
        /// replaces its contents. With false, the items are appended. The items are enumerated on
        /// the UI thread.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> list, IEnumerable<T> items, bool initialize = true)
        {
            OnUiThread(() =>
                       {
                           if (initialize)
                           {
                               list.Clear();
                           }

                           foreach (var item in items)
                           {
                               list.Add(item);
                           }
                       });
        }

        public static void OnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action?.Invoke();
            }
            else
            {
                Dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Runs the action and discards any exception it throws.
        /// </summary>
        public static void TryC(Action action, string message = "Failed")
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// onCatch receives the exception instead of it propagating, and onFinally runs whether or
        /// not the action threw. Null callbacks are skipped.
        /// </summary>
        public static void Try(Action action, Action<Exception> onCatch = null, Action onFinally = null)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                onCatch?.Invoke(ex);
            }
            finally
            {
                onFinally?.Invoke();
            }
        }

        /// <summary>
        /// Calls the action with input only when input is not null.
        /// </summary>
        public static void Do<T>(this T input, Action<T> action)
        {
            if (input != null)
            {
                action?.Invoke(input);
            }
        }

        /// <summary>
        /// True for a null collection as well as for one whose Count is 0.
        /// </summary>
        public static bool IsNullOrEmpty(this ICollection array)
        {
            return !(array != null && array.Count > 0);
        }

        /// <summary>
        /// Unlike IsNullOrEmpty, this expects a non-null collection and reads Count directly.
        /// </summary>
        public static bool IsEmpty(this ICollection array)
        {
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
