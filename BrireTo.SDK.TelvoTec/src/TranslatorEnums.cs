namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// The kind of file a translated file is written back out as.
    /// </summary>
    public enum ExportFileType
    {
        BIN_BLOCK,
        OUTDBA_HIGH_RES_AUDIO,
        XL_SPREADSHEET,
        HVM2_MERGED,
        HVM1_MERGED,
        LD7_MERGED
    }
}
