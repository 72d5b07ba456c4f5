/*
 * Plain comment record implementing ICommentInfo. Every constructor runs through the full one,
 * which turns null text and a null worksheet into empty strings.
 */
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using System;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class CommentInfo : ICommentInfo
    {
        public String Content { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public Int64 UnixTimeStampMs { get; set; }
        public String Worksheet { get; set; }

        public CommentInfo()
          : this(String.Empty, 0, 0, 0, String.Empty)
        { }

        /// <summary>
        /// Copies the source field by field; a null src throws before any field is set.
        /// </summary>
        public CommentInfo(CommentInfo src)
         : this(src.Content, src.Row, src.Column, src.UnixTimeStampMs, src.Worksheet)
        {

        }
        public CommentInfo(String content,int row,int column,Int64 timeStampMs, String worksheet)
        {
            Content = content ?? String.Empty;
            Row = row;
            Column = column;
            UnixTimeStampMs = timeStampMs;
            Worksheet = worksheet ?? String.Empty;
        }
    }
}
