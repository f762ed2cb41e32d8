/*
 * Marshals actions onto a UI dispatcher that Init captures once from its calling thread, and a
 * second Init throws. Invoke runs the action inline when nothing is captured or the caller already
 * owns that thread; otherwise it blocks until the dispatcher has run it.
 */
using System;
using System.Windows.Threading;

// ReSharper disable once CheckNamespace

namespace ASCOM.LANVENO.Kepler.LanvenoServer
{
    public static class AsyncWorkManager
    {
        /// <summary>
        /// Gets or sets dispatcher for UI thread
        /// </summary>
        private static Dispatcher UiDispatcher { get; set; }

        /// <summary>
        /// Init UI Dispatcher
        /// </summary>
        public static void Init()
        {
            lock (Locker)
            {
                if (UiDispatcher != null)
                    throw new InvalidOperationException("UI Dispatcher object could not be initialized twice");

                UiDispatcher = Dispatcher.CurrentDispatcher;
            }
        }

        public static void Invoke(Action action)
        {
            if (UiDispatcher == null || UiDispatcher.CheckAccess())
            {
                // A null action is skipped on this inline path.
                action?.Invoke();
                return;
            }

            UiDispatcher.Invoke(action);
        }

        private static readonly object Locker = new object();
    }
}
