/*
 * Exposes a Task that callers await until an object's asynchronous setup completes.
 */
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IAsyncInitialization
    {
        Task Initialization { get; }
    }
}
