/*
 * Async polling helpers. Run retries a predicate up to tries times (20 by default). WaitUntil
 * awaits a precondition, and its timed overload returns a bool result.
 */
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IAsyncConditional
    {
        Task Run(Func<bool> func, int tries = 20);
        Task WaitUntil(Func<bool> precondition);
        Task<bool> WaitUntil(Func<bool> precondition, TimeSpan timeout);
    }
}
