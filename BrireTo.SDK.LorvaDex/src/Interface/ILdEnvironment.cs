/*
 * Puts host and process environment access behind one contract: build flags and service names,
 * command-line argument lookup, operating system checks, file-system queries and directory
 * creation, process details, build constants and the current time. Because Now, UtcNow and the
 * file checks go through this interface, code that uses them can be given a substitute
 * implementation instead of calling the system directly.
 */
using BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Legacy;

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILdEnvironment
    {
        bool AllowPoleAutoDownload { get; }
        string AutomationServiceName { get; }
	string[] CommandLineArgs { get; }
        string ConnectionServiceName { get; }
        bool Debug { get; }
        ServiceToggle EnableAutomationService { get; }
        ServiceToggle EnableConnService { get; }
        uint FileUploadBlockSize { get; }
        uint FileUploadRetries { get; }
        bool FinalizeInstall { get; }
        /// <summary>
        /// InManufacturing and InEngineering are the only settable bool members; every other bool
        /// here is get-only.
        /// </summary>
        bool InManufacturing { get; set; }
        bool InEngineering { get; set; }
        bool ShowRecalcSection { get; }
        bool SkipPreBoot { get; }

        /// <summary>
        /// If the specified path contains a mapped drive, returns an equivalent mapped drive path.
        /// </summary>
        string ConvertMappedDrivePaths(string path);

        string GetNamedArgument(NamedCommandLineArg argName);
	/// <summary>
	/// The int and uint overloads follow the Try pattern, returning a bool with the number in an
	/// out parameter, while the first overload returns a string.
	/// </summary>
	bool GetNamedArgument(NamedCommandLineArg argName, out int value);
	bool GetNamedArgument(NamedCommandLineArg argName, out uint value);

        (string, int, int, int) GetOSVersion();

        bool IsLinux();
        bool IsMacOS();
        bool IsWindows();
        bool IsWindows10OrGreater();

        string GetEnvironmentVariable(string name);
        string GetFolderPath(Environment.SpecialFolder folder);
        bool FolderExists(string path);
        bool FileExists(string path);
        void CreateDirectory(string path);
        string[] GetDirectories(string path);
        FileInfo[] GetFileInfos(string path, string filter);

        string GetFullPath(string path);

        // Process details
        string ProcessName { get; }
        bool Is64BitOs { get; }
        bool Is64BitProcess { get; }
        string ProcessLocation { get; }

        /// <summary>
        /// Constants that describe this specific build.
        /// e.g., APP_NAME, VERSION, etc.
        /// See the interface for more info.
        /// </summary>
	IBuildConstants BuildConstants { get; }

        /// <summary>
        /// Since Now and UtcNow come through the interface, time-dependent code can be run against
        /// a substitute clock.
        /// </summary>
        DateTime Now { get; }
        DateTime UtcNow { get; }

        /// <summary>
        /// The map is keyed by MeterType, so it holds one version string per meter type, and
        /// assigning the property replaces the whole map.
        /// </summary>
        Dictionary<MeterType, string> TargetFirmwareVersions { get; set; }
    }
}
