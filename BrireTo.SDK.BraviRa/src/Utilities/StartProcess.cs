/*
 * Finds the HttpLD executable, its resource folder and its file version from command-line switches
 * or standard system folders, and starts it as a daemon process. It also runs two helper
 * executables and collects their output. A single lazily created instance reads the command line
 * once, in its constructor, to pick a root folder and decide whether daemon output is logged. When
 * logging is on, each launched daemon gets a log writer in a shared dictionary; the output
 * handlers write to it and the exit handler removes and closes it. The RunProcessAsync overloads
 * chain from path and arguments, to start info, to a process that is awaited until it exits.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
///////////////////////////////////////////////////
// HttpLD process launching
///////////////////////////////////////////////////
#region Utilities

namespace BrireTo.SDK.BraviRa.Utilities
{
    public sealed class StartProcess : IStartProcess
    {
        /// <summary>
        /// Maps each launched daemon to its open log writer. Entries are added only when output
        /// capture is on and are removed in Result_Exited.
        /// </summary>
        private Dictionary<Process, StreamWriter> _hldLogs = new Dictionary<Process, StreamWriter>();

        /// <summary>
        /// Base folder that ResolveHLDFolderPath builds on; set once by the constructor.
        /// </summary>
        private string _rootFolder = string.Empty;

        private bool _captureHldOutput;

        private bool _useDebugPaths;

        public static IJobManager JobManager { get; set; }

        private StartProcess()
        {
            // Both switches are matched case-insensitively, so "-DEBUG" or "-LogHld" also turn
            // these modes on.
            _useDebugPaths = LDEnvironmentLegacy.CommandLineArgs.Select(x => x.ToLower()).Contains("-debug");
            _captureHldOutput = LDEnvironmentLegacy.CommandLineArgs.Select(x => x.ToLower()).Contains("-loghld");
            

            // With -debug, HLD is looked for under the entry assembly's own folder. For example,
            // an app in C:\App gives C:\App\PCB Lornetro\HLD.
            if (_useDebugPaths)
                // Running application from Visual Studio = Path for debug version of HLD
                _rootFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            else if (Environment.Is64BitProcess || Environment.Is64BitOperatingSystem)
                // Running on 64-bit machine = Path for default install of HLD
                _rootFolder = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            else
                // Running on 32-bit machine = Path for default install of HLD
                _rootFolder = Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// The private constructor plus Lazy means the command line is read only once per process,
        /// on first access to Instance.
        /// </summary>
        private static readonly Lazy<IStartProcess> _instance = new Lazy<IStartProcess>(
            () => new StartProcess());

        public static IStartProcess Instance => _instance.Value;

        #region HLD Launch process and helpers

        public string ResolveHLDFolderPath()
        {
            // Generate path for HLD.exe based upon the Process is running
            return Path.Combine(_rootFolder, "PCB Lornetro", "HLD");
        }

        public string ResolveHLDPath()
        {
            // A "-hld" value is used only if it names an existing directory; otherwise the default
            // install folder is used.
            var hldFolderPath = GetPathFromArgs("-hld");

            if (string.IsNullOrEmpty(hldFolderPath))
            {
                hldFolderPath = ResolveHLDFolderPath();
            }

            return Path.Combine(hldFolderPath, "HttpLD.exe");
        }

        public string ResolveHLDResourcePath()
        {
            // Use resource path to generate
            var HLDResourcePath = GetPathFromArgs("-r");
            // Without a valid "-r" directory, this falls back to the ProgramData folder, e.g.
            // C:\ProgramData\PCB Lornetro\HLD\Resources.
            if (string.IsNullOrEmpty(HLDResourcePath))
            {
                HLDResourcePath = Environment.GetEnvironmentVariable("ProgramData");
                HLDResourcePath = Path.Combine(HLDResourcePath, "PCB Lornetro", "HLD", "Resources");
            }
            return HLDResourcePath;
        }

        public string GetLocalHLDVersion()
        {
            return GetLocalHLDVersion(ResolveHLDPath());
        }

        /// <summary>
        /// Returns an empty string when the file does not exist or carries no file version, so
        /// callers never get null.
        /// </summary>
        public string GetLocalHLDVersion(string localPath)
        {
            string version = string.Empty;
            if (File.Exists(localPath))
            {
                version = FileVersionInfo.GetVersionInfo(localPath)?.FileVersion ?? string.Empty;
            }
            return version;
        }

        /// <summary>
        /// Returns the argument that follows key, or null if the key is absent or is the last
        /// argument. With args ["-r", "C:\Res", "-debug"] and key "-r", SkipWhile drops nothing
        /// before "-r", the match flips skip to false so "-r" is kept, Skip(1) drops it, and
        /// "C:\Res" is returned. If skip is passed as false, nothing is skipped and the second
        /// argument overall is returned, whatever the key.
        /// </summary>
        public string GetKeyValueFromArgs(string key, bool skip = true)
        {
            return LDEnvironmentLegacy.CommandLineArgs
                    .SkipWhile(x =>
                    {
                        if (x.ToLower() == key.ToLower())
                        {
                            skip = false;
                        }

                        return skip;
                    })
                    .Skip(1)
                    .FirstOrDefault();
        }

        public string GetPathFromArgs(string key)
        {
            var path = GetKeyValueFromArgs(key);

            // Missing keys, keys with no value and paths that are not existing directories all
            // give an empty string.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return string.Empty;
            }

            return path;
        }

        /// <summary>
        /// Starts the LD Application process.
        /// </summary>
        /// <param name="daemonPath">Path to LD daemon.</param>
        /// <param name="daemonArgs">Args to be passed to LD daemon.</param>
        /// <param name="isDebug">Is it launching daemon in debug mode.</param>
        /// <param name="showWindow">Is application window hidden or not.</param>
        /// <param name="logKey">Log filename</param>
        /// <returns>LD daemon process if successfull running instance of it; otherwise null.</returns>
        /// <exception cref="ArgumentNullException">
        /// Path to LD daemon.
        /// or
        /// LD daemon arguments.
        /// </exception>
        public Process LaunchLDDaemon(string daemonPath, string daemonArgs, bool isDebug = false, bool showWindow = false, string logKey = null)
        {
            Process pProcess = null;
            if (string.IsNullOrWhiteSpace(daemonPath)) throw new ArgumentNullException(nameof(daemonPath));
            if (string.IsNullOrWhiteSpace(daemonArgs)) throw new ArgumentNullException(nameof(daemonArgs));

            // Grab the path
            var sWorkDir = Path.GetDirectoryName(daemonPath);

            // A shown window takes priority; otherwise debug launches are minimized and normal
            // launches hidden.
            var sWindowStyle = showWindow ? ProcessWindowStyle.Normal : (isDebug ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Hidden);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = daemonPath,
                Arguments = daemonArgs,
                WorkingDirectory = sWorkDir,
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = sWindowStyle
            };

            // Redirecting the streams requires UseShellExecute to be false, so capture mode
            // overrides the shell-execute default set above.
            if (_captureHldOutput)
            {
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
            }

            try
            {
                // Launch process and return
                pProcess = Process.Start(startInfo);

                if (_captureHldOutput)
                {
                    // Without a logKey, the process id names the file, e.g. process 4120 logs to
                    // HLD_4120.log.
                    logKey ??= pProcess.Id.ToString();
                    // The file is opened for append with ReadWrite sharing, so repeated launches
                    // with the same key add to one file and it can be read while HLD runs.
                    var hldLog = new StreamWriter(File.Open(GetPathProgData.Logs($"HLD_{logKey}.log"), FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite));
                    hldLog.WriteLine();
                    hldLog.WriteLine($"{DateTime.Now}: Starting HLD");

                    // If the same Process object is already a key, its writer is replaced rather
                    // than added, which would otherwise throw on a duplicate key.
                    if (!_hldLogs.ContainsKey(pProcess))
                    {
                        _hldLogs.Add(pProcess, hldLog);
                    }
                    else
                    {
                        _hldLogs[pProcess] = hldLog;
                    }

                    pProcess.OutputDataReceived += Result_OutputDataReceived;
                    pProcess.ErrorDataReceived += Result_ErrorDataReceived;

                    // Reading must start only after the handlers are attached and the writer is
                    // stored, so the first lines find their log entry.
                    pProcess.BeginOutputReadLine();
                    pProcess.BeginErrorReadLine();
                }
                pProcess.Exited += Result_Exited;

                LogFileStd.WriteLog($"Started HLD Process {pProcess.Handle.ToInt64()}", JobManager.Logging, LogLevel.Verbose);

                JobManager?.AddProcess(pProcess.Handle);
            }
            catch (Exception ex)
            {
                var ignored = ex.Message;
            }

            return pProcess;
        }

        private void Result_Exited(object sender, EventArgs e)
        {
            Process process = sender as Process;
            if (process != null)
            {
                StreamWriter hldLog;

                // Cleanup runs only for processes that were logged; the entry is removed first so
                // late output events find no writer and write nothing.
                if (_hldLogs.TryGetValue(process, out hldLog))
                {
                    _hldLogs.Remove(process);
                    hldLog.Flush();
                    hldLog.BaseStream.Flush();
                    hldLog.Close();
                    hldLog.Dispose();

                    process.Exited -= Result_Exited;

                    // Cancelling reads can throw if asynchronous reading was never started, so
                    // each call is wrapped and its failure ignored.
                    try
                    {
                        process.CancelOutputRead();
                    }
                    catch { }

                    try
                    {
                        process.CancelErrorRead();
                    }
                    catch { }

                    process.OutputDataReceived -= Result_OutputDataReceived;
                    process.ErrorDataReceived -= Result_ErrorDataReceived;
                }
            }
        }

        private void Result_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Empty lines and the null that marks end of stream are skipped; every other line is
            // written with an SE prefix and flushed at once.
            if (!string.IsNullOrEmpty(e.Data))
            {
                Process process = sender as Process;
                if (process != null)
                {
                    StreamWriter hldLog;

                    if (_hldLogs.TryGetValue(process, out hldLog))
                    {
                        hldLog.WriteLine($"{DateTime.Now} SE: {e.Data}");
                        hldLog.Flush();
                        hldLog.BaseStream.Flush();
                    }
                }
            }
        }

        private void Result_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Same as the error handler, but standard output lines get the SO prefix.
            if (!string.IsNullOrEmpty(e.Data))
            {
                Process process = sender as Process;
                if (process != null)
                {
                    StreamWriter hldLog;

                    if (_hldLogs.TryGetValue(process, out hldLog))
                    {
                        hldLog.WriteLine($"{DateTime.Now} SO: {e.Data}");
                        hldLog.Flush();
                        hldLog.BaseStream.Flush();
                    }
                }
            }
        }

        #endregion

        #region hvm programmer start process

        public async Task<ProcessResult> LaunchHvmProgrammer()
        {
            ProcessResult result = new ProcessResult();

            try
            {
                // The programmer executable is expected next to the running process's main module
                // and is started with no arguments.
                string guiPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), $@"HVMProgrammer.exe");
                string args = string.Empty;

                result = await RunProcessAsync(guiPath, args).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures are reported in the result instead of thrown: Completed becomes false
                // and the full exception text is appended to Error.
                string exception = ex.ToFullExceptionString(int.MaxValue);
                result.Completed = false;
                result.Error += "Exception: " + exception;
            }

            return result;
        }

        public async Task<ProcessResult> LaunchImportAuditDB(string auditFile)
        {
            ProcessResult result = new ProcessResult();

            try
            {
                // Unlike LaunchHvmProgrammer, this looks beside the executing assembly, which can
                // differ from the host process's folder.
                var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string guiPath = Path.Combine(exePath, $@"ImportAuditDB.exe");
                // Double quotes are removed from the path before it is wrapped in quotes, so the
                // path stays one argument; a null auditFile gives -db "".
                string args = $"-db \"{auditFile?.Replace("\"", string.Empty)}\" ";

                result = await RunProcessAsync(guiPath, args).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                string exception = ex.ToFullExceptionString(int.MaxValue);
                result.Completed = false;
                result.Error += "Exception: " + exception;
            }

            return result;
        }

        /// <summary>
        /// Launches the specified gui path and waits for completion.
        /// </summary>
        /// <param name="fullPath">Full GUI path.</param>
        /// <param name="args">Program Arguments</param>
        /// <returns>Process Returned</returns>
        public async Task<ProcessResult> RunProcessAsync(string fullPath, string args)
        {
            // All three streams are redirected and shell execute is off, which
            // RunProcessAsync(Process) needs for BeginOutputReadLine and BeginErrorReadLine.
            var psi = new ProcessStartInfo
            {
                FileName = fullPath,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            return await RunProcessAsync(psi).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the process asynchronous.
        /// </summary>
        /// <param name="startInfo">The start information.</param>
        /// <returns></returns>
        public async Task<ProcessResult> RunProcessAsync(ProcessStartInfo startInfo)
        {
            // The process is disposed only after the awaited result is complete, so reading
            // ExitCode in the Exited handler happens while it is still alive.
            using (var process = new Process()
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            })
            {
                return await RunProcessAsync(process).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs the process asynchronous.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">Could not start process: {processPath}</exception>
        public Task<ProcessResult> RunProcessAsync(Process process)
        {
            ProcessResult result = new ProcessResult();
            var tcs = new TaskCompletionSource<ProcessResult>();

            var outputBuilder = new StringBuilder();
            var outputCloseEvent = new TaskCompletionSource<bool>();

            // A null Data value marks the end of the stream and is signalled rather than appended.
            process.OutputDataReceived += (s, e) =>
            {
                // The output stream has been closed i.e. the process has terminated
                if (e.Data == null)
                {
                    outputCloseEvent.TrySetResult(true);
                }
                else
                {
                    outputBuilder.AppendLine(e.Data);
                }
            };

            var errorBuilder = new StringBuilder();
            var errorCloseEvent = new TaskCompletionSource<bool>();

            process.ErrorDataReceived += (s, e) =>
            {
                // The error stream has been closed i.e. the process has terminated
                if (e.Data == null)
                {
                    errorCloseEvent.TrySetResult(true);
                }
                else
                {
                    errorBuilder.AppendLine(e.Data);
                }
            };

            // Exited can fire before the last output lines arrive, so the handler waits for both
            // streams to report closed before filling the result. This ensures Output and Error
            // hold the full text.
            process.Exited += async (s, e) =>
            {
                await Task.WhenAll(outputCloseEvent.Task, errorCloseEvent.Task);
                result.Completed = true;
                result.ExitCode = process.ExitCode;
                result.Output = $"{outputBuilder}";
                result.Error = $"{errorBuilder}";
                tcs.TrySetResult(result);
            };

            bool started = false;
            try
            {
                // A start failure is recorded in result, but that result is not returned: the code
                // below faults the task and throws instead.
                started = process.Start();
            }
            catch (Exception ex)
            {
                string exception = ex.ToFullExceptionString(int.MaxValue);
                started = false;
                result.Completed = true;
                result.ExitCode = -1;
                result.Error += Environment.NewLine + "Exception: " + exception;
            }

            // Start returns false when no new process was started, for example when an existing
            // one was reused, and that is treated like a failure to start.
            if (!started)
            {
                var ex = new InvalidOperationException($"Could not start process: {process}");
                tcs.TrySetException(ex);
                throw ex;
            }

            // Reading starts only after Start succeeded; the returned task completes from the
            // Exited handler, not from this method.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            return tcs.Task;
        }

        #endregion
    }

    #endregion
}
