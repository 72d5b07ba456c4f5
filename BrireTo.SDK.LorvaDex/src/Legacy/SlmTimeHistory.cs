using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Kind of a time-history item: how its values are stored and shown. The pieces name the
    /// kinds two ways; BAND and STATS are level columns, OV_OBA and OV_WOBA the octave spectra.
    /// </summary>
    public enum THOptionType
    {
        Main = 0,
        BAND = Main,
        Extended = 1,
        STATS = Extended,
        FullOctave = 2,
        FullOctaveSpectra = FullOctave,
        OV_OBA = FullOctave,
        ThirdOctave = 3,
        ThirdOctaveSpectra = ThirdOctave,
        OV_WOBA = ThirdOctave,
        DspRms = 4
    }

    /// <summary>
    /// The time-history items a meter can log, in the order of their selection bits
    /// (TimeHistoryOptions1 bit 0 first).
    /// </summary>
    public enum THOptionId
    {
        LAEQ_ID, LAS_ID, LAMAX_ID, LAL_ID, LAN_ID, LAT_ID, LAV_ID, LAX_ID, LEXD_ID, LASPOWER_ID,
        PL_ID, PN_ID, PS_ID, TAL_ID, TAN_ID, TAS_ID, TAV_ID, TAX_ID, TLEX_ID, HIA_ID,
        HIC_ID, NL_ID, LNMOD_ID, LPMOD_ID, NPMOD_ID, PLMOD_ID, FILTER_ID, CUSTOM1_ID, CUSTOM2_ID, CUSTOM3_ID,
        LALDAY_ID, LANDAY_ID, LASDAY_ID, LAVDAY_ID, LAXDAY_ID, PLDAY_ID, PNDAY_ID, PSDAY_ID, TALDAY_ID, TANDAY_ID,
        TASDAY_ID, TAVDAY_ID, TAXDAY_ID, AWDAY_ID,
        GLOB_LN1, GLOB_LN2, GLOB_LN3, GLOB_LN4, GLOB_LN5, GLOB_LN6,
        OBA_ID, OBA13_ID,
        TMS_ID, TMS = TMS_ID,
        SPEED_ID, ANGLE_ID, WEATHER_WIND_SPEED, WIND_DIRECTION_1, GLOB_AWD, GLOB_LMAX_WIND,
        DM_WX_WIND_SPEED, DM_WX_MAX_WIND_SPEED, DM_WX_EXT_TEMPERATURE, DM_WX_HIGH_EXT_TEMPERATURE, DM_WX_LOW_EXT_TEMPERATURE,
        DM_WX_EXT_RH, DM_WX_HIGH_EXT_RH, DM_WX_LOW_EXT_RH, DM_WX_PRESSURE, DM_WX_MAX_PRESSURE, DM_WX_LOW_PRESSURE
    }

    /// <summary>
    /// One selected time-history item: what it is, its column label and its index in
    /// TimeHistoryOptions.THOptions.
    /// </summary>
    public struct stTHItemInfo_t
    {
        public THOptionId id;
        public THOptionType type;
        public string label;
        public int ndx;
    }

    /// <summary>
    /// The catalogue of time-history items, and for a record the order its logged values come
    /// in.
    /// </summary>
    public class TimeHistoryOptions
    {
        public struct THOption
        {
            public THOptionId id;
            public THOptionType type;
            public string label;
        }

        /// <summary>
        /// Every item, indexed by its selection bit over the three option words.
        /// </summary>
        public static readonly THOption[] THOptions = Enum.GetValues(typeof(THOptionId)).Cast<THOptionId>().Distinct()
            .Select(id => new THOption { id = id, type = TypeOf(id), label = LabelOf(id) }).ToArray();

        private static THOptionType TypeOf(THOptionId id)
        {
            if (id == THOptionId.OBA_ID) return THOptionType.FullOctave;
            if (id == THOptionId.OBA13_ID) return THOptionType.ThirdOctave;
            if (id >= THOptionId.GLOB_LN1 && id <= THOptionId.GLOB_LN6) return THOptionType.STATS;
            if (id >= THOptionId.LALDAY_ID && id <= THOptionId.TAXDAY_ID) return THOptionType.Extended;
            if (id >= THOptionId.TMS_ID || id == THOptionId.AWDAY_ID) return THOptionType.DspRms;
            return THOptionType.Main;
        }

        private static string LabelOf(THOptionId id)
        {
            var s = id.ToString();
            return s.EndsWith("_ID") ? s.Substring(0, s.Length - 3) : s;
        }

        /// <summary>
        /// For a record: the catalogue index of each logged value, and its display order.
        /// </summary>
        public List<int> MetricsArrayIndexes { get; } = new List<int>();
        public List<int> MetricsOrderMapping { get; } = new List<int>();

        // The selection bit of catalogue index n in the record's option words.
        private static bool IsSelected(TimeHistoryManager th, int n)
        {
            var word = n < 32 ? th.THFlags1 : n < 64 ? th.THFlags2 : th.THFlags3;
            return (word & (1u << (n % 32))) != 0;
        }

        internal static IEnumerable<int> Selected(TimeHistoryManager th) =>
            Enumerable.Range(0, THOptions.Length).Where(n => IsSelected(th, n));

        /// <summary>
        /// The catalogue index of the record's i-th (1-based) selected item, or -1.
        /// </summary>
        public static int GetSelectionIndex(SlmRecord slmRec, int i) =>
            Selected(slmRec.THMngr).Skip(i - 1).DefaultIfEmpty(-1).First();

        /// <summary>
        /// The display order of an item: its place in the catalogue.
        /// </summary>
        public static int GetOrder(int index) => index;

        public static THOptionType GetTHOptionType(int index) =>
            index >= 0 && index < THOptions.Length ? THOptions[index].type : THOptionType.DspRms;

        /// <summary>
        /// The record's selected items in logged order; without includeSpectra the octave spectra
        /// are left out. The workbook indexes the full list by item, so it asks for the spectra.
        /// </summary>
        public static IList<stTHItemInfo_t> BuildTHItemInfoList(SlmRecord rec, bool includeSpectra)
        {
            return Selected(rec.THMngr)
                .Where(n => includeSpectra || (THOptions[n].type != THOptionType.FullOctave && THOptions[n].type != THOptionType.ThirdOctave))
                .Select(n => new stTHItemInfo_t { id = THOptions[n].id, type = THOptions[n].type, label = THOptions[n].label, ndx = n })
                .ToList();
        }
    }

    /// <summary>
    /// One time-history sample (or an event start/stop entry when bit 31 of Flag is set).
    /// </summary>
    public class TimeHistoryRecord
    {
        public uint Flag { get; set; }
        public long TimeStamp { get; set; }
        public uint Action { get; set; }
        public int RecordNum { get; set; }
        public float Duration { get; set; }
        public float[] THFloatVals { get; set; } = new float[0];
        public float[,] THFullOctaveOba { get; set; } = new float[0, SlmConstants.FullOctaveBins];
        public float[,] THThirdOctaveOba { get; set; } = new float[0, SlmConstants.ThirdOctaveBins];

        public void AllocArrays(int numVals, int num11, int num13)
        {
            THFloatVals = new float[numVals];
            THFullOctaveOba = new float[num11, SlmConstants.FullOctaveBins];
            THThirdOctaveOba = new float[num13, SlmConstants.ThirdOctaveBins];
        }
    }

    /// <summary>
    /// The record's time history: which items were selected (three option words), how many
    /// values each sample holds, and the samples.
    /// </summary>
    public class TimeHistoryManager
    {
        public uint THFlags1 { get; set; }
        public uint THFlags2 { get; set; }
        public uint THFlags3 { get; set; }
        public int NumFloatVals { get; set; }
        public int NumOba11Vals { get; set; }
        public int NumOba13Vals { get; set; }
        public int NumTHRecords { get; set; }
        public int RecLen { get; set; }
        public int THStructVer { get; set; }
        public long THDataOffset { get; set; }
        public List<TimeHistoryRecord> THRecs { get; } = new List<TimeHistoryRecord>();

        /// <summary>
        /// Counts the selected items by kind; the option words must be set first.
        /// </summary>
        public void SetNumVals()
        {
            var types = TimeHistoryOptions.Selected(this).Select(TimeHistoryOptions.GetTHOptionType).ToList();
            NumOba11Vals = types.Count(t => t == THOptionType.FullOctave);
            NumOba13Vals = types.Count(t => t == THOptionType.ThirdOctave);
            NumFloatVals = types.Count - NumOba11Vals - NumOba13Vals;
        }

        /// <summary>
        /// The number of items each sample holds.
        /// </summary>
        public int NumTimeHistoryItems() => NumFloatVals + NumOba11Vals + NumOba13Vals;
    }
}
