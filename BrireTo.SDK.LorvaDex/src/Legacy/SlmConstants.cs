using System;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Fixed sizes and defaults of the SLM data model.
    /// </summary>
    public static class SlmConstants
    {
        // Level distribution (Ln) table: 10 bins a dB from 20 to 140 dB by default.
        public const int LnBinsPerdB = 10;
        public const float LnLowerdB = 20f;
        public const float LnUpperdB = 140f;
        public const float LnMinPercent = 0.01f;
        public const float LnMaxPercent = 99.99f;
        public const int NumStatBins = 2000;
        public const int NumLnStatBins = NumStatBins + 2;

        // Ln tables of this version or older count whole dB bins.
        public const int LegacyLnTableVersion = 0;
        public const int NumLns = 6;
        public const int FullOctaveBins = 12;
        public const int ThirdOctaveBins = 36;
        public const int FullOctave = 1;
        public const int ThirdOctave = 3;
        public const int NumWeights = 3;
        public const int DoseChannels = 2;
        public const int NumMarkers = 10;
        public const int NumEventCounters = 5;
        public const int CalHists = 10;
        public const int CalTypes = 2;
        public const int MaxStructVersion = 100;
        public const int MaxDecaysPerPosition = 10;
        public const int NumRt60TimeSamples = 100;
        public const int NumCommunityNoise = 7;
        public const int WindDirStatsBins = 8;

        // The 16 compass points; every second one names a wind-direction statistics bin.
        public static readonly string[] WindDirs = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };

        /// <summary>
        /// Centre frequency (Hz) of third-octave bin n (0 = 6.3 Hz .. 35 = 20 kHz): 1 kHz times
        /// 10^((n - 22) / 10).
        /// </summary>
        public static double ThirdOctaveHz(int n) => 1000.0 * Math.Pow(10, (n - 22) / 10.0);

        // Nominal labels of the third-octave bins; full-octave bin n is third-octave bin 3n + 1.
        private static readonly string[] ThirdOctaveLabels =
        {
            "6.3", "8", "10", "12.5", "16", "20", "25", "31.5", "40", "50", "63", "80", "100", "125", "160", "200", "250", "315",
            "400", "500", "630", "800", "1k", "1.25k", "1.6k", "2k", "2.5k", "3.15k", "4k", "5k", "6.3k", "8k", "10k", "12.5k", "16k", "20k"
        };

        /// <summary>
        /// The label of band n of a full- or third-octave spectrum ("1k"), with " Hz" in the long
        /// form with units.
        /// </summary>
        public static string GetObaFrequencyLabel(ObaBandwidth band, int n, LabelFormat format = LabelFormat.SHORT, bool units = false)
        {
            var i = band == ObaBandwidth.Full ? n * 3 + 1 : n;
            var s = i >= 0 && i < ThirdOctaveLabels.Length ? ThirdOctaveLabels[i] : string.Empty;
            return format == LabelFormat.LONG_UNITS && units && s.Length > 0 ? s + " Hz" : s;
        }

        // The values the workbooks share with the other records.
        public static float InvalidVal => Core.LDConstants.InvalidVal;
        public static DateTime Epoch => Core.LDConstants.Epoch;
        public static int HoursPerDay => Core.LDConstants.HoursPerDay;
        public static int MaxExcelRows => Core.LDConstants.MaxExcelRows;
        public static float ValidPTBSeal => Core.LDConstants.ValidPTBSeal;

        // Rows a workbook writer streams at a time.
        public const int ChunkSize = 1000;

        public static readonly string[] Weights = { "A", "C", "Z" };

        // Labels of the random-incidence correction settings (RandomCorrection).
        public static readonly string[] RICorrections =
            { "Off", "Rear", "Side", "Front", "Diffuse", "Windscreen", "Rear + Windscreen", "Side + Windscreen", "Front + Windscreen" };

        // RT60 quality limits: the bandwidth-time product a decay needs, the dynamic range (dB
        // above the background) T20 and T30 need, and the curvature limits as fractions and per mil.
        public const float BtLowLimit = 16f;
        public const float T20BkLowLimitdB = 35f;
        public const float T30BkLowLimitdB = 45f;
        public const float Percent05 = 0.05f;
        public const float Percent10 = 0.10f;
        public const float Permil05 = 5f;
        public const float Permil10 = 10f;

        /// <summary>
        /// ISO 3382-2 grades by Rt60MeasurementGrade: the source-microphone positions and decays
        /// per position each needs, and its octave and third-octave band ranges.
        /// </summary>
        public static readonly IsoGrade[] IsoGrades =
        {
            new IsoGrade("Basic", 1, 1, Frequency.BAND_250, Frequency.BAND_2K, Frequency.BAND_250, Frequency.BAND_2K),
            new IsoGrade("Survey", 2, 1, Frequency.BAND_250, Frequency.BAND_2K, Frequency.BAND_250, Frequency.BAND_2K),
            new IsoGrade("Engineering", 6, 2, Frequency.BAND_125, Frequency.BAND_4K, Frequency.BAND_100, Frequency.BAND_5K),
            new IsoGrade("Precision", 12, 3, Frequency.BAND_125, Frequency.BAND_4K, Frequency.BAND_100, Frequency.BAND_5K)
        };

        /// <summary>
        /// The RT60 summary columns in order (RT60_NORECORD is a blank column).
        /// </summary>
        public static readonly Rt60SumColumn_t[] Rt60SumAll = new[]
        {
            Rt60RecType.EDT, Rt60RecType.T20, Rt60RecType.T20_BkdB, Rt60RecType.T20_0586Slope, Rt60RecType.T20_0586Error,
            Rt60RecType.T20_0586Percent, Rt60RecType.T30, Rt60RecType.T30_BkdB, Rt60RecType.T30_0586Slope, Rt60RecType.T30_0586Error,
            Rt60RecType.T30_0586Percent, Rt60RecType.MxError, Rt60RecType.MxPercent, Rt60RecType.RT60_NORECORD,
            Rt60RecType.Leq, Rt60RecType.Lmax, Rt60RecType.RT60_BK
        }.Select(t => new Rt60SumColumn_t { id = t }).ToArray();

        // Units of a wind direction by WindDirection setting.
        public static readonly string[] WindDirUnits = { "", "Compass", "°", "%", "V", "mil" };

        /// <summary>
        /// How an RT60 summary column is shown: curvature in per mil of the decay (Milli), the
        /// ISO 0586 slopes in per mil, their errors and percentages in percent, background and
        /// reverberation times with two decimals, dB levels with one.
        /// </summary>
        public static Rt60ColumnInfo_t GetRt60ColumnInfo(Rt60RecType id)
        {
            var fmt = Core.FormatType.Numeric2DB;
            switch (id)
            {
                case Rt60RecType.MxError:
                case Rt60RecType.MxPercent: fmt = Core.FormatType.Milli; break;
                case Rt60RecType.T20_0586Slope:
                case Rt60RecType.T30_0586Slope: fmt = Core.FormatType.Permil; break;
                case Rt60RecType.T20_0586Error:
                case Rt60RecType.T30_0586Error:
                case Rt60RecType.T20_0586Percent:
                case Rt60RecType.T30_0586Percent: fmt = Core.FormatType.Percent; break;
                case Rt60RecType.T20_BkdB:
                case Rt60RecType.T30_BkdB:
                case Rt60RecType.Leq:
                case Rt60RecType.Lmax: fmt = Core.FormatType.Numeric1DB; break;
            }
            return new Rt60ColumnInfo_t { id = id, fmtId = fmt };
        }
    }

    public class IsoGrade
    {
        public IsoGrade(string name, int positions, int decaysPerPosition, Frequency loOct, Frequency hiOct, Frequency lo3, Frequency hi3)
        {
            str = name; srcMicPos = positions; decays = decaysPerPosition;
            loOctave = loOct; hiOctave = hiOct; loThird = lo3; hiThird = hi3;
        }

        public string str;
        public int srcMicPos;
        public int decays;
        public Frequency loOctave, hiOctave, loThird, hiThird;
    }

    public struct Rt60SumColumn_t
    {
        public Rt60RecType id;
    }

    /// <summary>
    /// The RT60 summary columns a workbook shows: how many of colOrder, in that order.
    /// </summary>
    public struct Rt60SumColumns_t
    {
        public int sumType;
        public int colCnt;
        public Rt60SumColumn_t[] colOrder;
    }

    public struct Rt60ColumnInfo_t
    {
        public Rt60RecType id;
        public Core.FormatType fmtId;
    }
}
