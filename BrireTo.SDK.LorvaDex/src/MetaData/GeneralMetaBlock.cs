/*
 * Metadata block tagged GeneralInfo that wraps a single GeneralInfo record. The record is created
 * empty in the constructor but can later be replaced, even with null.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class GeneralMetaBlock : IMetaBlock, IGeneralMetaBlock
    {
        public BlockTag BlockTag { get; set; }
        public GeneralInfo GeneralInfo { get; set; }

        /// <summary>
        /// Creates a new GeneralMetaBlock
        /// </summary>
        public GeneralMetaBlock()
        {
            BlockTag = BlockTag.GeneralInfo;
            GeneralInfo = new GeneralInfo();
        }
    }
}
