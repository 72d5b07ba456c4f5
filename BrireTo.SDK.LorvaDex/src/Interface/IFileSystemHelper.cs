namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IFileSystemHelper
    {
        /// <summary>Returns the full path to a mapped network drive, without any additional filename or path.</summary>
        string GetMappedDrivePath(string drive);

        /// <summary>Grants full read/write access to the specified pathname to anyone/everyone.</summary>
        void GrantAccessToFile(string path);
    }
}
