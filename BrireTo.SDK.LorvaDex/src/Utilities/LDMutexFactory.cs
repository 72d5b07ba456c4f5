/*
 * Returns a named, system-wide mutex on Windows and an unnamed, process-local one elsewhere,
 * reporting through created whether a new mutex was made.
 */
using System.Threading;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LDMutexFactory
    {
        public static Mutex GetMutex(bool initiallyOwned, string name, out bool created)
        {
            if (OSHelpers.IsWindows())
            {
                var mutex = new Mutex(initiallyOwned, name, out bool c);
                created = c;
                return mutex;
            }
            else
            {
                // An unnamed mutex is new on every call, so created is true on this path
                // regardless of other processes.
                created = true;
                //  For non-Windows OS use a local mutex that isn't system-wide
                return new Mutex(initiallyOwned);
            }
        }
    }
}
