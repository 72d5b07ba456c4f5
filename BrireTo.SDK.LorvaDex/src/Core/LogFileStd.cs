using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Writes log lines to one file per log type ("General.log", ...) in Folder; the Console type
    /// writes to the console instead.
    /// </summary>
    public static class LogFileStd
    {
        private static readonly object s_lock = new object();

        /// <summary>
        /// Where the log files go; the host points it at its logs folder.
        /// </summary>
        public static string Folder { get; set; } = Path.Combine(Path.GetTempPath(), "BrireTo", "Logs");

        public static void WriteLog(string message, LogType type = LogType.General, LogLevel level = LogLevel.Info, LogOutputType output = LogOutputType.Automatic)
        {
            if (type == LogType.None) return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (s_lock)
            {
                if (type == LogType.Console)
                {
                    Console.WriteLine(line);
                    return;
                }
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"{type}.log"), line + Environment.NewLine);
            }
        }

        public static void WriteLog(Func<string> message, LogType type = LogType.General, LogLevel level = LogLevel.Info, LogOutputType output = LogOutputType.Automatic)
        {
            WriteLog(message(), type, level, output);
        }

        public static void Error(Exception ex, LogType type = LogType.Exceptions, LogLevel level = LogLevel.Error)
        {
            WriteLog(ex.ToFullExceptionString(), type, level);
        }
    }
}
