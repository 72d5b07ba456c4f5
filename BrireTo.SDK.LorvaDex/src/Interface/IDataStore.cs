/*
 * File-backed store with read, write, move, delete and existence checks. It has a Changed event
 * whose handlers return a Task, a MonitorFile call and the last write time.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IDataStore : IDisposable
    {
        string FullPath { get;  }
        event Func<IDataStore, Task> Changed;
        string Read();
        bool Write(string content);
        void Delete();
        bool Exists();
        bool Move(string newPath);
        /// <summary>
        /// By default it opens or creates the file for read-only access.
        /// </summary>
        Stream GetStream(FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.Read);
        void MonitorFile();
        DateTime LastWriteTime { get; }
    }
}
