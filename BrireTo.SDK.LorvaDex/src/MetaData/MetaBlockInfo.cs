/*
 * Describes one metadata block by its tag, its offset and length as longs, and an extra text
 * field. It implements IMetaBlock itself, so each entry exposes a tag.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class MetaBlockInfo : IMetaBlock, IMetaBlockInfo
    {
        private BlockTag _tag;
        private long _offset;
        private long _length;
        private string _extraInfo;

        public BlockTag BlockTag
        {
            get => _tag;
            set => _tag = value;
        }

        public long Offset
        {
            get => _offset;
            set => _offset = value;
        }

        public long Length
        {
            get => _length;
            set => _length = value;
        }

        public string ExtraInfo
        {
            get => _extraInfo;
            set => _extraInfo = value;
        }

        /// <summary>
        /// Default entry is tagged InternalOnly.
        /// </summary>
        public MetaBlockInfo() : this(BlockTag.InternalOnly)
        {
        }

        public MetaBlockInfo(BlockTag tag)
        {
            _tag = tag;
            // ExtraInfo starts empty rather than null; offset and length stay 0 until set.
            _extraInfo = string.Empty;
        }
    }
}
