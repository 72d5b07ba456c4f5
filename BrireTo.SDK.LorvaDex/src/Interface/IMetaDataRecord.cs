/*
 * Groups one file's general, edit-band, chart and markers meta blocks with its file name, unique
 * id, and modified and read-only flags. Note that MarkersBlock is typed as ICommentMetaBlock.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IMetaDataRecord
    {
        IGeneralMetaBlock GeneralBlock { get; set; }
        IEditBandMetaBlock EditBandBlock { get; set; }
        IChartMetaBlock ChartBlock { get; set; }
        ICommentMetaBlock MarkersBlock { get; set; }
        string FileName { get; set; }
        bool IsModified { get; set; }
        bool IsReadOnlyFile { get; set; }
        string UniqueFileId { get; set; }
    }
}
