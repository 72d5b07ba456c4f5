/*
 * Declares the shared enumerations of the SDK core: firmware and options update states, stages and
 * file kinds, timer modes, translator formats, user permission bits, version comparison results
 * and the time-history metric sets. The time-history enums are 32-bit flag masks spread over
 * several words. TimeHistoryMetricFlags and _B2 hold metrics, each with its own SupportedFields
 * mask, and _B3 and _B4 hold none. _NoFlag holds columns typed by DataTypeAttribute as string or
 * int. Metric members carry attributes for display string, column order, units, metric id,
 * linear-graph inclusion and edit-band adjustment. Most enums use implicit numbering, so inserting
 * a member renumbers every later one.
 */
using System;
using CS = BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Values run 0 to 4 in declaration order. InvalidDowngrade (3) and UpgradeWithWarning (4) come
    /// after Upgrade (2), so a test such as "&gt;= Upgrade" also matches InvalidDowngrade.
    /// </summary>
    public enum UpdateDirection
    {
        Downgrade,
        SameVersion,
        Upgrade,
        InvalidDowngrade,
        UpgradeWithWarning
    };

    /// <summary>
    /// Matches TimerMode_t member for member: both run 0 to 3 in the same order, so an int cast
    /// maps Manual to TIMER_MODE_MANUAL through Continuous to TIMER_MODE_CONT. Add any new mode to
    /// both enums in the same position.
    /// </summary>
    public enum TimerMode
    {
        Manual,
        TimedStop,
        Daily,
        Continuous
    };

    public enum TimerMode_t
    {
        TIMER_MODE_MANUAL,		// user starts and stops measurement
        TIMER_MODE_TIMED_STOP,	// unit starts measurement at startup and stops after a preset amount of time
        TIMER_MODE_DAILY,		// unit starts measurement daily at a designated time each day
        TIMER_MODE_CONT			// unit starts and runs continuously except while charging
    }

    /// <summary>
    /// The first seven members take 0 to 6, with Invalid at 6. The aliases below reuse those
    /// values, so Slm == LDBin == 0 and NotValid == Invalid == 6. Since a value can carry several
    /// names, ToString returns only one of them, and two aliased names cannot both be case labels
    /// in one switch.
    /// </summary>
    public enum TranslateType
    {
        LDBin,
        Slmdl,
        Hvm100,
        Hvm200,
        Spartan,
        HVM200Raw,
        Invalid,
        // Names the translators and 002 use for the same formats.
        Slm = LDBin,
        LdBin = LDBin,
        SlmXdr = Slmdl,
        SlmOld = Slmdl,
        Hvm1 = Hvm100,
        Hvm2 = Hvm200,
        RawHvm = HVM200Raw,
        NotValid = Invalid,
        /// <summary>
        /// Implicit numbering continues from the member before it, NotValid = 6, so Ld7 is 7, the
        /// only value here that no alias shares.
        /// </summary>
        Ld7
    }
    public enum UpgradeType
    {
        Firmware,
        Options
    }

    /// <summary>
    /// Stages take 0 to 15 in declaration order. Error (13) and AwaitingConnect (14) fall between
    /// Reboot and Completed, so numeric order is not a pure success sequence.
    /// </summary>
    public enum UpdateProgressStage
    {
        Undefined,          // init only
        ShowDialog,              // the dialog should be up and blocking things by now
        PreBoot,                 // we initiate the boot into the bootloader /dfu mode
        AwaitingPreBoot,        // now looking for prefix to indicate we have booted into bootloader mode
        PreBootComplete,        // we have found the bootstring, need to do Updater.Commit()
        MassStorage,            // we are initating the mass storage device type that the user might see and eject onscreen
        ExpectDfu,              // the user has ejected the drive
        Upload,                 // we have confirmed we see the DFU device, beginning upload and progress work
        UploadComplete,         // the upload and commit is done, we are waiting for disconnect
        Unbundle,               // the device vanished, but we are not assuming done
        UnbundleStage2,         // the device has reattached, finish up
        UnbundleComplete,       // the device has pulled safe data, we can proceed
        Reboot,                 // the device is showing the boot string, but we need to do Updater.Reboot()
        Error,                  // general error indicator
        AwaitingConnect,        // when we are waiting for reconnect, do not switch to Completed until True Normal
        Completed               // all the success path steps were done, the dialog can close
    }

    public enum UpdateProgressView
    {
        None,
        Prepare,
        Update,
        Wait,
        Complete
    }

    /// <summary>
    /// Unknown is pinned to 0 and the fourteen file kinds follow as 1 to 14, which puts Count at
    /// 15. Add new kinds before Count so it still equals the number of members, Unknown included.
    /// </summary>
    public enum UpdateFileType
    {
        Unknown = 0,
        M831CFirmware,
        M831COptions,
        M831Firmware,
        M831Options,
        Mx21Firmware,
        Mx21Options,
        M730Firmware,
        M730Options,
        LxTFirmware,
        LxTOptions,
        Hvm200Firmware,
        Hvm200Options,
        Hvm100Firmware,
        IntEtFirmware,
        Count
    };

    /// <summary>
    /// Stored in one byte, with values 0 to 2.
    /// </summary>
    public enum VisibleState : byte
    {
        Visible,
        Hidden,
        Collapsed
    };

    /// <summary>
    /// Firmware is pinned to 0, so Options, IntEt and RebootOnly are 1 to 3 and Count is 4, the
    /// number of update kinds before it.
    /// </summary>
    public enum UpdateType
    {
        Firmware = 0,
        Options,
        IntEt,
        RebootOnly,
        Count
    };

    /// <summary>
    /// Numbering starts at 1, so CaBundle is 12 and the default value 0 matches no named member.
    /// </summary>
    public enum VerbatimTransferFileType
    {
        MeasurementProperties = 1,
        EventTriggers,
        DataInternal,
        DataUsb,
        Firmware,
        SslCertificate,
        SslPrivateKey,
        SslPemFile,
        EmailCertificate,
        SanitizedDatabase,
        ResourceFile,
        CaBundle
    };

    /// <summary>
    /// Guest, User, Admin and Super take bits 0 to 3 and combine with |. Reset is the sign bit,
    /// written with unchecked because 0x80000000 exceeds int.MaxValue. Its value is int.MinValue,
    /// so any mask that includes it is negative.
    /// </summary>
    [Flags]
    public enum UserPermissions
    {
        None = 0,
        Guest = 1 << 0,		// basic
        User = 1 << 1,		// advanced - no job info screen, no file download
        Admin = 1 << 2,		// more advanced - no user administration
        Super = 1 << 3,
        Reset = unchecked((int)0x80000000)
    };

    /// <summary>
    /// Same and Equal are both 1. GreaterOrEqual (3) and LessOrEqual (4) are separate values, not
    /// combinations of Less (0) and Greater (2), and the enum has no Flags attribute, so compare
    /// with == rather than bit tests.
    /// </summary>
    public enum VerCompare
    {
        Less = 0,
        Same = 1,
        Equal = 1,
        Greater = 2,
        GreaterOrEqual = 3,
        LessOrEqual = 4,
        Invalid = 5
    };
}
namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Backed by uint, so the top bit, LZeq = 0x80000000, fits without unchecked. Some members
    /// repeat the type-level attributes with other values, such as the degree units and
    /// EditBandAdjustable(false) on InternalTemperature. Bit positions do not follow declaration
    /// order: LApk holds bit 24, between LAImax (bit 23) and LCSmin (bit 25).
    /// </summary>
    [Flags]
    [DisplayUnits("dB")]
    [IncludeInLinearGraph(true)]
    [EditBandAdjustable(true)]
    public enum TimeHistoryMetricFlags : uint
    {
        [IncludeInLinearGraph(false)]
        None = 0,
        [IncludeInLinearGraph(false)]
        MeasurementMetrics = 0xFFFF00FF,

        [IncludeInLinearGraph(false)]
        SystemMetrics = 0x00001F00,

        [DisplayString("LAeq", DisplayStringType.DisplayString)]
        [ColumnOrder(2, 0)]
        [MetricIdAttribute(MetricId.LAeq)]
        LAeq = 0x00000001,

        [DisplayString("LApk", DisplayStringType.DisplayString)]
        [ColumnOrder(3, 0)]
        [MetricIdAttribute(MetricId.LApeak)]
        LApk = 0x01000000,

        [DisplayString("LCeq", DisplayStringType.DisplayString)]
        [ColumnOrder(4, 3)]
        [ColumnOrder(4, 4)]
        [MetricIdAttribute(MetricId.LCeq)]
        LCeq = 0x00000002,

        /// <summary>
        /// This member's name, like those of LAs and LAf, differs from its display string (LCpk,
        /// LASmax, LAFmax). Enum.Parse and other name lookups need the member name.
        /// </summary>
        [DisplayString("LCpk", DisplayStringType.DisplayString)]
        [ColumnOrder(3, 3)]
        [ColumnOrder(5, 4)]
        [MetricIdAttribute(MetricId.LCpeak)]
        Cpk = 0x00000010,

        [DisplayString("LASmax", DisplayStringType.DisplayString)]
        [ColumnOrder(5, 3)]
        [ColumnOrder(15, 4)]
        [MetricIdAttribute(MetricId.LASmax)]
        LAs = 0x00000004,

        [DisplayString("LAFmax", DisplayStringType.DisplayString)]
        [ColumnOrder(6, 3)]
        [ColumnOrder(17, 4)]
        [MetricIdAttribute(MetricId.LAFmax)]
        LAf = 0x00000008,

        [DisplayString("LZpk", DisplayStringType.DisplayString)]
        [ColumnOrder(7, 3)]
        [ColumnOrder(7, 4)]
        [MetricIdAttribute(MetricId.LZpeak)]
        Zpk = 0x00000020,

        [DisplayString("TWA3", DisplayStringType.DisplayString)]
        [ColumnOrder(8, 3)]
        [ColumnOrder(8, 4)]
        [MetricIdAttribute(MetricId.TWA3)]
        Twa3 = 0x00000040,

        [DisplayString("TWA5", DisplayStringType.DisplayString)]
        [ColumnOrder(9, 3)]
        [ColumnOrder(9, 4)]
        [MetricIdAttribute(MetricId.TWA5)]
        Twa5 = 0x00000080,

        /// <summary>
        /// Each of the five system readings sets its own units and EditBandAdjustable(false).
        /// InternalTemperature's bit is also the one cleared from SupportedFields.
        /// </summary>
        [DisplayString("GIDS_internalTemp", DisplayStringType.DisplayString)]
        [ColumnOrder(34, 0)]
        [DisplayUnits("°C")]
        [MetricIdAttribute(MetricId.IntTemp)]
        [EditBandAdjustable(false)]
        InternalTemperature = 0x00000100,

        [DisplayString("GIDS_GaugeTemp", DisplayStringType.DisplayString)]
        [ColumnOrder(35, 0)]
        [DisplayUnits("°C")]
        [MetricIdAttribute(MetricId.GaugeTemp)]
        [EditBandAdjustable(false)]
        GaugeTemperature = 0x00000200,

        [DisplayString("GIDS_BATT_VOLT", DisplayStringType.DisplayString)]
        [ColumnOrder(32, 0)]
        [DisplayUnits("V")]
        [MetricIdAttribute(MetricId.BattVolt)]
        [EditBandAdjustable(false)]
        BatteryVoltage = 0x00000400,

        [DisplayString("GIDS_BATT_PCNT", DisplayStringType.DisplayString)]
        [ColumnOrder(11, 0)]
        [DisplayUnits("%")]
        [MetricIdAttribute(MetricId.BattPercent)]
        [EditBandAdjustable(false)]
        BatteryPercent = 0x00000800,

        [DisplayString("GIDS_AvgCurrent", DisplayStringType.DisplayString)]
        [ColumnOrder(33, 0)]
        [DisplayUnits("A")]
        [MetricIdAttribute(MetricId.AvgCurrent)]
        [EditBandAdjustable(false)]
        AverageCurrent = 0x00001000,

        /// <summary>
        /// Bit 13 keeps the type-level dB units. It is cleared from both SupportedFields and
        /// UnitTestMetrics.
        /// </summary>
        [DisplayString("Estimated Time", DisplayStringType.DisplayString)]
        [ColumnOrder(36, 0)]
        [MetricIdAttribute(MetricId.EstTime)]
        EstimatedTime = 0x00002000,

        /// <summary>
        /// All six octave-band members are excluded from the linear graph. The three 1/1 members
        /// share ObaSize 12 and the three 1/3 members share ObaSize 36.
        /// </summary>
        [DisplayString("1/1 OBA", DisplayStringType.DisplayString)]
        [ColumnOrder(37, 0)]
        [IncludeInLinearGraph(false)]
        [MetricIdAttribute(MetricId.FullOba)]
        [ObaSize(12)]
        Oba11 = 0x00004000,

        [DisplayString("1/3 OBA", DisplayStringType.DisplayString)]
        [ColumnOrder(40, 0)]
        [IncludeInLinearGraph(false)]
        [MetricIdAttribute(MetricId.ThirdOba)]
        [ObaSize(36)]
        Oba13 = 0x00008000,

        [DisplayString("1/1 OBA Min", DisplayStringType.DisplayString)]
        [ColumnOrder(38, 0)]
        [IncludeInLinearGraph(false)]
        [MetricIdAttribute(MetricId.FullObaMin)]
        [ObaSize(12)]
        ObaOctaveMin = 0x00010000,

        [DisplayString("1/1 OBA Max", DisplayStringType.DisplayString)]
        [ColumnOrder(39, 0)]
        [IncludeInLinearGraph(false)]
        [MetricIdAttribute(MetricId.FullObaMax)]
        [ObaSize(12)]
        ObaOctaveMax = 0x00020000,

        [DisplayString("1/3 OBA Min", DisplayStringType.DisplayString)]
        [ColumnOrder(41, 0)]
        [IncludeInLinearGraph(false)]
        [MetricIdAttribute(MetricId.ThirdObaMin)]
        [ObaSize(36)]
        ObaThirdMin = 0x00040000,

        [DisplayString("1/3 OBA Max", DisplayStringType.DisplayString)]
        [ColumnOrder(42, 0)]
        [IncludeInLinearGraph(false)]
        [MetricIdAttribute(MetricId.ThirdObaMax)]
        [ObaSize(36)]
        ObaThirdMax = 0x00080000,

        [DisplayString("LASmin", DisplayStringType.DisplayString)]
        [ColumnOrder(14, 0)]
        [MetricIdAttribute(MetricId.LASmin)]
        LASmin = 0x00100000,

        [DisplayString("LAFmin", DisplayStringType.DisplayString)]
        [ColumnOrder(16, 0)]
        [MetricIdAttribute(MetricId.LAFmin)]
        LAFmin = 0x00200000,

        [DisplayString("LAImin", DisplayStringType.DisplayString)]
        [ColumnOrder(18, 0)]
        [MetricIdAttribute(MetricId.LAImin)]
        LAImin = 0x00400000,

        [DisplayString("LAImax", DisplayStringType.DisplayString)]
        [ColumnOrder(19, 0)]
        [MetricIdAttribute(MetricId.LAImax)]
        LAImax = 0x00800000,

        [DisplayString("LCSmin", DisplayStringType.DisplayString)]
        [ColumnOrder(20, 0)]
        [MetricIdAttribute(MetricId.LCSmin)]
        LCSmin = 0x02000000,

        [DisplayString("LCSmax", DisplayStringType.DisplayString)]
        [ColumnOrder(21, 0)]
        [MetricIdAttribute(MetricId.LCSmax)]
        LCSmax = 0x04000000,

        [DisplayString("LCFmin", DisplayStringType.DisplayString)]
        [ColumnOrder(22, 0)]
        [MetricIdAttribute(MetricId.LCFmin)]
        LCFmin = 0x08000000,

        [DisplayString("LCFmax", DisplayStringType.DisplayString)]
        [ColumnOrder(23, 0)]
        [MetricIdAttribute(MetricId.LCFmax)]
        LCFmax = 0x10000000,

        [DisplayString("LCImin", DisplayStringType.DisplayString)]
        [ColumnOrder(24, 0)]
        [MetricIdAttribute(MetricId.LCImin)]
        LCImin = 0x20000000,

        [DisplayString("LCImax", DisplayStringType.DisplayString)]
        [ColumnOrder(25, 0)]
        [MetricIdAttribute(MetricId.LCImax)]
        LCImax = 0x40000000,

        [DisplayString("LZeq", DisplayStringType.DisplayString)]
        [ColumnOrder(6, 0)]
        [MetricIdAttribute(MetricId.LZeq)]
        LZeq = 0x80000000,

        /// <summary>
        /// 0xFFFFDEFF sets every bit except bit 8 (InternalTemperature) and bit 13 (EstimatedTime),
        /// so all other metrics of this word count as supported.
        /// </summary>
        [IncludeInLinearGraph(false)]
        SupportedFields = 0xFFFFDEFF,
        /// <summary>
        /// 0xFFF35FFF clears bits 13, 15, 18 and 19, which drops EstimatedTime, Oba13, ObaThirdMin
        /// and ObaThirdMax. Unlike SupportedFields, it keeps InternalTemperature.
        /// </summary>
        [IncludeInLinearGraph(false)]
        UnitTestMetrics = 0xFFF35FFF,
    };

    /// <summary>
    /// Second word of metrics with its own bit numbering. LZSmin here is 0x1, the same raw value as
    /// LAeq in TimeHistoryMetricFlags, so values from the two words cannot share one field.
    /// </summary>
    [Flags]
    [DisplayUnits("dB")]
    [IncludeInLinearGraph(true)]
    [EditBandAdjustable(true)]
    public enum TimeHistoryMetricFlags_B2 : uint
    {
        [IncludeInLinearGraph(false)]
        None = 0,
        /// <summary>
        /// 0x7F covers all seven members, ExternalVolts included, and equals SupportedFields. In
        /// the first word, by contrast, MeasurementMetrics leaves out the system readings.
        /// </summary>
        [IncludeInLinearGraph(false)]
        MeasurementMetrics = 0x0000007F,

        [DisplayString("LZSmin", DisplayStringType.DisplayString)]
        [ColumnOrder(26, 0)]
        [MetricIdAttribute(MetricId.LZSmin)]
        LZSmin = 0x00000001,

        [DisplayString("LZSmax", DisplayStringType.DisplayString)]
        [ColumnOrder(27, 0)]
        [MetricIdAttribute(MetricId.LZSmax)]
        LZSmax = 0x00000002,

        [DisplayString("LZFmin", DisplayStringType.DisplayString)]
        [ColumnOrder(28, 0)]
        [MetricIdAttribute(MetricId.LZFmin)]
        LZFmin = 0x00000004,

        [DisplayString("LZFmax", DisplayStringType.DisplayString)]
        [ColumnOrder(29, 0)]
        [MetricIdAttribute(MetricId.LZFmax)]
        LZFmax = 0x00000008,

        [DisplayString("LZImin", DisplayStringType.DisplayString)]
        [ColumnOrder(30, 0)]
        [MetricIdAttribute(MetricId.LZImin)]
        LZImin = 0x00000010,

        [DisplayString("LZImax", DisplayStringType.DisplayString)]
        [ColumnOrder(31, 0)]
        [MetricIdAttribute(MetricId.LZImax)]
        LZImax = 0x00000020,

        [DisplayString("GIDS_External_V", DisplayStringType.DisplayString)]
        [ColumnOrder(10, 0)]
        [DisplayUnits("V")]
        [MetricIdAttribute(MetricId.ExtVolts)]
        [EditBandAdjustable(false)]
        ExternalVolts = 0x00000040,

        [IncludeInLinearGraph(false)]
        SupportedFields = 0x0000007F,
    };

    /// <summary>
    /// This word and the next hold no metrics: SupportedFields is 0, the same value as None.
    /// </summary>
    [Flags]
    public enum TimeHistoryMetricFlags_B3 : uint
    {
        [IncludeInLinearGraph(false)]
        None = 0,
        SupportedFields = 0x00000000,
    };

    [Flags]
    public enum TimeHistoryMetricFlags_B4 : uint
    {
        [IncludeInLinearGraph(false)]
        None = 0,
        SupportedFields = 0x00000000,
    };

    /// <summary>
    /// Columns here are not decibel levels. Each has a DataTypeAttribute of string, or int for Tms,
    /// and the type is marked not edit-band adjustable. Its bits 0x1 to 0x20 overlap the raw values
    /// of the other metric enums, and it has no SupportedFields mask.
    /// </summary>
    [Flags]
    [EditBandAdjustable(false)]
    public enum TimeHistoryMetricFlags_NoFlag : uint
    {
        [IncludeInLinearGraph(false)]
        None = 0,

        [DisplayString("GIDS_powerSource", DisplayStringType.DisplayString)]
        [ColumnOrder(12, 0)]
        [DataTypeAttribute(typeof(string))]
        [MetricIdAttribute(MetricId.PwrSource)]
        PwrSrc = 1,

        [DisplayString("GIDS_overload", DisplayStringType.DisplayString)]
        [ColumnOrder(13, 0)]
        [DataTypeAttribute(typeof(string))]
        [MetricIdAttribute(MetricId.Overload)]
        Overload = 2,

        [DisplayString("Tms", DisplayStringType.DisplayString)]
        [ColumnOrder(1, 0)]
        [DataTypeAttribute(typeof(int))]
        [MetricIdAttribute(MetricId.Tms)]
        Tms = 4,

        [DisplayString("GIDS_bump", DisplayStringType.DisplayString)]
        [ColumnOrder(11, 0)]
        [DataTypeAttribute(typeof(string))]
        [MetricIdAttribute(MetricId.Bump)]
        Bump = 8,

        [DisplayString("GIDS_motion", DisplayStringType.DisplayString)]
        [ColumnOrder(12, 0)]
        [DataTypeAttribute(typeof(string))]
        [MetricIdAttribute(MetricId.Motion)]
        Motion = 0x00000010,

        /// <summary>
        /// ColumnOrder 255 is higher than any other column order in these enums, where the next
        /// highest is 42.
        /// </summary>
        [DisplayString("GIDS_invalid", DisplayStringType.DisplayString)]
        [ColumnOrder(255, 0)]
        [DataTypeAttribute(typeof(string))]
        [MetricIdAttribute(MetricId.Invalid)]
        Invalid = 0x00000020
    };
};
