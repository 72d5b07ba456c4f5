using BrireTo.SDK.LorvaDex.Legacy;
using System.IO;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Interface for managing remote instrument resource files, which are client-side representations of the instrument user interface user experience.
    /// </summary>
    public interface IRemoteResourceCache
    {
        /// <summary>
        /// Gets or sets the local version of resource files
        /// </summary>
        string LocalVersion { get; set; }

        /// <summary>
        /// Gets or sets the resource's root directory
        /// </summary>
        string ResourceRoot { get; set; }

        /// <summary>
        /// Gets or sets the unzip directory of resource files
        /// </summary>
        string ResourcePath { get; set; }

        /// <summary>
        /// Gets a <see cref="string" /> indicating the location of unzipped UIR files.
        /// </summary>
        Task<string> UnpackingLegacy { get; }

        /// <summary>
        /// Sets a remote version, typically called by the detector when it notified of new devices.
        /// </summary>
        /// <param name="hostName">Hostname of meter</param>
        /// <param name="type">The meter type</param>
        void SetRemoteVersion(string hostName, MeterType type);

        /// <summary>
        /// Sets a remote version by meter type and version, typically called by the detector when it notified of new devices.
        /// </summary>
        /// <param name="hostName">Hostname of meter</param>
        /// <param name="type">The meter type</param>
        /// <param name="version">The version of the firmware on the device</param>
        void SetRemoteVersion(string hostName, MeterType type, string version);

        /// <summary>
        /// Gets the remote version of the device specified by its host name.
        /// </summary>
        /// <param name="hostName">Hostname of meter</param>
        /// <returns>Remote version</returns>
        string GetRemoteVersion(string hostName);

        /// <summary>
        /// Tries to get the device information from was last detected by its host name.
        /// </summary>
        /// <param name="hostName">Hostname of meter</param>
        /// <param name="type">The <see cref="MeterType" /> enum of the device</param>
        /// <param name="version">The version of the device</param>
        /// <returns><b>true</b> if the information was found, otherwise <b>false</b>.</returns>
        bool TryGetRemoteVersion(string hostName, out MeterType type, out string version);

        /// <summary>
        /// Unzips all resource files.
        /// </summary>
        /// <returns>The unzip directory</returns>
        string UnzipLegacy();

        /// <summary>
        /// Gets the remote resource files in a <see cref="Stream" />
        /// </summary>
        /// <param name="baseAddr">The meter host name with the qualified path key.</param>
        /// <returns>A <see cref="Stream" /> instance containing the remote resource files.</returns>
        Task<Stream> GetResources(string baseAddr);

        /// <summary>
        /// Prepares resources for consumption by a local application
        /// </summary>
        /// <param name="baseUrl">Meter host name</param>
        /// <param name="type">Meter type</param>
        /// <param name="version">Version of the firmware on the meter</param>
        /// <returns><see cref="Task" /> containing a <see cref="string" /> indicating the location on disk of the cache.</returns>
        Task<string> PrepResourceCacheIfNeeded(string baseUrl, MeterType type, string version);
    }
}
