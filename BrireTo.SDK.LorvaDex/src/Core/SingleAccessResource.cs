/*
 * Takes a named system-wide mutex in the constructor and holds it until Dispose, so code inside a
 * using block around an instance excludes other holders of the same name, in this or other
 * processes. Construction throws TimeoutException when the lock is not had in time.
 */
using System;
using System.Reflection;
using System.Threading;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class SingleAccessResource : IDisposable
    {
        /// <summary>
        /// Every instance made without a name shares this one lock.
        /// </summary>
        private static string DefaultResourceId = Assembly.GetExecutingAssembly().FullName;

        public SingleAccessResource()
            : this(0)
        {

        }

        public SingleAccessResource(int timeOut)
            : this(timeOut, DefaultResourceId)
        {

        }

        public SingleAccessResource(int timeOut, string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
            {
                throw new ArgumentNullException("resourceId cannot be null or empty!");
            }
            // For resourceId "abc" the name is Global\{abc}; the Global\ prefix makes the mutex
            // visible across sessions on Windows.
            var resourceName = $@"Global\{{{resourceId}}}";

            //From MSDN: If the named mutex is a local mutex, the mutex is permitted only in the same session that called the constructor.
            this._mutex = new Mutex(false, resourceName, out _);

            try
            {
                // A zero timeout, the default, tries once without waiting; any negative value
                // waits forever.
                timeOut      = timeOut < 0 ? Timeout.Infinite : timeOut;
                this._hasHandle = this._mutex.WaitOne(timeOut, false);
                if (!this._hasHandle)
                {
                    throw new TimeoutException("Timeout waiting for exclusive access on SingleAccessResource");
                }
            }
            catch (AbandonedMutexException ex)
            {
                //The mutex was abandoned in another process, it still gets acquired
                var _ = ex.Message;
                // An abandoned mutex is still owned by this thread after the wait, so it must be
                // released on dispose.
                this._hasHandle = true;
            }
        }

        protected void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing && this._mutex != null)
                {
                    if (this._hasHandle)
                    {
                        // ReleaseMutex must run on the thread that acquired the mutex, so dispose
                        // on that same thread.
                        this._mutex.ReleaseMutex();
                    }

                    this._mutex.Close();
                }

                this.isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private Mutex _mutex;
        private bool _hasHandle = false;
        private bool isDisposed = false;
    }
}
