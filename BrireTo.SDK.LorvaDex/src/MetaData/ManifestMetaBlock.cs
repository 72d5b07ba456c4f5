/*
 * Manifest-tagged metadata block that lists MetaBlockInfo entries and records two stream positions
 * and a version string. The list starts empty, Version starts null, and both positions start at
 * zero.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class ManifestMetaBlock : IMetaBlock, IManifestMetaBlock
    {
        /// <summary>
        /// A fixed readonly field, separate from the settable Version property, which the
        /// constructor leaves unset.
        /// </summary>
        public readonly string AppVersion = "4.6.2";

        private IList<MetaBlockInfo> _blockList;

        public BlockTag BlockTag { get; set; }
        public IList<MetaBlockInfo> BlockList
        {
            get => _blockList;
            set => _blockList = value;
        }

        public long EndOfMeterDataPos { get; set; }
        public long NextMetaBlockPos { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Creates a new ManifestMetaBlock
        /// </summary>
        public ManifestMetaBlock()
        {
            BlockTag = BlockTag.Manifest;
            _blockList = new List<MetaBlockInfo>();
        }
    }
}
