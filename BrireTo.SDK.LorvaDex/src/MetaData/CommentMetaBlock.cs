/*
 * Defines comment markers and a Comments-tagged block that collects them in a list. Each marker
 * holds text, a row and column, a worksheet name and two Unix timestamps, one of them in
 * milliseconds.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData {
    public class MarkerInfo : IMarkerInfo {
        public string Content { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public uint UnixTimeStamp { get; set; }
        public ulong UnixTimeStampMs { get; set; }
        public string Worksheet { get; set; }

        /// <summary>
        /// Default marker: empty text and worksheet, zero row, column and timestamps.
        /// </summary>
        public MarkerInfo() : this(string.Empty, 0, 0, 0, 0, string.Empty) { }

        /// <summary>
        /// Copies every field of src into a new marker; src must not be null.
        /// </summary>
        public MarkerInfo(MarkerInfo src) : this(src.Content, src.Row, src.Column, src.UnixTimeStamp, src.UnixTimeStampMs, src.Worksheet) { }

        public MarkerInfo(string content, int row, int column, uint timeStamp, ulong timeStampMs, string worksheet) {
            // Null text or worksheet becomes an empty string, so these two properties start
            // non-null.
            Content = content ?? string.Empty;
            Row = row;
            Column = column;
            UnixTimeStamp = timeStamp;
            UnixTimeStampMs = timeStampMs;
            Worksheet = worksheet ?? string.Empty;
        }
    }

    public class CommentMetaBlock : IMetaBlock, ICommentMetaBlock{
        public BlockTag BlockTag { get; set; }
        public List<MarkerInfo> Markers{ get; set; }

        public CommentMetaBlock() {
            BlockTag = BlockTag.Comments;
            Markers = new List<MarkerInfo>();
        }
    }
}
