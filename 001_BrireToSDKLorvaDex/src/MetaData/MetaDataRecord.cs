using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    /// <summary>
    /// The metadata kept beside a record's file: the general, edit band, chart and marker blocks,
    /// each starting empty.
    /// </summary>
    public class MetaDataRecord : IMetaDataRecord
    {
        public IGeneralMetaBlock GeneralBlock { get; set; } = new GeneralMetaBlock();
        public IEditBandMetaBlock EditBandBlock { get; set; } = new EditBandMetaBlock();
        public IChartMetaBlock ChartBlock { get; set; } = new ChartMetaBlock();
        public ICommentMetaBlock MarkersBlock { get; set; } = new CommentMetaBlock();
        public string FileName { get; set; }
        public bool IsModified { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public string UniqueFileId { get; set; }
    }
}
