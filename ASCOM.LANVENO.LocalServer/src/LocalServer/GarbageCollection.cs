/*
 * Forces full garbage collection repeatedly: each pass collects, waits for finalizers, and
 * collects again. It sleeps the interval in milliseconds between passes and does one final pass
 * after cancellation. GCWatch blocks its calling thread.
 */
using System;
using System.Threading;

namespace ASCOM.LocalServer
{
    internal class GarbageCollection
    {
        private readonly int _interval;

        public GarbageCollection(int interval)
        {
            _interval = interval;
        }

        public void GCWatch(CancellationToken token)
        {
            bool cancelled = false;
            while (!cancelled)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                // WaitOne returns true as soon as the token is cancelled and false when the
                // interval times out.
                cancelled = token.WaitHandle.WaitOne(_interval);
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
