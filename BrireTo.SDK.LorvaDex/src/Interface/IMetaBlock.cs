/*
 * The base contract for meta blocks: each one carries a settable BlockTag, which
 * IManifestMetaBlock builds on.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IMetaBlock
    {
        BlockTag BlockTag { get; set; }
    }
}
