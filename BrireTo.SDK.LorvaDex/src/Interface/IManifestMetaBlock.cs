/*
 * A meta block that also holds a list of MetaBlockInfo entries, and the list itself is settable.
 */
using System.Collections.Generic;

using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IManifestMetaBlock : IMetaBlock
    {
	IList<MetaBlockInfo> BlockList { get; set; }
    }
}
