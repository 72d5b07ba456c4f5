namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// This class is for storing state flags that need to be globally accessible by the application
    /// </summary>
    public static class LDStateFlags
    {
        /// <summary>
        /// Plain static auto-property with no locking, so readers on other threads may not see a
        /// write immediately.
        /// </summary>
        public static bool IsAnyMeterUpgrading { get; set; }
    }
}
