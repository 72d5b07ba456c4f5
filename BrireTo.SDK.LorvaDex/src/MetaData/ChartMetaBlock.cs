/*
 * Metadata block tagged ChartInfo that holds a list of chart entries. The list starts empty and
 * can be added to.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class ChartMetaBlock : IMetaBlock, IChartMetaBlock
    {
        public BlockTag BlockTag { get; set; }

        private IList<ChartInfo> _charts;
        public IList<ChartInfo> Charts
        {
            get => _charts;
            // The setter replaces the list wholesale and does not reject null.
            set => _charts = value;
        }

        /// <summary>
        /// Creates a new ChartMetaBlock
        /// </summary>
        public ChartMetaBlock()
        {
            BlockTag = BlockTag.ChartInfo;
            _charts = new List<ChartInfo>();
        }
    }
}
