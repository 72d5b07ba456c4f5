using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// The ILdEnvironment members the older LDEnvironment lacks: the OS, file system, process and
    /// clock go straight to the system.
    /// </summary>
    public partial class LDEnvironment
    {
        public bool InEngineering { get; set; }
        public ServiceToggle EnableConnService { get; set; }
        public ServiceToggle EnableAutomationService { get; set; }
        public IBuildConstants BuildConstants { get; } = new BuildConstants();
        public DateTime Now => DateTime.Now;
        public DateTime UtcNow => DateTime.UtcNow;
        public Dictionary<MeterType, string> TargetFirmwareVersions { get; set; } = new Dictionary<MeterType, string>();

        public string ProcessName => Process.GetCurrentProcess().ProcessName;
        public bool Is64BitOs => Environment.Is64BitOperatingSystem;
        public bool Is64BitProcess => Environment.Is64BitProcess;
        public string ProcessLocation => Environment.ProcessPath;

        /// <summary>
        /// The token after "--name", as the constructor reads them; null when absent or last.
        /// </summary>
        public string GetNamedArgument(NamedCommandLineArg argName) =>
            CommandLineArgs.SkipWhile(arg => arg.ToLower() != "--" + argName).Skip(1).FirstOrDefault();
        public bool GetNamedArgument(NamedCommandLineArg argName, out int value) => int.TryParse(GetNamedArgument(argName), out value);
        public bool GetNamedArgument(NamedCommandLineArg argName, out uint value) => uint.TryParse(GetNamedArgument(argName), out value);

        public (string, int, int, int) GetOSVersion() => OSHelpers.GetOSVersion();
        public bool IsLinux() => OSHelpers.IsLinux();
        public bool IsMacOS() => OSHelpers.IsMacOS();
        public bool IsWindows() => OSHelpers.IsWindows();
        public bool IsWindows10OrGreater() => OSHelpers.IsWindows10OrGreater();

        public string GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);
        public string GetFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
        public bool FolderExists(string path) => Directory.Exists(path);
        public bool FileExists(string path) => File.Exists(path);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
        public string[] GetDirectories(string path) => Directory.GetDirectories(path);
        public FileInfo[] GetFileInfos(string path, string filter) => new DirectoryInfo(path).GetFiles(filter);
        public string GetFullPath(string path) => Path.GetFullPath(path);
    }

    /// <summary>
    /// This build: GeneratedConstants' version, the build configuration, and the year the
    /// assembly was built.
    /// </summary>
    public class BuildConstants : IBuildConstants
    {
        public string Version => GeneratedConstants.Version;
#if DEBUG
        public string Type => "Debug";
#else
        public string Type => "Release";
#endif
        public string Year => File.GetLastWriteTime(typeof(GeneratedConstants).Assembly.Location).Year.ToString();
    }
}
