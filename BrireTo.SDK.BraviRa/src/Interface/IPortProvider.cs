namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Interface for providing open ports to HLD instances.
    /// </summary>
    public interface IPortProvider
    {
        /// <summary>
        /// Gets the next available port
        /// </summary>
        /// <returns></returns>
        ushort GetNextAvailablePort();
        /// <summary>
        /// Reports a port given back to the object pool
        /// </summary>
        /// <param name="port">The port to return</param>
        void ReturnPort(ushort port);
        /// <summary>
        /// Tests to see if the port is available
        /// </summary>
        /// <param name="port">The port to test</param>
        /// <returns>True if it's available; otherwise False</returns>
        bool IsPortAvailable(ushort port);
    }
}
