/*
 * Describes a worksheet cell comment: its text, row, column, sheet name and Unix time in
 * milliseconds.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ICommentInfo
    {
        String Content { get; set; } 
        Int32 Row { get; set; }
        Int32 Column { get; set; }
        Int64 UnixTimeStampMs { get; set; }
        String Worksheet { get; set; } 
    }
}
