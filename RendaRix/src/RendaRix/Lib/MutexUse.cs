namespace RendaRix.Lib
{
    /// <summary>
    ///  An IDisposable class that wraps a given mutex object and releases it automatically.
    /// </summary>
    internal class MutexUse : System.IDisposable
    {
        readonly CMutexAL _mutex;

        /// <summary>
        /// A null mutex is allowed. In that case nothing is locked or unlocked.
        /// </summary>
        public MutexUse(CMutexAL mutex)
        {
            _mutex = mutex;

            if (_mutex != null)
                _mutex.Lock();
        }

        public void Dispose()
        {
            if (_mutex != null)
                _mutex.Unlock();
        }
    }
}
