namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Host side of a Spartan meter found in its firmware update (DFU) mode; the host registers it.
    /// </summary>
    public interface ISpartanConnectedDeviceHelper
    {
        void FoundDfuModeDevice();
    }
}
