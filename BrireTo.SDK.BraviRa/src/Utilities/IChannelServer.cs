using BrireTo.SDK.BraviRa.Interface;
using System;

namespace BrireTo.SDK.BraviRa.Utilities
{
    /// <summary>
    /// Manages a listening server that accepts new connections and fires the <see cref="NewConnection" /> event
    /// </summary>
    public interface IChannelServer<T> : IDisposable
    {
        /// <summary>
        /// Fires when a new connection is made to the server
        /// </summary>
        event EventHandler<ILDMessageChannel<T>> NewConnection;
    }
}
