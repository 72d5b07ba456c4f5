/*
 * Status codes for OLE currency and date-time values, and the direction of an archive operation.
 */
namespace BrireTo.SDK.LorvaDex.Archive
{
    public enum OleCurrencyStatus : int
    {
        Valid = 0,
        Invalid = 1,
        Null = 2
    }

    public enum OleDateTimeStatus : int
    {
        Valid = 0,
        Invalid = 1,
        Null = 2
    }

    public enum ArchiveOp : int
    {
        Load = 0,
        Store = 1,
        /// <summary>
        /// LOAD is an alias that shares the value 0 with Load.
        /// </summary>
        LOAD = Load
    }
}
