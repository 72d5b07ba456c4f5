/*
 * Holds the library's version string as a static value for callers.
 */
namespace BrireTo.SDK.LorvaDex
{
    public static class GeneratedConstants
    {
        public static readonly string Version = "4.8.1";
    }
}
