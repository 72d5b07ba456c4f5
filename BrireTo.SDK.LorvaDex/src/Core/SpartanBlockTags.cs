namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The block kinds of a Spartan overall section, numbered as FileTagSpartan numbers them, so a
    /// block header's start tag less BlockHeaderTagSpartan.STSect gives the kind.
    /// </summary>
    public enum BlockTagSpartan
    {
        deviceInfo = FileTagSpartan.DeviceInfo,
        sysSettings = FileTagSpartan.SystemSettings,
        measSettings = FileTagSpartan.MeasurementSettings,
        overall = FileTagSpartan.OverallData,
        oba = FileTagSpartan.ObaData,
        excd = FileTagSpartan.ExceedanceData,
        ln = FileTagSpartan.LnData,
        daily = FileTagSpartan.DailyData,
        profiles = FileTagSpartan.ProfileData,
        range = FileTagSpartan.RangeData,
        precal = FileTagSpartan.PreCalData,
        postcal = FileTagSpartan.PostCalData,
    }

    /// <summary>
    /// Start tags of the Spartan file headers and block headers: the FileTagSpartan kind plus the
    /// 730000000 offset (see BlockHeaderSpartan_t.ToString).
    /// </summary>
    public static class BlockHeaderTagSpartan
    {
        public const int STSect = 730000000;
        public const int STDeviceInfo = STSect + (int)FileTagSpartan.DeviceInfo;
        public const int STSysSettings = STSect + (int)FileTagSpartan.SystemSettings;
        public const int STMeasSettings = STSect + (int)FileTagSpartan.MeasurementSettings;
        public const int STOvData = STSect + (int)FileTagSpartan.OverallData;
        public const int STObaData = STSect + (int)FileTagSpartan.ObaData;
        public const int STExcdData = STSect + (int)FileTagSpartan.ExceedanceData;
        public const int STLnData = STSect + (int)FileTagSpartan.LnData;
        public const int STDailyData = STSect + (int)FileTagSpartan.DailyData;
        public const int STProfData = STSect + (int)FileTagSpartan.ProfileData;
        public const int STRngData = STSect + (int)FileTagSpartan.RangeData;
        public const int STPreCalData = STSect + (int)FileTagSpartan.PreCalData;
        public const int STPostCalData = STSect + (int)FileTagSpartan.PostCalData;
        public const int STManifest = STSect + (int)FileTagSpartan.Manifest;
    }

    /// <summary>
    /// End tags of the Spartan block footers: the FileTagSpartan kind less 730000000 (see
    /// BlockFooterSpartan_t.ToString). ETBlock is the generic end tag of the profile and range
    /// blocks.
    /// </summary>
    public static class BlockFooterTagSpartan
    {
        public const int ETBlock = -730000000;
        public const int ETDeviceInfo = ETBlock + (int)FileTagSpartan.DeviceInfo;
        public const int ETSysSettings = ETBlock + (int)FileTagSpartan.SystemSettings;
        public const int ETMeasSettings = ETBlock + (int)FileTagSpartan.MeasurementSettings;
        public const int ETOvData = ETBlock + (int)FileTagSpartan.OverallData;
        public const int ETObaData = ETBlock + (int)FileTagSpartan.ObaData;
        public const int ETExcdData = ETBlock + (int)FileTagSpartan.ExceedanceData;
        public const int ETLnData = ETBlock + (int)FileTagSpartan.LnData;
        public const int ETDailyData = ETBlock + (int)FileTagSpartan.DailyData;
        public const int ETPreCalData = ETBlock + (int)FileTagSpartan.PreCalData;
        public const int ETPostCalData = ETBlock + (int)FileTagSpartan.PostCalData;
        public const int ETManifest = ETBlock + (int)FileTagSpartan.Manifest;
    }
}
