/*
 * Describes a marker: text content, row and column, a worksheet name, and two Unix timestamp
 * fields, a uint one and a ulong one named for milliseconds.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IMarkerInfo
    {
        string Content { get; set; }
        int Row { get; set; }
        int Column { get; set; }
        uint UnixTimeStamp { get; set; }
        ulong UnixTimeStampMs { get; set; }
        string Worksheet { get; set; }
    }
}
