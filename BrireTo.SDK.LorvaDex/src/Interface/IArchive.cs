/*
 * Serialize takes another IArchive as its argument, so an object serializes through a peer of the
 * same interface.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{

    public interface IArchive
    {
        void Serialize(IArchive ar);
    }
}
