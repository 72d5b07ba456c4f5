using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One SLM measurement (831, 831C, LxT) read from an .ldbin file by the SLM translator, or
    /// from a legacy .slmdl archive by Serialize. The translator fills the settings, levels and
    /// histories; the values a report reads (Ln, SEL, Ldn/Lden, RT60, FFT) are computed from them.
    /// </summary>
    [Serializable]
    public partial class SlmRecord : LDRecordBase<MetaDataRecord>, IDisposable
    {
        public SlmRecord()
        {
            MetaRec = new MetaDataRecord();
            FullOctaveSpectra = SpectraInfo_t.Create(SlmConstants.FullOctave);
            ThirdOctaveSpectra = SpectraInfo_t.Create(SlmConstants.ThirdOctave);
            LnInfo = new LnInfo_t { lnTable = new int[SlmConstants.NumStatBins] };
            for (int n = 0; n < CalData.Length; n++) CalData[n] = new CalData2_t[SlmConstants.CalHists];
        }

        #region Header

        /// <summary>
        /// The firmware version as a number ("2.103" for "2.10.3").
        /// </summary>
        public float FWVersion { get; set; }
        public string FirmwareRev { get; set; }
        public int SerialNum { get; set; }
        public string LdbinFileName { get; set; }
        public string SetupName { get; set; }
        public string OverallTitle { get; set; }
        public InstrumentMode Mode { get; set; }

        // The SLM times: the start as epoch seconds, the run in seconds (tenths kept).
        public new long StartTime { get; set; }
        public long EndTime { get; set; }
        public new float RunTime { get; set; }
        public long PauseTime { get; set; }

        public override uint StartTimeSeconds => (uint)StartTime;
        public override uint RunTimeSeconds => (uint)RunTime;

        #endregion

        #region Settings

        public WeightingNdx RmsWeightIndex { get; set; }
        public WeightingNdx PeakWeightIndex { get; set; }
        public WeightingNdx ObaWeightIndex { get; set; }
        public DetectorNdx DetectorIndex { get; set; }
        public RmsWeightId FrequencyWeighting { get; set; }
        public PeakWeightId PeakWeighting { get; set; }
        public DetectorId Detector { get; set; }
        public IntegrationMethod Integration { get; set; }
        public ObaBandwidth ObaBandWidth { get; set; }
        public ObaRange ObaRange { get; set; }
        public int SlmGain { get; set; }
        public int TaktMetricEnable { get; set; }

        /// <summary>
        /// The meter's display language (Legacy.Language).
        /// </summary>
        public int Language { get; set; }

        /// <summary>
        /// Statistics are labelled LNF (French NF S 31-010) when the meter runs in French.
        /// </summary>
        public bool IsFrenchNf30Active() => Language == (int)Legacy.Language.French;

        // Exceedance triggers (dB) and what each counted: events and seconds above the level.
        public float SplTrig1 { get; set; }
        public float SplTrig2 { get; set; }
        public float PeakTrig1 { get; set; }
        public float PeakTrig2 { get; set; }
        public float PeakTrig3 { get; set; }
        public int Trig1Count { get; set; }
        public float Trig1Duration { get; set; }
        public int Trig2Count { get; set; }
        public float Trig2Duration { get; set; }
        public int Peak1Count { get; set; }
        public float Peak1Duration { get; set; }
        public int Peak2Count { get; set; }
        public float Peak2Duration { get; set; }
        public int Peak3Count { get; set; }
        public float Peak3Duration { get; set; }

        // Community noise periods: day, evening and night start as seconds of the day, and the
        // evening and night penalties in dB.
        public int DayTime { get; set; }
        public int EveningTime { get; set; }
        public int NightTime { get; set; }
        public float EveningPenalty { get; set; }
        public float NightPenalty { get; set; }

        /// <summary>
        /// The Ln percentiles the meter reports, e.g. 10 for L10.
        /// </summary>
        public float[] LnValues { get; set; } = new float[SlmConstants.NumLns];

        #endregion

        #region Results

        /// <summary>
        /// The overall block as read: A, C and Z levels under every detector.
        /// </summary>
        public slm2 AnyData { get; set; }
        public float Leq { get; set; }
        public float LAeq { get; set; }
        public float LCeq { get; set; }
        public float Lweq { get; set; }
        public float LwIeq { get; set; }
        public float SEA { get; set; }
        public float LTm5 { get; set; }
        public float Max { get; set; }
        public uint MaxTime { get; set; }
        public float Min { get; set; }
        public uint MinTime { get; set; }
        public float Peak { get; set; }
        public uint PeakMaxTime { get; set; }
        public Overload_t OverLoads { get; set; }
        public DailyNoise_t DailyNoise { get; set; }
        public SpectraInfo_t FullOctaveSpectra { get; set; }
        public SpectraInfo_t ThirdOctaveSpectra { get; set; }
        public LnInfo_t LnInfo { get; set; }
        public float[] OverallLns { get; set; } = new float[SlmConstants.NumLns];

        /// <summary>
        /// Calibration history by calibration type, CalHists entries each.
        /// </summary>
        public CalData2_t[][] CalData { get; set; } = new CalData2_t[SlmConstants.CalTypes][];
        public CalHistory2_t CalHistory { get; set; }
        public CalCheckHistory_t CalCheckHistory { get; set; }

        #endregion

        #region ILDRecord

        /// <summary>
        /// Sub-second time-history samples carry millisecond stamps.
        /// </summary>
        public override bool TmsEnabled => GetTimeHistorySamplePeriod() is > 0f and < 1f;

        /// <summary>
        /// The time of a time-history entry: its own stamp, or for an entry not read the start
        /// plus that many sample periods.
        /// </summary>
        public override long GetTimeHistoryTimestamp(int entryNum) =>
            entryNum >= 0 && entryNum < THMngr.THRecs.Count
                ? THMngr.THRecs[entryNum].TimeStamp
                : StartTime + (long)(entryNum * GetTimeHistorySamplePeriod());

        public override string GetMicrophoneInfo() => PreampName ?? string.Empty;

        public override void SetPreampName()
        {
            PreampName = SlmLegacy.GetPreampName(MeterType, (PreampType)GetPreCalData().PreampType, false);
        }

        #endregion

        /// <summary>
        /// Releases the streams of the session's voice and sound recordings.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var sr in SessionLog.VoiceData.Concat(SessionLog.AudioData))
                    sr.DataStream?.Dispose();
            base.Dispose(disposing);
        }
    }
}
