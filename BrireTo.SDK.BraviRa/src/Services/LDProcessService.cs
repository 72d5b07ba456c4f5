/*
 * Starts, finds and stops a separate server process, and reuses a running instance when that
 * instance answers on a named pipe. ConnectionServerPath must be set before LaunchConnectionServer
 * is called. LaunchConnectionServer checks for a running process by name and asks it over the pipe
 * whether it will stay. It starts a new instance only when none is running, when the running one
 * replies "closing", or when the pipe connect times out. WaitUntilConnectionServerLaunch can then
 * be awaited until the process appears, and KillConnectionServer stops instances started from the
 * configured path.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Services
{
  /// <summary>
  /// This class provides access to a service that can be used to launch a ConnectionServer.
  /// </summary>
  public class LDProcessService : ILDProcessService
  {
    /// <summary>
    /// The full path to the ConnectionServer executable.
    /// </summary>
    public string ConnectionServerPath { get; set; }

    /// <summary>
    /// Gets whether or not the ConnectionServer process is running.
    /// </summary>
    public bool IsConnectionServerRunning
    {
      get
      {
        // True when a process with either of the two names exists, whichever folder its executable
        // came from.
        return Process.GetProcessesByName("MelmeRenerver").Concat(Process.GetProcessesByName("MelmeRenervice")).Any();
      }
    }

    /// <summary>
    /// Completes when the ConnectionServer process has launched.
    /// </summary>
    public Task WaitUntilConnectionServerLaunch()
    {
      // Polls every 100 ms with no timeout, so the task never completes if neither process name
      // ever appears.
      return Task.Run(async () =>
      {
        while (!this.IsConnectionServerRunning)
          await Task.Delay(100);

        // Pause briefly before returning after the process is launched.
        await Task.Delay(50);
      });
    }


    public virtual void LaunchConnectionServer()
    {
      var serviceName = "MelmeRenerver";

      // Checked first because the path feeds both the start info and its working directory.
      if (string.IsNullOrEmpty(this.ConnectionServerPath))
        throw new InvalidOperationException("ConnectionServerPath must be set prior to calling LaunchConnectionServer.");

      // Stays true when no server is running, so the pipe exchange is skipped and a new instance
      // is started.
      bool shouldLaunchNewInstance = true;
      // This process's id is sent to an existing server, or passed as the first argument to a new
      // one.
      var id = Process.GetCurrentProcess().Id;

      if (this.IsConnectionServerRunning)
      {
        using (var pipeClient = new NamedPipeClientStream($"{serviceName}_singleton"))
        {
          try
          {
            // Waits up to 1000 ms for the server's pipe; on timeout the TimeoutException handler
            // below runs.
            pipeClient.Connect(1000);
            var sw = new StreamWriter(pipeClient);
            var sr = new StreamReader(pipeClient);
            sw.WriteLine($"parent:{id}");
            sw.Flush();
            var line = sr.ReadLine();

            // Any reply other than "closing" keeps the existing instance, including null when the
            // server closes the pipe without answering.
            if (line == "closing")
            {
              shouldLaunchNewInstance = true;
              var message = $"Will need to start new instance of {serviceName}.";
              Console.WriteLine(message);
              LogFileStd.WriteLog(message);
            }
            else
            {
              shouldLaunchNewInstance = false;
              var message = $"Using existing instance of {serviceName}.";
              Console.WriteLine(message);
              LogFileStd.WriteLog(message);
            }
          }
          catch (TimeoutException toe)
          {
            // We timed out. Kill the unresponsive MelmeRenerver so a new instance can be started.
            Process.GetProcessesByName("MelmeRenerver").FirstOrDefault()?.Kill();
            var exceptionText = toe.ToFullExceptionString();
            LogFileStd.WriteLog($"NamedPipeClientStream: Exception:{Environment.NewLine}{exceptionText}");
          }
          catch (Exception exc)
          {
            // On any other pipe failure no new instance is started, whereas after a timeout the
            // flag stays true and a replacement is launched once the first matching process is
            // killed.
            shouldLaunchNewInstance = false;
            var exceptionText = exc.ToFullExceptionString();
            LogFileStd.WriteLog($"NamedPipeClientStream: Exception:{Environment.NewLine}{exceptionText}");
          }
        }
      }


      if (shouldLaunchNewInstance)
      {
        // Forwards this program's arguments without the first element; e.g. id 4321 and arguments
        // [app, -x, -y] give "4321 -x -y".
        string commandLineArgs = string.Join(" ", LDEnvironmentLegacy.CommandLineArgs.Skip(1).ToArray());
        var args = $"{id} {commandLineArgs}";

        ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden;
        // The window is hidden by default; Debug or a "showconnserver" argument in any letter case
        // gives a minimized window instead.
        if (LDEnvironmentLegacy.Debug ||
          LDEnvironmentLegacy.CommandLineArgs.Any(a => a.ToLower() == "showconnserver"))
          windowStyle = ProcessWindowStyle.Minimized;

        LogFileStd.WriteLog($"LaunchConnectionServer(): ProcessStartInfo Args = {args}");

        // CreateNoWindow follows the hidden choice, and the working directory is the executable's
        // own folder.
        var processStartInfo =
          new ProcessStartInfo
          {
            FileName = this.ConnectionServerPath,
            Arguments = args,
            WorkingDirectory = Path.GetDirectoryName(this.ConnectionServerPath),
            CreateNoWindow = windowStyle == ProcessWindowStyle.Hidden,
            UseShellExecute = true,
            WindowStyle = windowStyle
          };
        Process.Start(processStartInfo);
      }
    }


    /// <summary>
    /// Kills the ConnectionServer process.
    /// </summary>
    public void KillConnectionServer()
    {
      var processes = Process.GetProcessesByName("MelmeRenerver");
      foreach (var serverProcess in processes)
      {
        // Only processes whose main module path begins with the configured full path are killed,
        // so same-named servers from other folders keep running.
        var path = Path.GetFullPath(this.ConnectionServerPath);
        if (serverProcess.MainModule.FileName.StartsWith(path))
          serverProcess.Kill();
      }
    }
  }
}
