/*
 * Lets one thread wait with a timeout until another thread reports that an operation ended or was
 * cancelled. Signal sets one of two manual-reset events, Wait blocks on all three events at once
 * and maps which one fired to an EIOSWAIT value, and Reset clears them for the next use.
 */
using System;
using System.Threading;

namespace RendaRix.Lib
{
    /// <summary>
    /// Windows implementation of OS wait object
    /// </summary>
    internal class CWinOSWaitObject : IOSWaitObject, IDisposable
    {
        private readonly EventWaitHandle _waitEvent;
        private readonly EventWaitHandle _endedEvent;
        private readonly EventWaitHandle _cancelledEvent;

        public CWinOSWaitObject()
        {
            // The events are unnamed, so each instance owns its own set. All three are
            // manual-reset and stay signalled until Reset is
            // called.
            _waitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            _endedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            _cancelledEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        }
        public void Dispose()
        {
            _waitEvent?.Close();
            _endedEvent?.Close();
            _cancelledEvent?.Close();
        }

        public void Reset()
        {
            _waitEvent?.Reset();
            _endedEvent?.Reset();
            _cancelledEvent?.Reset();
        }

        /// <summary>
        /// Reasons other than Ended and Cancelled are ignored. Because the events are manual-reset,
        /// every later Wait returns at once until Reset is called.
        /// </summary>
        public void Signal(EIOSSIGNAL eReason)
        {
            switch (eReason)
            {
                case EIOSSIGNAL.Ended:
                    _endedEvent?.Set();
                    break;
                case EIOSSIGNAL.Cancelled:
                    _cancelledEvent?.Set();
                    break;
            }
        }

        public EIOSWAIT Wait(uint timeoutMs)
        {
            EIOSWAIT retSignal = EIOSWAIT.Error;

            // WaitAny reports the lowest index among the signalled handles, so if both Ended and
            // Cancelled are set, Ended is returned. The uint-to-int cast is unchecked by default,
            // so uint.MaxValue becomes -1, which WaitAny treats as an infinite wait.
            int notify = WaitHandle.WaitAny(new WaitHandle[]{_waitEvent, _endedEvent, _cancelledEvent}, (int)timeoutMs);
            if(WaitHandle.WaitTimeout == notify)
            {
                retSignal = EIOSWAIT.Timeout;
            }
            else if (notify >= 0 && notify < 3)
            {
                switch (notify)
                {
                    // Index 0, _waitEvent, falls to the default case and yields Error; Signal has
                    // no reason that sets it.
                    case 1:
                        retSignal = EIOSWAIT.Ended;
                        break;
                    case 2:
                        retSignal = EIOSWAIT.Cancelled;
                        break;
                    default:
                        retSignal = EIOSWAIT.Error;
                        break;
                }
            }

            return retSignal;
        }
    }
}
