using BrireTo.SDK.LorvaDex.Utilities;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Interface for creating daemon connections.  This isn't part of the MEF for
    /// some types, but is used internally to create connections.
    /// </summary>
    public interface IDaemonFactory
    {
        /// <summary>
        /// Creates a new connection
        /// </summary>
        /// <param name="options">The connections options</param>
        /// <param name="isDebug">Whether or not to use debug ports</param>
        /// <param name="showHLD">Whether or not to show HLD</param>
        /// <returns>The instance created</returns>
        IDaemonConnection Create(ConnectionParams options, bool isDebug = false, bool showHLD = false);

        /// <summary>
        /// Creates a new connection asynchronously.  This is a convenience
        /// method that wraps Create and spins up a new task on the task pool
        /// to create the object
        /// </summary>
        /// <param name="options">The connections options</param>
        /// <param name="isDebug">Whether or not to use debug ports</param>
        /// <param name="showHLD">Whether or not to show HLD</param>
        /// <returns>A Task containing the instance created</returns>
        Task<IDaemonConnection> CreateAsync(ConnectionParams options, bool isDebug = false, bool showHLD = false);
        /// <summary>
        /// Returns the given port to the factory.  The port will become
        /// available again to be reused by another connection.
        /// </summary>
        /// <param name="port">The port to return</param>
        void ReturnPort(ushort port);
    }
}
