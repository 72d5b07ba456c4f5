using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// What the reports and workbooks ask of the record: which sections it holds, its labels and
    /// units, and the FFT values.
    /// </summary>
    public partial class SlmRecord
    {
        #region What the record holds

        public bool IsObaAvailable() =>
            ((PurOptions & (uint)PurchasedOption.FullOba) != 0 && FullOctaveSpectra.bandWidth > 0) ||
            ((PurOptions & (uint)PurchasedOption.ThirdOba) != 0 && ThirdOctaveSpectra.bandWidth > 0);

        public bool IsSpectralLnAvailable() => NumOBA > 0 && SpectralLns != null && SpectralLns.GetLength(0) > 0;

        public bool IsMeasSpectralLnAvailable() => Intervals.Any(i => i.NumOba > 0);

        public bool IsStatisticsAvailable() => IsLnTableValid();

        public bool IsMeasurementHistoryAvailable() => Intervals.Count > 0;

        public bool IsEventHistoryAvailable() => Events.Count > 0;

        public bool IsEventTimeHistoryAvailable() => Events.Any(e => e.ETHData.NumSamples > 0);

        public bool IsTimeHistoryAvailable() => THMngr.THRecs.Count > 0;

        public bool IsFftHistoryAvailable() => FftHistory.Count > 0;

        public bool IsFftTonalityAvailable() => FftOverall.ToneInfo.Count > 0 || FftHistory.Any(f => f.ToneInfo.Count > 0);

        public bool IsValidCalHistoryAvailable() => CalData.Any(t => t.Any(c => c.calibrationDate > 0));

        public bool IsValidCalCheckHistoryAvailable() => CalCheckHistory.data != null && CalCheckHistory.data.Any(c => c.calibrationDate > 0);

        public bool IsOutdoorPreampAvailable() => EnvPreampInfo.modelnum != 0;

        public bool IsSystemMetricsAvailable() =>
            SystemMetrics.ExternalVolts.max != 0 || SystemMetrics.InternalTemp.max != 0 || SystemMetrics.InternalTemp.min != 0;

        /// <summary>
        /// The number of event time-history samples of all events.
        /// </summary>
        public int GetEventTimeHistoryCount() => Events.Sum(e => e.ETHData.NumSamples);

        #endregion

        #region Labels and units

        public string GetRmsWeightString() => FrequencyWeighting.ToString();

        public string GetPeakWeightString() => PeakWeighting == PeakWeightId.Off ? "Off" : PeakWeighting.ToString();

        /// <summary>
        /// The detector as "F", "S", "I" or in full ("Fast", "Slow", "Impulse").
        /// </summary>
        public string GetDetectorString(bool longForm)
        {
            var s = Detector.ToString();
            return longForm ? s : s.Substring(0, 1);
        }

        private static readonly float[] PeriodSeconds = { 0f, 0.1f, 0.5f, 1f, 2f, 5f, 10f, 30f, 60f };

        /// <summary>
        /// Seconds between time-history samples (0 when off).
        /// </summary>
        public float GetTimeHistorySamplePeriod(TimeHistoryPeriod period)
        {
            var i = (int)period;
            return i >= 0 && i < PeriodSeconds.Length ? PeriodSeconds[i] : 0f;
        }

        public float GetTimeHistorySamplePeriod() => GetTimeHistorySamplePeriod(SamplePeriod);

        /// <summary>
        /// The band labels of a spectrum of count bands (full octave for FullOctaveBins, else
        /// third octave).
        /// </summary>
        public string[] GetObaFrequencyLabels(int count, LabelFormat format, bool units)
        {
            var band = count == SlmConstants.FullOctaveBins ? ObaBandwidth.Full : ObaBandwidth.Third;
            return Enumerable.Range(0, Math.Max(count, 0)).Select(n => SlmConstants.GetObaFrequencyLabel(band, n, format, units)).ToArray();
        }

        public string GetPreferredUnits(UnitType type) => SlmConvert.GetPreferredUnits(Units, type);

        public float ConvertToPreferredUnits(UnitType type, float value) => SlmConvert.ConvertToPreferredUnits(Units, type, value);

        /// <summary>
        /// Percent of the run the wind blew from direction bin i.
        /// </summary>
        public float GetWindyDirPercentage(int i) => GetWindyDirPercentage(Weather, i);

        public float GetWindyDirPercentage(WeatherData_t weather, int i)
        {
            var bins = weather.WindDirStats;
            if (bins == null || i < 0 || i >= bins.Length) return LDConstants.InvalidVal;
            var total = bins.Sum(b => (double)b);
            return total > 0 ? (float)(bins[i] * 100.0 / total) : 0f;
        }

        /// <summary>
        /// Tonal prominence of an octave spectrum: the most any inner band stands above the mean
        /// of its two neighbours (dB), 0 when none does.
        /// </summary>
        public float CalcTonality(float[] bands)
        {
            var best = 0f;
            for (var i = 1; bands != null && i < bands.Length - 1; i++)
            {
                if (!SlmLegacy.IsValid(bands[i - 1]) || !SlmLegacy.IsValid(bands[i]) || !SlmLegacy.IsValid(bands[i + 1])) continue;
                best = Math.Max(best, bands[i] - (bands[i - 1] + bands[i + 1]) / 2f);
            }
            return best;
        }

        #endregion

        #region FFT

        public uint GetFftArraySize() => FftOverall.Fft.stInfo.arrSize;
        public int GetFftCount() => FftOverall.FftCount;
        public float GetFftDuration() => FftOverall.Duration;
        public int GetFftOverloadCount() => FftOverall.OverloadCount;
        public float GetFftOverloadDuration() => FftOverall.OverloadDuration;
        public float GetFftLeq(VsqConvert c) => FftOverall.GetLeq(c);
        public float GetFftLpeak(VsqConvert c) => FftOverall.GetLpeak(c);
        public float GetFftData(FftLevel level, int bin, VsqConvert c) => FftOverall.GetData(level, bin, c);
        public float GetFftFrequencySpan() => FftOverall.GetSpanHz();
        public int GetFftNumLines() => FftOverall.GetNumLines();
        public float GetFftResolution() => FftOverall.GetResolution();

        /// <summary>
        /// The tone seek step in dB.
        /// </summary>
        public float GetFftToneSeekDelta() => ToneSeekDelta == FftToneSeekDelta.By1dB ? 1f : 2f;

        /// <summary>
        /// The masking-line regression range in critical bandwidths (setting n is ±n/2).
        /// </summary>
        public float GetFftRegressionRange() => (int)RegressionRange * 0.5f;

        /// <summary>
        /// The frequency (Hz) of FFT line n.
        /// </summary>
        public float GetFrequencyFromLine(int line) => line * GetFftResolution();

        #endregion
    }
}
