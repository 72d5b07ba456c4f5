/*
 * Holds process-wide runtime settings: whether a manufacturing marker file exists, and options
 * read from the command line. The constructor checks for Manufacturing.txt, then normalizes the
 * raw arguments into tokens and parses flags and values from them. The default constructor uses
 * the process's own arguments, whose first element is the executable path. The file system helper
 * is used only by ConvertMappedDrivePaths, which rewrites drive-letter paths whose drive is not a
 * local logical drive.
 */
using System;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public partial class LDEnvironment : ILdEnvironment
    {
        private readonly IFileSystemHelper _fileSystemHelper;
        public bool InManufacturing { get; set; }

        public string[] CommandLineArgs { get; private set; }
        public bool Debug { get; private set; }
        public string ConnectionServiceName { get; private set; }
        public string AutomationServiceName { get; private set; }
        public bool FinalizeInstall { get; private set; }
        public bool SkipPreBoot { get; private set; }
        public bool ShowRecalcSection { get; internal set; }
        public bool AllowPoleAutoDownload { get; internal set; }

        [PreferredConstructor]
        public LDEnvironment(IDataStoreProvider pathProvider, IFileSystemHelper fileSystemHelper) : this(pathProvider, fileSystemHelper, Environment.GetCommandLineArgs())
        { }

        public LDEnvironment(IDataStoreProvider pathProvider, IFileSystemHelper fileSystemHelper, string[] args)
        {

            InManufacturing = pathProvider.ProgDataPath("Manufacturing.txt").Exists() || pathProvider.ProgDataPcbRoot("Manufacturing.txt").Exists();
            InitCommandLineArgs(args);
            _fileSystemHelper = fileSystemHelper;
        }

        /// <summary>
        /// These defaults are kept when the matching option is absent, has no value after it, or
        /// has a value that is not a valid uint.
        /// </summary>
        public uint FileUploadRetries { get; private set; } = 5;
        public uint FileUploadBlockSize { get; private set; } = 50 * 1024;

        private void InitCommandLineArgs(string[] args)
        {
            // Cleaning must run first because parsing reads the CommandLineArgs array that
            // cleaning fills.
            CleanCommandLineArgs(args);
            ParseCommandLineArgs();
        }

        private void ParseCommandLineArgs()
        {
            Debug = CommandLineArgs.Any(a => a.ToLower() == "-debug");

            // A value option takes the token right after its flag. If the flag is missing or is
            // the last token, FirstOrDefault gives null and the default name is used; matching
            // ignores case.
            ConnectionServiceName = CommandLineArgs.SkipWhile(arg => arg.ToLower() != "--connsrvname").Skip(1).FirstOrDefault() ?? "MelmeRenervice";
            AutomationServiceName = CommandLineArgs.SkipWhile(arg => arg.ToLower() != "--autosrvname").Skip(1).FirstOrDefault() ?? "LDAutomationService";
            FinalizeInstall = CommandLineArgs.Any(arg => arg.ToLower() == "--finalizeinstall");
            // A bad value keeps the old setting: for example, --uploadretries x leaves 5, and -1
            // also fails uint parsing.
            if (uint.TryParse(CommandLineArgs.SkipWhile(arg => arg.ToLower() != "--uploadretries").Skip(1).FirstOrDefault() ?? "5", out var uploadRetries))
            {
                FileUploadRetries = uploadRetries;
            }

            if (uint.TryParse(CommandLineArgs.SkipWhile(arg => arg.ToLower() != "--uploadblock").Skip(1).FirstOrDefault() ?? "51200", out var uploadBlock))
            {
                FileUploadBlockSize = uploadBlock;
            }

            if (CommandLineArgs.Any(arg => arg.ToLower() == "--skippreboot"))
            {
                SkipPreBoot = true;
            }
            // The literal is lowered too, so its mixed case still matches.
            if (CommandLineArgs.Any(arg => arg.ToLower() == "-testLNsRecalc".ToLower()))
            {
                ShowRecalcSection = true;
            }
            if (CommandLineArgs.Any(arg => arg.ToLower() == "--testAutoDownloadFromPole".ToLower()))
            {
                AllowPoleAutoDownload = true;
            }
        }

        public enum CmdLineTags
        {
            debug,
            easyDevTools,
            showKitCfg,
            dbconsole,
            r,
            hld,
            m,
            verbose, // v
            v,
            exportAudio, // ea
            ea,
            exportXlsx, // ex
            ex,
            exportXml, // el
            el,
            exportUsb, // eu
            eu
        }

        private void CleanCommandLineArgs(string[] args)
        {
            // Pipes, commas and quotes all split tokens, so a value such as a,b becomes two
            // separate args.
            var chars = new char[] { '|', ',', '"' };
            var joinedArgs = String.Join("|", args);
            // Handle procdump on LNs using "-accepteule -ma 0xfffffff7 after the command line args we need
            joinedArgs = joinedArgs.Replace(" -", "|-");
            // For example, the single arg "-debug -accepteule" becomes "-debug|-accepteule" and
            // then the tokens -debug and -accepteule; empty pieces are dropped and each token is
            // trimmed.
            CommandLineArgs = joinedArgs
                .Split(chars, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim())
                .ToArray();
        }

        public string ConvertMappedDrivePaths(string path)
        {
            // Only drive-letter roots are handled; UNC paths and other paths that start with a
            // backslash are returned unchanged.
            if (Path.IsPathRooted(path) && !path.StartsWith("\\"))
            {
                var root = Path.GetPathRoot(path);
                var rootLowered = root.ToLower();
                // GetLogicalDrives returns roots like C:\, the same form GetPathRoot gives, so a
                // path on a local drive needs no rewrite.
                if (Environment.GetLogicalDrives().Any(d => d.ToLower() == rootLowered)) return path;
                // Only the drive letter is passed. If no mapping is found the path stays as it is;
                // otherwise the root, including its separator, is replaced, so Z:\a\b with mapping
                // M becomes M followed by a\b.
                var mappedPath = _fileSystemHelper.GetMappedDrivePath(rootLowered.Substring(0, 1));
                if (!string.IsNullOrEmpty(mappedPath))
                {
                    path = path.Replace(root, mappedPath);
                }
            }

            return path;
        }
    }
}
