/*
 * Event argument types and handler delegates for notifications about reads, writes and the closing
 * of a file stream. Each event carries a position and a size, with failure details on the base
 * type and byte counts on the two derived types.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Interface
{
    #region delegates
    public delegate void FileReadEventHandler(Object sender, FileReadEventArgs eventArgs);

    public delegate void FileWriteEventHandler(Object sender, FileWriteEventArgs eventArgs);

    public delegate void FileEventHandler(Object sender, FileEventArgs eventArgs);

    #endregion

    public class FileEventArgs : EventArgs
    {
        public long Position { get; set; }

        public long Size { get; set; }

        public string Message { get; set; } = "";
        public bool Failed { get; set; }
        public FileEventCause Cause { get; set; }
    }

    public class FileWriteEventArgs : FileEventArgs
    {
        public long Written { get; set; }
    }

    public class FileReadEventArgs : FileEventArgs
    {
        public int Read { get; set; }
    }
}
