using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum MeasureSubType
    {
        Sample = 0,
        Average = 1
    }

    /// <summary>
    /// Rows of an RT60 result (the index into its sample set); RT60_NORECORD is the band itself.
    /// </summary>
    public enum Rt60RecType
    {
        RT60_NORECORD = 0,
        Leq = 1,
        Lmax = 2,
        RT60_BK = 3,
        T20 = 4,
        T20_0586Slope = 5,
        T20_0586Error = 6,
        T20_BkdB = 7,
        T20_0586Percent = 8,
        MxError = 9,
        T30 = 10,
        T30_0586Slope = 11,
        T30_0586Error = 12,
        T30_BkdB = 13,
        T30_0586Percent = 14,
        MxPercent = 15,
        EDT = 16,
        RT30_BK = 17
    }

    public enum Rt60Bandwidth
    {
        None = 0,
        FullOctave = 1,
        RT60_BANDWIDTH_FULL = FullOctave,
        ThirdOctave = 2,
        RT60_BANDWIDTH_THIRD = ThirdOctave
    }

    /// <summary>
    /// How a decay is started and cut: by time (backward integration) or by the overall level.
    /// </summary>
    public enum Rt60Method
    {
        Backward = 0,
        ByTime = Backward,
        OverallLevel = 1,
        ByLevel = OverallLevel
    }

    public enum Rt60NoiseType
    {
        None = 0,
        InternalGenerator = 1,
        External = 2
    }

    public enum Rt60RunTime
    {
        Seconds15 = 0,
        Seconds30 = 1,
        Seconds60 = 2
    }

    /// <summary>
    /// Sample period of the RT60 decay time series.
    /// </summary>
    public enum Rt60SamplePeriod
    {
        Ms10 = 0,
        Ms20 = 1,
        Ms50 = 2,
        Ms100 = 3
    }

    public enum Rt60MeasurementGrade
    {
        RT60_MEASUREMENT_GRADE_BASIC = 0,
        RT60_MEASUREMENT_GRADE_A = 1,
        RT60_MEASUREMENT_GRADE_AA = 2,
        RT60_MEASUREMENT_GRADE_AAA = 3
    }

    public enum Rt60GradeSetting
    {
        Rt60GradeIso3Second = 0,
        Rt60GradeFull120s = 1
    }

    /// <summary>
    /// Points of a decay: where it starts and where it has fallen 20 and 30 dB, and where it stops.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Rt60DataLimits_t
    {
        public int startPoint;
        public int twentydBPoint;
        public int thirtydBPoint;
        public int stopPoint;
    }

    /// <summary>
    /// Values of one band over the decay (or over the bands of one row).
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Rt60Samples_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumRt60TimeSamples)] public float[] sample;

        public static Rt60Samples_t[] Create(int count, int length)
        {
            var a = new Rt60Samples_t[count];
            for (var i = 0; i < count; i++) a[i].sample = new float[length];
            return a;
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Rt60Common_t
    {
        public int totalCount;
        public int averageCount;
        public int positions;
        public int numFreqBands;
    }

    /// <summary>
    /// The per-band results of one decay or of the average, as the meter stores them.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Rt60T2_t
    {
        public int includedInAvg;
        public int position;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] Leq;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] Lmax;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] Lbk;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] EDT;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] T30;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] Cu;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] NL_T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] NL_T30;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] SD_T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] SD_T30;
    }

    /// <summary>
    /// RT60 average block.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Rt60_AverageT2_t : ISupportByteArrayConversion
    {
        public Rt60Common_t com;
        public Rt60T2_t T2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.MaxDecaysPerPosition)] public int[] decaysPerPosition;
    }

    /// <summary>
    /// One decay of an RT60 record block (after its Exceedance_t), with each band's limits.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Rt60_SampleT2WithLimits_t : ISupportByteArrayConversion
    {
        public Rt60T2_t T2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public Rt60DataLimits_t[] idxPts;
    }

    /// <summary>
    /// The averaged decay time series by band (linear levels) and each band's limits.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ByTimeSpectraLevel_t : ISupportByteArrayConversion
    {
        public int numFreqBands;
        public int sampleCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public Rt60Samples_t[] freq;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public Rt60DataLimits_t[] idxPts;
    }

    /// <summary>
    /// Rows (Rt60RecType) of band values.
    /// </summary>
    public struct Rt60SampleSet_t
    {
        public Rt60Samples_t[] data;
    }

    public struct Rt60Avg_t
    {
        public Rt60SampleSet_t stSam;
        public int[] decaysPerPosition;
    }

    public struct Rt60Spl_t
    {
        public Rt60SampleSet_t stSam;
        public Rt60DataLimits_t[] stLim;
    }

    /// <summary>
    /// The RT60 results of one decay (stSpl) or of the average (stAvg).
    /// </summary>
    public struct Rt60Record_t
    {
        public MeasureSubType recType;
        public Rt60Avg_t stAvg;
        public Rt60Spl_t stSpl;
    }

    /// <summary>
    /// A decay time series by band and each band's limits.
    /// </summary>
    public struct Rt60ByTime_t
    {
        public Rt60Samples_t[] freq;
        public Rt60DataLimits_t[] stLim;
    }

    /// <summary>
    /// The Schroeder curve of each band and its regression lines (slope and intercept of T20,
    /// then of T30).
    /// </summary>
    public struct Rt60CalcLines_t
    {
        public Rt60Samples_t[] schroederByFreq;
        public Rt60Samples_t[] regressionLineByFreq;
    }

    /// <summary>
    /// Early decay limits: the start and the point 10 dB below it.
    /// </summary>
    public struct DataLimitsEDT_t
    {
        public int startPoint;
        public int tendBPoint;
    }

    /// <summary>
    /// Regression results of one band: slopes (dB a sample) and intercepts, and the decay times
    /// (s) they give.
    /// </summary>
    public struct Rt60Data_t
    {
        public float slopeT20;
        public float interceptT20;
        public float slopeT30;
        public float interceptT30;
        public float slopeEDT;
        public float T20;
        public float T30;
        public float EDT;
    }

    /// <summary>
    /// The RT60 measurement of a decay, or of the ensemble average at P1.Rx.T2.
    /// </summary>
    public class MeasureRt60
    {
        public int TotalCount { get; set; }
        public int AverageCount { get; set; }
        public int Positions { get; set; }
        public int Position { get; set; }
        public bool IncludeInAvg { get; set; }
        public int Bandwidth { get; set; }
        public int MaxBins { get; private set; } = SlmConstants.ThirdOctaveBins;
        public int SampleCount { get; set; }
        public MeasureSubType SubType { get; set; }
        public Rt60Record_t Rt60 { get; set; }
        public Rt60ByTime_t Rt60ByTime { get; private set; }
        public Rt60CalcLines_t Rt60CalcLines { get; private set; }
        public bool ByTimeAverageInitialized { get; private set; }

        public MeasureRt60()
        {
            var rows = Enum.GetValues(typeof(Rt60RecType)).Length;
            Rt60 = new Rt60Record_t
            {
                stAvg = new Rt60Avg_t
                {
                    stSam = new Rt60SampleSet_t { data = Rt60Samples_t.Create(rows, SlmConstants.ThirdOctaveBins) },
                    decaysPerPosition = new int[SlmConstants.MaxDecaysPerPosition]
                },
                stSpl = new Rt60Spl_t
                {
                    stSam = new Rt60SampleSet_t { data = Rt60Samples_t.Create(rows, SlmConstants.ThirdOctaveBins) },
                    stLim = new Rt60DataLimits_t[SlmConstants.ThirdOctaveBins]
                }
            };
        }

        /// <summary>
        /// The number of bands of the measurement's bandwidth.
        /// </summary>
        public void SetMaxBins() =>
            MaxBins = Bandwidth == (int)Rt60Bandwidth.FullOctave ? SlmConstants.FullOctaveBins : SlmConstants.ThirdOctaveBins;

        /// <summary>
        /// Makes room for SampleCount samples (at least NumRt60TimeSamples) of every band, with
        /// their Schroeder curves and regression lines.
        /// </summary>
        public void InitByTimeAverage()
        {
            var n = Math.Max(SampleCount, SlmConstants.NumRt60TimeSamples);
            Rt60ByTime = new Rt60ByTime_t
            {
                freq = Rt60Samples_t.Create(SlmConstants.ThirdOctaveBins, n),
                stLim = new Rt60DataLimits_t[SlmConstants.ThirdOctaveBins]
            };
            Rt60CalcLines = new Rt60CalcLines_t
            {
                schroederByFreq = Rt60Samples_t.Create(SlmConstants.ThirdOctaveBins, n),
                regressionLineByFreq = Rt60Samples_t.Create(SlmConstants.ThirdOctaveBins, 4)
            };
            ByTimeAverageInitialized = true;
        }

        /// <summary>
        /// The rows of the decay's own results, or of the average for an average.
        /// </summary>
        public Rt60Samples_t[] Rows => SubType == MeasureSubType.Average ? Rt60.stAvg.stSam.data : Rt60.stSpl.stSam.data;
    }

    /// <summary>
    /// The measurement points of an RT60 record: the ensemble average of receiver x at P1.Rx.T2.
    /// </summary>
    public class Rt60Point
    {
        public Rt60Receiver Rx { get; } = new Rt60Receiver();
    }

    public class Rt60Receiver
    {
        public MeasureRt60 T2 { get; } = new MeasureRt60 { SubType = MeasureSubType.Average };
    }
}
