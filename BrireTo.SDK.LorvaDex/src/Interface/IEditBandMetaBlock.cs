/*
 * Meta block holding edit bands in a SortedList keyed by int, so they enumerate in key order, plus
 * an EndAdjusted flag.
 */
using BrireTo.SDK.LorvaDex.MetaData;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IEditBandMetaBlock : IMetaBlock
    {
        SortedList<int, EditBandInfo> EditBands { get; set; }
        bool EndAdjusted { get; set; }
    }
}
