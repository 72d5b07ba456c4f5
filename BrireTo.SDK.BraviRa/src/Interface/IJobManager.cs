/*
 * Declares a contract for adding processes by id or handle, closing, disposing, and reading a
 * logging setting.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.BraviRa.Interface
{
    public interface IJobManager
    {
        bool AddProcess(int processId);
        bool AddProcess(IntPtr processHandle);
        void Close();
        /// <summary>
        /// Declared here rather than by inheriting IDisposable, so a using statement cannot take
        /// this type directly.
        /// </summary>
        void Dispose();
        LogType Logging { get; }
    }
}
