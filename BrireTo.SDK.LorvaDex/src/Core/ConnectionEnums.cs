using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The status "indicators" bits a meter reports: its clock kept by NTP or GPS, and the 831C's
    /// SSL and 802.1X authentication state.
    /// </summary>
    [Flags]
    public enum Indicator : uint
    {
        None = 0,
        ClockSynced = 0x01,
        ssl_disabled = 0x02,
        ssl_auth8021x = 0x04,
        ssl_auth_secret = 0x08
    }

    /// <summary>
    /// The kind of file a meter's sdk "download" function is asked for (its type argument).
    /// </summary>
    public enum FileType
    {
        Unknown = 0,
        HLDZip = 1
    }
}
