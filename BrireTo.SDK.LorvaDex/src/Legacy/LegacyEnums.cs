namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// How a meter is reached. The lowest value present is the preferred route; the number is
    /// part of a connection key.
    /// </summary>
    public enum ConnectionType
    {
        None = 0,
        USB = 1,
        Usb = USB,
        Bluetooth = 2,
        Ble = Bluetooth,
        TCP = 3,
        Tcp = TCP,
        UDP = 4,
        All = 99
    }

    /// <summary>
    /// The device kind the meter daemon is started for (its -d argument).
    /// </summary>
    public enum DeviceType
    {
        None = 0,
        Slm = 1,
        Hvm = 2,
        Spartan = 3
    }

    /// <summary>
    /// Which set of meter properties to query.
    /// </summary>
    public enum PropertyType
    {
        Sys,
        Meas
    }

    /// <summary>
    /// Language of the meter's beep codes.
    /// </summary>
    public enum Language
    {
        English,
        French,
        German,
        Spanish,
        Italian
    }

    /// <summary>
    /// US or European number format: decimal point or decimal comma.
    /// </summary>
    public enum DecimalFormat
    {
        POINT,
        COMMA
    }
}
