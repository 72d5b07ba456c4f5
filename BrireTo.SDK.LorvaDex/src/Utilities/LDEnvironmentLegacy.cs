/*
 * Exposes environment settings as static read-only members, each forwarding to one ILdEnvironment
 * resolved from the default SimpleIoc container. The static constructor resolves the instance on
 * first use of any member and caches it. An ILdEnvironment must therefore be registered before
 * this class is first touched. Registrations made after that point are never seen.
 */
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    //  Deprecated
    //  use IOC
    public static class LDEnvironmentLegacy
    {
        /// <summary>
        /// Set once by the static constructor and never reassigned, so every accessor reads the
        /// same instance for the life of the process.
        /// </summary>
        private static ILdEnvironment s_instance;

        public static string ConvertMappedDrivePaths(string path)
        { 
            return s_instance.ConvertMappedDrivePaths(path);
        }

        public static bool Debug
        {
            get { return s_instance.Debug; }
        }

        public static string ConnectionServiceName
        {
            get { return s_instance.ConnectionServiceName; }
        }

        public static string AutomationServiceName
        {
            get { return s_instance.AutomationServiceName; }
        }

        public static bool FinalizeInstall
        {
            get { return s_instance.FinalizeInstall; }
        }

        public static bool ShowRecalcSection
        {
            get { return s_instance.ShowRecalcSection; }
        }

        public static uint FileUploadRetries
        {
            get { return s_instance.FileUploadRetries; }
        }

        public static uint FileUploadBlockSize
        {
            get { return s_instance.FileUploadBlockSize; }
        }

        public static string[] CommandLineArgs
        {
            get { return s_instance.CommandLineArgs; }
        }

        /// <summary>
        /// If resolution throws here, the runtime raises a TypeInitializationException, and every
        /// later access to this class fails the same way.
        /// </summary>
        static LDEnvironmentLegacy()
        {
            s_instance = SimpleIoc.Default.GetInstance<ILdEnvironment>();
        }

        public static bool InManufacturing
        {
            get { return s_instance.InManufacturing; }
        }

        public static bool SkipPreBoot
        {
            get { return s_instance.SkipPreBoot; }
        }

        public static ServiceToggle EnableConnService
        {
            get { return s_instance.EnableConnService; }
        }

        public static ServiceToggle EnableAutomationService
        {
            get { return s_instance.EnableAutomationService; }
        }
    }
}
