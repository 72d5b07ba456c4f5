/*
 * Declares the logging contract: a provider hands out one ILogFile per LogType, and callers write
 * plain messages, messages given as functions, or exceptions through it.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Hands out the log of one kind.
    /// </summary>
    public interface ILogProvider
    {
        ILogFile GetLog(LogType type);
    }

    public interface ILogFile
    {
        void Write(LogLevel level, string message, LogOutputType output = LogOutputType.Automatic);
        void Write(LogLevel level, Func<string> message, LogOutputType output = LogOutputType.Automatic);
        void Error(Exception ex, LogLevel level = LogLevel.Error);
    }
}
