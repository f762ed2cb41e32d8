/*
 * Wraps a Windows multimedia timer from winmm.dll and raises Elapsed each time it fires, once or
 * periodically. Start stops any running timer and registers a new one, storing its id, where 0
 * means no timer. Stop and Dispose kill the timer by that id. Handlers run on the native timer's
 * callback thread.
 */
namespace ElvoLor
{
    using System;
    using System.Runtime.InteropServices;

    public class HighPrecisionTimer : IDisposable
    {
        private bool _disposed;
        private uint _id;
        /// <summary>
        /// Holds the callback delegate so the garbage collector does not reclaim it while the
        /// native timer still calls it.
        /// </summary>
        private readonly TimerCallback _thisCb;

        #region Dll Imports
        private const string WinmmDll = "winmm.dll";

        [DllImport(WinmmDll, CharSet = CharSet.Auto)]
        private static extern uint timeSetEvent(uint delay, uint resolution, TimerCallback handler, UIntPtr user, uint eventType);

        [DllImport(WinmmDll, CharSet = CharSet.Auto)]
        private static extern uint timeKillEvent(uint id);
        #endregion

        #region Events, delegates
        /// <summary>
        /// OneShot and CallbackFunction are both 0, so only Periodic changes the flags passed to
        /// timeSetEvent.
        /// </summary>
        [Flags]
        public enum EventType : uint
        {
            OneShot = 0, 
            Periodic = 1, 
            CallbackFunction = 0
        }

        private delegate void TimerCallback(uint id, uint msg, UIntPtr user, UIntPtr dw1, UIntPtr dw2);

        public event EventHandler Elapsed
        {
            add
            {
                ElapsedEvent += value;
            }
            remove
            {
                ElapsedEvent -= value;
            }
        }

        protected virtual void OnTimer(EventArgs e)
        {
            ElapsedEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Starts with an empty handler. Dispose sets it to null, and OnTimer's null check then
        /// ignores late callbacks.
        /// </summary>
        private event EventHandler ElapsedEvent = delegate { };
        #endregion

        #region Constructors
        public HighPrecisionTimer()
        {
            _thisCb = CallbackFunc;
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// From Dispose, Stop kills the timer under the lock; from the finalizer the id is killed
        /// directly.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Stop();
                }
                else if (_id != 0)
                {
                    timeKillEvent(_id);
                    _id = 0;
                }
            }

        ElapsedEvent = null;
            _disposed = true;
        }

        ~HighPrecisionTimer()
        {
            Dispose(false);
        }
        #endregion

        public void Stop()
        {
            lock (this)
            {
                if (_id != 0)
                {
                    timeKillEvent(_id);
                    _id = 0;
                }
            }
        }

        public void Start(uint ms, bool repeat)
        {
            // Stopping first means one instance owns at most one native timer.
            Stop();

            var e = EventType.OneShot;
            if (repeat)
            {
                e = EventType.Periodic;
            }

            lock (this)
            {
              // A resolution of 0 asks for the greatest accuracy. An id of 0 means registration
              // failed, and the exception leaves _id at 0.
              _id = timeSetEvent(ms, 0, _thisCb, UIntPtr.Zero, (uint)e);
              if (_id == 0)
              {
                    throw new Exception("timeSetEvent error");
              }
            }
        }

        private void CallbackFunc(uint uTimerID, uint uMsg, UIntPtr dwUser, UIntPtr dw1, UIntPtr dw2)
        {
            OnTimer(new EventArgs());
        }
    }
}
