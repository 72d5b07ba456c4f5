/*
 * FileStream that raises events after each read, write and close, so listeners can follow progress
 * through a file. Each event reports the position where the operation began and the file length;
 * on closing, both are read before the stream closes. IsClosed is set by either Close or Failed,
 * after which the Can* properties report false and further Close or Failed calls do nothing.
 * Failed closes like Close but marks the event as failed, and removes the file if it was empty.
 */
using System.IO;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public class NotifyingFileStream : FileStream, INotifyingStream
    {
        #region events
        public event FileReadEventHandler NotifyRead;

        public event FileWriteEventHandler NotifyWrite;

        public event FileEventHandler NotifyClose;
        #endregion

        #region properties
        public bool IsClosed { get; private set; }
        public override bool CanWrite => base.CanWrite && !IsClosed;
        public override bool CanRead => base.CanRead && !IsClosed;
        public override bool CanSeek => base.CanSeek && !IsClosed;

        #endregion

        #region ctors
        public NotifyingFileStream(string path, FileMode mode)
            : base(path, mode)
        {

        }

        public NotifyingFileStream(string path, FileMode mode, FileAccess access)
            : base(path, mode, access)
        {

        }

        public NotifyingFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {

        }
        #endregion

        #region overrides
        public override int Read(byte[] array, int offset, int count)
        {
            // Captured before the base read advances it, so the event reports where this read
            // started.
            var position = this.Position;

            var read = base.Read(array, offset, count);

            NotifyRead?.Invoke(this, new FileReadEventArgs
            {
                Position = position,
                Read = read,
                Size = this.Length
            });

            return read;
        }

        public override void Write(byte[] array, int offset, int count)
        {
            var position = this.Position;

            base.Write(array, offset, count);

            // Written is how far Position moved, e.g. a write that starts at 100 and ends at 164
            // reports 64.
            NotifyWrite?.Invoke(this, new FileWriteEventArgs
            {
                Position = position,
                Written = this.Position - position,
                Size = this.Length
            });
        }

        public override void Close()
        {
            if (!IsClosed)
            {
                // Taken before base.Close because a closed stream's Position and Length can no
                // longer be read.
                var position = this.Position;
                var size = this.Length;

                // Set before closing so a repeated Close or a later Failed returns at once instead
                // of raising a second event.
                IsClosed = true;
                base.Close();

                NotifyClose?.Invoke(this, new FileEventArgs
                {
                    Position = position,
                    Size = size
                });
            }
        }

        public void Failed(FileEventCause cause = FileEventCause.Failure, string message = "")
        {
            if (!IsClosed)
            {
                var position = this.Position;
                var size = this.Length;

                IsClosed = true;
                base.Close();

                NotifyClose?.Invoke(this, new FileEventArgs
                {
                    Position = position,
                    Size = size,
                    Failed = true,
                    Cause = cause,
                    Message = message
                });

                // Uses the length taken before closing, so an empty file is deleted only after
                // listeners have been told.
                if (size == 0 && File.Exists(Name))
                    File.Delete(Name);
            }
        }

        string INotifyingStream.Name => base.Name;
        #endregion
    }
}
