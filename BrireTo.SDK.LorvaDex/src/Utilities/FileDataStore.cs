using System;
using System.IO;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// One file as an IDataStore. A missing file reads as ""; Write replaces the file whole, so a
    /// reader never sees it half written. MonitorFile watches the file's folder and raises Changed
    /// when the file is written, created, or renamed into place.
    /// </summary>
    public class FileDataStore : IDataStore
    {
        private FileSystemWatcher _watcher;

        public FileDataStore(string fullPath)
        {
            FullPath = Path.GetFullPath(fullPath);
        }

        public string FullPath { get; }

        public event Func<IDataStore, Task> Changed;

        public DateTime LastWriteTime => File.GetLastWriteTime(FullPath);

        public string Read() => File.Exists(FullPath) ? File.ReadAllText(FullPath) : "";

        public bool Write(string content)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FullPath));
                var beside = $"{FullPath}.{Guid.NewGuid():N}.tmp";
                File.WriteAllText(beside, content);
                File.Move(beside, FullPath, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Delete()
        {
            if (File.Exists(FullPath)) File.Delete(FullPath);
        }

        public bool Exists() => File.Exists(FullPath);

        public bool Move(string newPath)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(newPath)));
                File.Move(FullPath, newPath, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Stream GetStream(FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.Read)
        {
            if (mode != FileMode.Open && mode != FileMode.Truncate) Directory.CreateDirectory(Path.GetDirectoryName(FullPath));
            return new FileStream(FullPath, mode, access, FileShare.ReadWrite);
        }

        public void MonitorFile()
        {
            if (_watcher != null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FullPath));
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(FullPath), Path.GetFileName(FullPath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
            };
            _watcher.Changed += (s, e) => RaiseChanged();
            _watcher.Created += (s, e) => RaiseChanged();
            _watcher.Renamed += (s, e) => { if (e.FullPath == FullPath) RaiseChanged(); };
            _watcher.EnableRaisingEvents = true;
        }

        private void RaiseChanged()
        {
            // Each handler runs on its own task, so a throwing handler is logged and does not stop
            // the others or the watcher.
            foreach (Func<IDataStore, Task> handler in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                Task.Run(() => handler(this)).SafeFireAndForget();
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
