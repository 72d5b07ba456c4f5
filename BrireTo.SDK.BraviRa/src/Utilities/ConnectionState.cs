namespace BrireTo.SDK.BraviRa.Utilities
{
    /// <summary>
    /// Observable ConnectionState
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Device has been found
        /// </summary>
        Found,
        /// <summary>
        /// Device has been lost
        /// </summary>
        Lost
    }
}
