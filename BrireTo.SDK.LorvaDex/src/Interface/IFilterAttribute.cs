/*
 * Generic contract for an attribute that exposes one read-only Value of type T.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IFilterAttribute<T>
    {
        T Value { get; }
    }
}
