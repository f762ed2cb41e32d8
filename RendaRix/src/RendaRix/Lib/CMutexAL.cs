/*
 * Wraps a System.Threading.Mutex: Lock blocks until the mutex is owned, LockNoWait tries once
 * without waiting, Unlock reports failure instead of throwing, and Dispose closes the handle.
 */
using System.Threading;

namespace RendaRix.Lib
{
    /// <summary>
    /// Description of CMutexAL.
    /// </summary>
    internal class CMutexAL : System.IDisposable
    {  
        readonly Mutex _mutex;

        public CMutexAL()
        {
            _mutex = new Mutex();            
        }

        public bool Lock()
        {            
            // A timeout of -1 means wait without limit.
            return _mutex.WaitOne(-1);
        }

        public bool LockNoWait()
        {
            return _mutex.WaitOne(0);           
        }

        public bool Unlock()
        {
            bool retval = true;

            try {
                // ReleaseMutex throws when the calling thread does not own the mutex; the catch
                // turns that into a false result.
                _mutex.ReleaseMutex();

            }catch (System.Exception )
            {
                retval = false;
            }

            return retval;
        }

        public void Dispose()
        {
            _mutex.Close();            
        }
    }
}
