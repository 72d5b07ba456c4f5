using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Which kind of text a DisplayString attribute carries.
    /// </summary>
    public enum DisplayStringType
    {
        DisplayString,
        Default,
        ShortDisplayString,
        ConnectionString,
        ScientificUnits,
        Tooltip
    }

    /// <summary>
    /// Unique id of each metric a Spartan meter records.
    /// </summary>
    public enum MetricId
    {
        Invalid,
        LAeq,
        LCeq,
        LZeq,
        LApeak,
        LCpeak,
        LZpeak,
        LASmax,
        LASmin,
        LAFmax,
        LAFmin,
        LAImax,
        LAImin,
        LCSmax,
        LCSmin,
        LCFmax,
        LCFmin,
        LCImax,
        LCImin,
        LZSmax,
        LZSmin,
        LZFmax,
        LZFmin,
        LZImax,
        LZImin,
        TWA3,
        TWA5,
        FullOba,
        FullObaMax,
        FullObaMin,
        ThirdOba,
        ThirdObaMax,
        ThirdObaMin,
        Tms,
        Motion,
        Bump,
        Overload,
        IntTemp,
        GaugeTemp,
        BattVolt,
        BattPercent,
        AvgCurrent,
        ExtVolts,
        PwrSource,
        EstTime
    }

    /// <summary>
    /// Outcome of a service call such as a translation.
    /// </summary>
    public enum ServiceResponse
    {
        Success,
        Successful = Success,
        OK = Success,
        Processed,
        Initializing,
        FileWarning,
        FilePaused,
        Error,
        BadData,
        FileNotFound,
        FileFormatError,
        FileDeciveMissing,
        FirmwareVersionNotSupported,
        GetTimeoutError,
        Timeout,
        InsufficientMemory,
        InvalidDataFile,
        NoResponse,
        NotImplemented,
        TransferError,
        Unknown,
        // The translators report a record translated with parse errors as Processed and one cut
        // short as Timeout; TranslateManager keeps the records of Information and Warning replies.
        Information = Processed,
        Warning = Timeout
    }

    /// <summary>
    /// Error code of a meter or daemon reply; a daemon's ResultCode is cast to it.
    /// </summary>
    public enum LDError
    {
        HttpLdNoErrorCode = 0,
        UnhnownError = -1,
        NonJsonResponse = -2,
        ErrorConnectionTimeout = -3,
        ErrorDaemonNoPage = -4,
        ErrorDaemonUnknown = -5
    }

    /// <summary>
    /// Clean-up steps applied to raw reply text before it is parsed.
    /// </summary>
    [Flags]
    public enum JsonSanitization
    {
        None = 0,
        WhitespacePadding = 1,
        DeletableTokens = 2,
        InvalidTokens = 4,
        CheckChar = 8,
        All = WhitespacePadding | DeletableTokens | InvalidTokens | CheckChar
    }

    /// <summary>
    /// What changed in the options.
    /// </summary>
    [Flags]
    public enum OptionChangeType
    {
        None = 0,
        General = 1,
        ConfigFolder = 2,
        DataFolder = 4,
        Workspace = 8
    }

    /// <summary>
    /// The log a message goes to.
    /// </summary>
    public enum LogType
    {
        None,
        General,
        GeneralLog = General,
        Console,
        Connection,
        TcpConnection,
        API,
        Debug,
        Detections,
        Exceptions,
        File
    }

    /// <summary>
    /// Severity of a log message.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Information = Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// Whether a message is written as it comes or with the log's buffering.
    /// </summary>
    public enum LogOutputType
    {
        Automatic,
        LogFile,
        File = LogFile,
        Immediate
    }

    /// <summary>
    /// When files are downloaded from a meter.
    /// </summary>
    public enum DownloadEvent
    {
        None,
        Manual,
        Scheduled,
        OnStop
    }

    /// <summary>
    /// What an edit band does to the levels it covers.
    /// </summary>
    public enum EditBandAction
    {
        Offset,
        Exclude
    }
}
