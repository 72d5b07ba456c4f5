namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A stream that reports its reads, writes and closing.
    /// </summary>
    public interface INotifyingStream
    {
        event FileReadEventHandler NotifyRead;
        event FileWriteEventHandler NotifyWrite;
        event FileEventHandler NotifyClose;
        bool IsClosed { get; }
        string Name { get; }
        void Failed(FileEventCause cause = FileEventCause.Failure, string message = "");
    }

    public enum FileEventCause
    {
        None,
        Failure
    }

    public enum LDPlaybackState
    {
        Stopped,
        Playing,
        Paused
    }

    public interface IChartInfo
    {
        Newtonsoft.Json.Linq.JObject ChartData { get; set; }
    }
}
