/*
 * Metadata block tagged EditBands that keeps edit bands in a SortedList keyed by int. Enumeration
 * runs in ascending key order, and Add with an existing key throws.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class EditBandMetaBlock : IMetaBlock, IEditBandMetaBlock
    {
        private SortedList<int, EditBandInfo> _editbands;

        public BlockTag BlockTag { get; set; }

        public SortedList<int, EditBandInfo> EditBands
        {
            get => _editbands;
            set => _editbands = value;
        }

        /// <summary>
        /// A plain flag that nothing here sets, so it starts false.
        /// </summary>
        public bool EndAdjusted { get; set; }

        public EditBandMetaBlock()
        {
            BlockTag = BlockTag.EditBands;
            _editbands = new SortedList<int, EditBandInfo>();
        }
    }
}
