namespace BrireTo.SDK.LorvaDex.Services {
    /// <summary>
    /// The manuals listed in the versioned file index.
    /// </summary>
    public enum ManualType {
        Utility,
        M831C,
        LxT,
        Spartan,
        HVM200
    }

    /// <summary>
    /// The firmware images listed in the versioned file index.
    /// </summary>
    public enum FirmwareType {
        M831C,
        LxT,
        Spartan,
        HVM200
    }
}
