using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Generic interface type definition with a return value
    /// </summary>
    public delegate Task<T> ChannelMessageHandler<T>(object sender, T msg);

    /// <summary>
    /// Interface for managing bi-directional communication over a single channel to an HLD instance.
    /// </summary>
    /// <typeparam name="T">The message from HLD type that's received by the bidirectional channel</typeparam>
    public interface ILDMessageChannel<T> : IAsyncInitialization, IDisposable
    {
        /// <summary>
        /// An event that is fired when a message is received from the client.
        /// </summary>
        event ChannelMessageHandler<T> Received;
        /// <summary>
        /// Raised when the channel's connection ends.
        /// </summary>
        event EventHandler Disconnected;

        /// <summary>
        /// Sends a message on the sending stream.
        /// </summary>
        /// <param name="message"></param>
        Task<T> Send(T message);

        /// <summary>
        /// Gets or sets whether to log bi-directional communication.
        /// </summary>
        LogType Logging { get; set; }

        /// <summary>
        /// Gets or sets whether to listen for incoming messages
        /// </summary>
        bool Listening { get; set; }
    }
}
