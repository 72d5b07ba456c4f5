/*
 * Single call that launches an application for a given file name.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IDefaultAppLauncher
    {
        void LaunchAppForFile(string fileName);
    }
}
