/*
 * Holds the parsed data of a record's exceedance events and measurement-history intervals.
 * EventInfo carries one event's levels, trigger, weather and spectra, and owns an
 * EventTimeHistoryManager and a MeasureRt60 created with it. Those two objects are never swapped
 * out; a reader fills them in place. Sample storage is laid out by SetNumVals, which must run
 * before ETHRecs is filled. IntervalInfo starts with its Ln, dose, exceedance and spectra arrays
 * already sized from SlmConstants, so a reader can write into them by index.
 */
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One exceedance (or RT60 decay) of a record: its times and levels (dB), its trigger, its
    /// octave levels, its event time history and, in RT60 mode, its decay.
    /// </summary>
    public class EventInfo
    {
        public int Id { get; set; }
        public int THIndex { get; set; }
        public int ExcTHIndex { get; set; }
        public int EventRecordVersion { get; set; }
        public uint StartTime { get; set; }
        public float StartTimeMicro { get; set; }
        public float Duration { get; set; }
        public float Leq { get; set; }
        public float MaxSPL { get; set; }
        public uint MaxSPLTime { get; set; }
        public float MaxSPLTimeMicro { get; set; }
        public float PeakMax { get; set; }
        public float TrigLevel { get; set; }
        public float TriggerLevel { get; set; }
        public int TriggerSource { get; set; }
        public int NumTHSamples { get; set; }
        public int NumPreTrigTHSamples { get; set; }
        public int NumPostTrigTHSamples { get; set; }
        public bool OverLoad { get; set; }
        public bool ObaOverLoad { get; set; }
        public bool THOverLoad { get; set; }
        public bool ObaTHOverLoad { get; set; }
        public int SRNumber { get; set; }
        public EventTrigger_t EventTriggerInfo { get; set; }
        public EventLevels_t EventLevelInfo { get; set; }
        public EventWeather_t EventWeatherInfo { get; set; }
        public float LAeq { get; set; }
        public float LAmax { get; set; }
        public float LApeak { get; set; }
        public float LCeq { get; set; }
        public float LCmax { get; set; }
        public float LCpeak { get; set; }
        public float LZeq { get; set; }
        public float LZmax { get; set; }
        public float LZpeak { get; set; }
        public float LMaxWindSpeed { get; set; }
        public float LMaxWindDir { get; set; }
        public float MaxWindSpeed { get; set; }
        public float MaxWindDir { get; set; }
        public float[] FullOctaveLeq { get; set; }
        public float[] FullOctaveLMax { get; set; }
        public float[] ThirdOctaveLeq { get; set; }
        public float[] ThirdOctaveLMax { get; set; }
        /// <summary>
        /// Get-only and created with the event, so each event owns exactly one time history. A
        /// reader resizes it through SetNumVals and cannot replace it.
        /// </summary>
        public EventTimeHistoryManager ETHData { get; } = new EventTimeHistoryManager();
        /// <summary>
        /// Get-only like ETHData, so each event carries its own RT60 decay object even outside RT60
        /// mode.
        /// </summary>
        public MeasureRt60 T2 { get; } = new MeasureRt60();
    }

    /// <summary>
    /// Wind of one event time-history sample.
    /// </summary>
    public struct EventWind_t
    {
        public float max_speed;
        public float direction;
    }

    /// <summary>
    /// One event time-history sample: the level and the octave levels (dB) and the wind.
    /// </summary>
    public class EventTHRecord
    {
        public float level;
        public float[] oba;
        public EventWind_t wind;
    }

    /// <summary>
    /// The time history of one event.
    /// </summary>
    public class EventTimeHistoryManager
    {
        public int EventTHRecordVersion { get; set; }
        public int NumSamples { get; private set; }
        public int ObaSize { get; private set; }
        /// <summary>
        /// Starts as an empty array rather than null, so code that loops over the samples before
        /// SetNumVals runs just sees none.
        /// </summary>
        public EventTHRecord[] ETHRecs { get; private set; } = new EventTHRecord[0];

        /// <summary>
        /// Makes room for the given samples, each with obaSize octave levels.
        /// </summary>
        public void SetNumVals(int samples, int obaSize)
        {
            // Negative counts clamp to zero. For example, SetNumVals(-3, 10) leaves NumSamples 0
            // and an empty ETHRecs, while ObaSize is still 10.
            NumSamples = samples < 0 ? 0 : samples;
            ObaSize = obaSize < 0 ? 0 : obaSize;
            // Each call drops any earlier samples and builds a fresh array. Only this method sets
            // NumSamples and ETHRecs, so ETHRecs.Length always equals NumSamples.
            ETHRecs = new EventTHRecord[NumSamples];
            // Every record gets its own zeroed oba array of ObaSize floats, with level and wind
            // left at zero. For example, SetNumVals(2, 11) gives two records with 11 octave levels
            // each.
            for (var i = 0; i < NumSamples; i++) ETHRecs[i] = new EventTHRecord { oba = new float[ObaSize] };
        }
    }

    /// <summary>
    /// One measurement-history interval: its times, levels (dB), statistics, spectra, counts,
    /// weather and position.
    /// </summary>
    public class IntervalInfo
    {
        public uint StartTime { get; set; }
        public float RunTime { get; set; }
        public float PauseTime { get; set; }
        public float Leq { get; set; }
        public float LAeq { get; set; }
        public float LCeq { get; set; }
        public float Lweq { get; set; }
        public float LwIeq { get; set; }
        public float SEA { get; set; }
        public float SEL { get; set; }
        public float LTm5 { get; set; }
        public float Max { get; set; }
        public uint MaxTime { get; set; }
        public float Min { get; set; }
        public uint MinTime { get; set; }
        public float Peak { get; set; }
        public uint PeakMaxTime { get; set; }
        /// <summary>
        /// LnValues and LnPercents share the length NumLns, so index i pairs one percentile with
        /// its level.
        /// </summary>
        public float[] LnValues { get; set; } = new float[SlmConstants.NumLns];
        public float[] LnPercents { get; set; } = new float[SlmConstants.NumLns];
        public float[] TWA { get; set; } = new float[SlmConstants.DoseChannels];
        /// <summary>
        /// ExceedCount_t is a struct, so the array holds one zeroed count and duration per event
        /// counter from the start, never null entries.
        /// </summary>
        public ExceedCount_t[] ExceedCnts { get; set; } = new ExceedCount_t[SlmConstants.NumEventCounters];
        public Overload_t CurrentOverloads { get; set; }
        public SpectraInfo_t FullOctaveSpectra { get; set; } = SpectraInfo_t.Create(SlmConstants.FullOctave);
        public SpectraInfo_t ThirdOctaveSpectra { get; set; } = SpectraInfo_t.Create(SlmConstants.ThirdOctave);
        public int NumOba { get; set; }
        /// <summary>
        /// Starts with NumLns rows and zero columns, so any element access throws until a reader
        /// assigns an array with a column for each band.
        /// </summary>
        public float[,] SpectralLn { get; set; } = new float[SlmConstants.NumLns, 0];
        public WeatherData_t Weather { get; set; }
        public GpsCoord_t Latitude { get; set; }
        /// <summary>
        /// Latitude and Longitude use the same coordinate type, so the two are read the same way.
        /// </summary>
        public GpsCoord_t Longitude { get; set; }
        public float Altitude { get; set; }
        public int GpsFlags { get; set; }
        public int SRNumber { get; set; }
    }

    /// <summary>
    /// Count and seconds of one exceedance trigger within an interval.
    /// </summary>
    public struct ExceedCount_t
    {
        public int count;
        /// <summary>
        /// Time spent above this trigger within the interval, kept beside the number of times it
        /// fired.
        /// </summary>
        public float duration;
    }
}
