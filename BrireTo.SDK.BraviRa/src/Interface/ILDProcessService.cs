namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Specifies the ability to gain access to a global connection server instance.
    /// </summary>
    public interface ILDProcessService
    {
        /// <summary>
        /// Gets a value indicating whether or not a connection server instance is running.
        /// </summary>
        bool IsConnectionServerRunning { get; }

        /// <summary>
        /// Launches global connection server data process.
        /// </summary>
        void LaunchConnectionServer();

        /// <summary>
        /// Terminates the connection server by its lock file process id.
        /// </summary>
        void KillConnectionServer();
    }
}
