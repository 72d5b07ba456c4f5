using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum FftLevel
    {
        FFT_AVG = 0,
        FFT_MAX = 1
    }

    /// <summary>
    /// How a linear (volts squared) FFT value is shown: as is, or in dB (10 log).
    /// </summary>
    public enum VsqConvert
    {
        None = 0,
        Dbx10 = 1
    }

    public enum FftWindow
    {
        FFT_WINDOW_RECTANGLE = 0,
        FFT_WINDOW_HANNING = 1,
        FFT_WINDOW_FLATTOP = 2
    }

    public enum FftRunMode
    {
        CONTINUOUS = 0,
        COUNT = 1,
        TIMED = 2
    }

    /// <summary>
    /// FFT frequency span setting; FftConstants.SpanHz gives each in Hz.
    /// </summary>
    public enum FftFrequencySpan
    {
        Span10, Span20, Span50, Span100, Span200, Span500, Span1k, Span2k, Span2k5, Span5k, Span10k, Span20k, Span40k, Span96k
    }

    /// <summary>
    /// FFT line count setting (100 lines doubling up to 6400).
    /// </summary>
    public enum FftLines
    {
        Lines100, Lines200, Lines400, Lines800, Lines1600, Lines3200, Lines6400
    }

    public enum FftTonalityStandard
    {
        Off = 0,
        R1996 = 1,
        R2007 = 2
    }

    /// <summary>
    /// Tone seek step: 2 dB or 1 dB.
    /// </summary>
    public enum FftToneSeekDelta
    {
        By2dB = 0,
        By1dB = 1
    }

    /// <summary>
    /// Regression range of the tonality's masking line, in critical bandwidths (0 = off, then
    /// 1 to 5 for ±0.5 to ±2.5 Bcrit).
    /// </summary>
    public enum FftRegressionRange
    {
        Off = 0, R1, R2, R3, R4, R5
    }

    /// <summary>
    /// Head of an FFT block: the number of lines that follow (averages, then maxima), when and how
    /// long it ran, its Leq and Lpeak (linear), its count and overloads.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FftInfo_t : ISupportByteArrayConversion
    {
        public uint arrSize;
        public uint startTime;
        public float duration;
        public int count;
        public float leq;
        public float lpeak;
        public int overloadCount;
        public float overloadDuration;
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FftTriggerInfo_t : ISupportByteArrayConversion
    {
        public int source;
        public float level;
        public int slope;
        public int preTrigger;
    }

    public struct FftLevels_t
    {
        public float[] levelAvg;
        public float[] levelMax;
    }

    public struct FftRecord_t
    {
        public FftInfo_t stInfo;
        public FftLevels_t stLevels;
    }

    /// <summary>
    /// A tone found in an FFT spectrum (ISO 1996-2): its line, level, masking noise, critical
    /// band and the checks of its measurement.
    /// </summary>
    public class ToneInfo
    {
        public float ToneFreq { get; set; }
        public float ToneLevel { get; set; }
        public float MaskingNoise { get; set; }
        public float Audibility { get; set; }
        public float Adjustment { get; set; }
        public float Bw { get; set; }
        public float BwEff { get; set; }
        public float CriticalBw { get; set; }
        public float Bw3dB { get; set; }
        public int CritBandStart { get; set; }
        public int CritBandEnd { get; set; }
        public bool GoodRegLine { get; set; } = true;
        public bool GoodToneBw { get; set; } = true;
        public bool GoodBEffBw { get; set; } = true;
        public bool GoodWindow { get; private set; }
        public bool GoodWeight { get; private set; }
        public bool GoodTime { get; private set; }
        public bool AllGood => GoodRegLine && GoodToneBw && GoodBEffBw && GoodWindow && GoodWeight && GoodTime;

        /// <summary>
        /// The method asks for a Hanning window, no frequency weighting other than Z and at least
        /// one minute of averaging.
        /// </summary>
        public void SetQualityIndicators(FftWindow window, WeightingNdx weight, float duration)
        {
            GoodWindow = window == FftWindow.FFT_WINDOW_HANNING;
            GoodWeight = weight == WeightingNdx.Z;
            GoodTime = duration >= 60f;
        }
    }

    /// <summary>
    /// One FFT measurement (the overall one or one of the history).
    /// </summary>
    public class MeasureFft
    {
        private static readonly float[] SpanHz = { 10, 20, 50, 100, 200, 500, 1000, 2000, 2500, 5000, 10000, 20000, 40000, 96000 };

        public FftRecord_t Fft { get; set; }
        public FftFrequencySpan FrequencySpan { get; set; }
        public FftLines NumLines { get; set; }
        public FftWindow Window { get; set; }
        public FftTriggerInfo_t TriggerInfo { get; set; }
        public IList<ToneInfo> ToneInfo { get; set; } = new List<ToneInfo>();

        public void InitLevelArrays(uint lines)
        {
            var f = Fft;
            f.stLevels = new FftLevels_t { levelAvg = new float[lines], levelMax = new float[lines] };
            Fft = f;
        }

        public float Duration => Fft.stInfo.duration;
        public int FftCount => Fft.stInfo.count;
        public int OverloadCount => Fft.stInfo.overloadCount;
        public float OverloadDuration => Fft.stInfo.overloadDuration;
        public uint StartTimeSeconds => Fft.stInfo.startTime;

        public float GetSpanHz() => (int)FrequencySpan >= 0 && (int)FrequencySpan < SpanHz.Length ? SpanHz[(int)FrequencySpan] : 0f;

        public int GetNumLines() => 100 << (int)NumLines;

        /// <summary>
        /// Hz between lines: the span over the number of lines.
        /// </summary>
        public float GetResolution() => GetSpanHz() / GetNumLines();

        public string GetWindowAsString() => Window switch
        {
            FftWindow.FFT_WINDOW_HANNING => "Hanning",
            FftWindow.FFT_WINDOW_FLATTOP => "Flat Top",
            _ => "Rectangle"
        };

        public string GetRunModeAsString(FftRunMode mode) => mode switch
        {
            FftRunMode.COUNT => "Count",
            FftRunMode.TIMED => "Timed",
            _ => "Continuous"
        };

        private static float Convert(float v, VsqConvert c) => c == VsqConvert.Dbx10 ? SlmConvert.ToDecibels(v, true) : v;

        public float GetLeq(VsqConvert c) => Convert(Fft.stInfo.leq, c);

        public float GetLpeak(VsqConvert c) => Convert(Fft.stInfo.lpeak, c);

        /// <summary>
        /// The average or maximum level of one line; a line outside the spectrum is invalid.
        /// </summary>
        public float GetData(FftLevel level, int bin, VsqConvert c)
        {
            var a = level == FftLevel.FFT_MAX ? Fft.stLevels.levelMax : Fft.stLevels.levelAvg;
            return a != null && bin >= 0 && bin < a.Length ? Convert(a[bin], c) : Core.LDConstants.InvalidVal;
        }
    }
}
