/*
 * Read-only build details exposed as strings: version, type and year.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IBuildConstants
    {
        string Version { get; }
        string Type { get; }
        string Year { get; }
    }
}
