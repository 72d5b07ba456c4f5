namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A stream that reports its reads, writes and closing.
    /// </summary>
    public interface INotifyingStream
    {
        string Name { get; }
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
    }
}
