using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Runs an async method to its end from synchronous code. The task runs on the thread pool, so
    /// a caller's synchronisation context cannot deadlock it; exceptions come out unwrapped.
    /// </summary>
    public static class AsyncHelper
    {
        public static T RunSync<T>(Func<Task<T>> func) => Task.Run(func).GetAwaiter().GetResult();

        public static void RunSync(Func<Task> func) => Task.Run(func).GetAwaiter().GetResult();
    }
}
