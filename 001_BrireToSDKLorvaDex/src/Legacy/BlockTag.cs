namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Tags of the blocks in a data file. Metadata blocks written beside the record's own
    /// blocks carry the tags from Manifest on.
    /// </summary>
    public enum BlockTag
    {
        InternalOnly = 0,
        Manifest = 1000,
        GeneralInfo,
        EditBands,
        Comments,
        ChartInfo
    }
}
