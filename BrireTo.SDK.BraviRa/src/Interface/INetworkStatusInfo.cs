using System.Collections.Generic;
using System.Net;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Defines interface for retreiving network status
    /// </summary>
    public interface INetworkStatusInfo
    {
        /// <summary>
        /// Gets a <see cref="bool" /> indicating whether or not network is available.
        /// </summary>
        bool IsNetworkAvailable { get; }

        /// <summary>
        /// Gets an <see cref="IList{IPAddress}" /> representing broadcast addresses on the device.
        /// </summary>
        IList<IPAddress> AvailableBroadcastAddresses { get; }
    }
}
