// The names an older Spartan settings layout gave to the present field types; SpartanRecord
// still compares the fields against them.
global using DecimalType = BrireTo.SDK.LorvaDex.Legacy.DecimalFormat;
global using DosMode_t = BrireTo.SDK.LorvaDex.Core.DoseMode_t;
global using LevelType = BrireTo.SDK.LorvaDex.Core.DosAlarmSrc_t;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public static class MeasureFlags_t { public const uint IN_OVERLOAD = (uint)TimeHistoryFlags.OVERLOAD; }

    public static class DosOutputFlags_t { public const TimeHistoryFlags SLM_FLG_OVERLOAD = TimeHistoryFlags.OVERLOAD; }

    /// <summary>
    /// OFF of the older on/off detector setting, equal to PROP_OFF of both present setting types.
    /// </summary>
    public struct DetectorControl_t
    {
        public static readonly DetectorControl_t OFF;
        public static bool operator ==(PropOnOff_t a, DetectorControl_t b) => a == PropOnOff_t.PROP_OFF;
        public static bool operator !=(PropOnOff_t a, DetectorControl_t b) => a != PropOnOff_t.PROP_OFF;
        public static bool operator ==(PropObaSetting_t a, DetectorControl_t b) => a == PropObaSetting_t.PROP_OFF;
        public static bool operator !=(PropObaSetting_t a, DetectorControl_t b) => a != PropObaSetting_t.PROP_OFF;
    }
}
