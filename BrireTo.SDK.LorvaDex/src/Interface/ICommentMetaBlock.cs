/*
 * Meta block whose content is a settable list of MarkerInfo entries.
 */
using BrireTo.SDK.LorvaDex.MetaData;
using System.Collections.Generic;

namespace  BrireTo.SDK.LorvaDex.Interface
{
    public interface ICommentMetaBlock : IMetaBlock
    {
        List<MarkerInfo> Markers { get; set; }
    }
}
