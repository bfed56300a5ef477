using System.Threading;

namespace Docker
{
    /// <summary>
    /// Lets one instance of the program run per user session: the first to take the named mutex
    /// keeps it until Release.
    /// </summary>
    public static class ApplicationSingleton
    {
        private const string MutexName = @"Local\Docker.GUI.Singleton";
        private static Mutex _mutex;

        /// <summary>
        /// True when this process now holds the lock, false when another instance holds it.
        /// </summary>
        public static bool Start()
        {
            var mutex = new Mutex(true, MutexName, out var createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return false;
            }

            _mutex = mutex;
            return true;
        }

        /// <summary>
        /// Does nothing when the lock was not taken.
        /// </summary>
        public static void Release()
        {
            if (_mutex == null)
            {
                return;
            }

            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
