/*
 * Meta block whose content is a settable list of ChartInfo entries.
 */
using BrireTo.SDK.LorvaDex.MetaData;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IChartMetaBlock : IMetaBlock
    {
        IList<ChartInfo> Charts { get; set; }
    }
}
