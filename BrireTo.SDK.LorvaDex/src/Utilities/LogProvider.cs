/*
 * Implements ILogProvider by wrapping each asked LogType in a small LogFile. Every write or error
 * on that LogFile goes to the static LogFileStd, tagged with the stored type.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Logs of each type write through LogFileStd.
    /// </summary>
    public class LogProvider : ILogProvider
    {
        /// <summary>
        /// Each call builds a new wrapper. Two calls for one type give separate objects, but both
        /// write to LogFileStd with the same type.
        /// </summary>
        public ILogFile GetLog(LogType type) => new LogFile(type);
    }

    public class LogFile : ILogFile
    {
        private readonly LogType _type;

        public LogFile(LogType type)
        {
            _type = type;
        }

        public void Write(LogLevel level, string message, LogOutputType output = LogOutputType.Automatic) => LogFileStd.WriteLog(message, _type, level, output);
        public void Write(LogLevel level, Func<string> message, LogOutputType output = LogOutputType.Automatic) => LogFileStd.WriteLog(message, _type, level, output);
        public void Error(Exception ex, LogLevel level = LogLevel.Error) => LogFileStd.Error(ex, _type, level);
    }
}
