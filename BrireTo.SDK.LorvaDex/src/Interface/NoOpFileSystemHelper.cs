/*
 * File-system helper that does nothing: drive paths come back unchanged and access grants are
 * skipped.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public class NoOpFileSystemHelper : IFileSystemHelper
    {
        public string GetMappedDrivePath(String drive)
        {
            return drive;
        }

        public void GrantAccessToFile(String path)
        {
        }
    }
}
