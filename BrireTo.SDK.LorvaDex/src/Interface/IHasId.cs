/*
 * Contract for any object that exposes a read-only int Id.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IHasId
    {
        int Id { get; }
    }
}
