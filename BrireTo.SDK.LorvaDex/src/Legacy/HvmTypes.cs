using System;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    // The HVM settings are stored as these codes; where the pieces spell a member differently the
    // second spelling is an alias of the first, and the first is the one shown in reports.

    /// <summary>The vibration meter generation: HVM0 is the HVM100, HVM1 the HVM200.</summary>
    public enum HvmType
    {
        Hvm100 = 0,
        HVM0 = Hvm100,
        Hvm200 = 1,
        HVM1 = Hvm200
    }

    /// <summary>The accelerometer kind the meter was set up for.</summary>
    public enum SensorType
    {
        eSensor_20mV_g = 0,
        eSensor_10mV_g = 1,
        eSensor_100mV_g = 2,
        eSensor_1000mV_g = 3,
        CHARGE = 4
    }

    public enum AcDcOut
    {
        AC = 0,
        DC = 1
    }

    public enum AutoStoreMode
    {
        Off = 0,
        Period = 1
    }

    /// <summary>Whether peaks are stored with the RMS values.</summary>
    public enum StorePeakEn
    {
        OFF = 0,
        ON = 1,
        StorePeak = ON
    }

    /// <summary>The reference of the dB display: 1e-6 or 1e-5 m/s².</summary>
    public enum ReferenceLevel
    {
        R10e_6 = 0,
        RefLevel1uPa = R10e_6,
        SixteenJ6 = R10e_6,
        R10e_5 = 1
    }

    /// <summary>The averaging (time history) interval; each value is its length in seconds, and
    /// EndOfPeriod (0) has no fixed length.</summary>
    public enum IntervalTimeEnum
    {
        EndOfPeriod = 0,
        _1_sec = 1,
        _2_sec = 2,
        _5_sec = 5,
        _10_sec = 10,
        _20_sec = 20,
        _30_sec = 30,
        _1_min = 60,
        _2_min = 120,
        _5_min = 300,
        _10_min = 600,
        _15_min = 900,
        _30_min = 1800,
        _1_hour = 3600
    }

    /// <summary>Integration of the acceleration signal: none (acceleration), single (velocity)
    /// or double (displacement).</summary>
    public enum IntMethod
    {
        None = 0,
        Single = 1,
        Double = 2,
        Linear = None,
        Real = Single,
        ZC = Double
    }

    public enum HvmUnits
    {
        m_Per_s2_ = 0,
        SelectUnitsCms = 1,
        SelectUnitsFps = 2,
        SelectUnitsIps = 3,
        SelectUnitsG = 4,
        SelectUnitsDb = 5,
        dB = SelectUnitsDb
    }

    /// <summary>The input gain of an axis in dB.</summary>
    public enum AxisGain
    {
        _1x0 = 0,
        BW20 = 1,
        BW40 = 2,
        BW60 = 3
    }

    /// <summary>Dynamic (hand-arm) reports the partial exposures A(1) to A(8); Accumulative
    /// (whole body) reports A(8) and VDV.</summary>
    public enum OperatingMode
    {
        Dynamic = 0,
        HAV = Dynamic,
        Accumulative = 1
    }

    /// <summary>The frequency weighting of an axis.</summary>
    public enum Weighting
    {
        WB = 0,
        WC = 1,
        WD = 2,
        WE = 3,
        WH = 4,
        WJ = 5,
        WK = 6,
        WM = 7,
        Flat = 8
    }

    /// <summary>The hand-arm exposure reference (2.5, 2.8, 4.0 or 5.0 m/s²).</summary>
    public enum ExposureRef
    {
        Rev12 = 0,
        ISO = Rev12,
        Rev09 = 1,
        _4_0 = 2,
        _5_0 = 3
    }

    /// <summary>The 2-bit result of one axis of a calibration check.</summary>
    public enum CalCheckResult
    {
        NotChecked = 0,
        Passed = 1,
        Failed = 2,
        Error = 3
    }

    public enum AnnotationTypes
    {
        Note = 0,
        MissingData = 1
    }

    /// <summary>
    /// The TEDS identification one accelerometer axis reported.
    /// </summary>
    public class TEDSAxisData
    {
        public bool Valid { get; set; }
        public string Manufacturer { get; set; }
        public string ModelNumber { get; set; }
        public string VersionLetter { get; set; }
        public int VersionNumber { get; set; }
        public string SerialNumber { get; set; }
        public double Sensitivity { get; set; }
    }

    public class TEDSData
    {
        public TEDSAxisData X_axis { get; set; } = new TEDSAxisData();
        public TEDSAxisData Y_axis { get; set; } = new TEDSAxisData();
        public TEDSAxisData Z_axis { get; set; } = new TEDSAxisData();
    }

    /// <summary>
    /// A note the meter stored (or the translator made) at one time; text given for the same time
    /// is appended to it.
    /// </summary>
    public class MeterAnnotation
    {
        public DateTime timeStamp { get; set; }
        public string noteText { get; set; }
        public AnnotationTypes AnnotationType { get; set; }

        public MeterAnnotation()
        {
        }

        public MeterAnnotation(DateTime time, AnnotationTypes type = AnnotationTypes.Note)
        {
            timeStamp = time;
            AnnotationType = type;
        }

        public void Append(string text)
        {
            noteText = string.IsNullOrEmpty(noteText) ? text : noteText + " " + text;
        }
    }

    /// <summary>
    /// One time history interval: RMS and peak per axis and their sum, and the axes that
    /// overloaded.
    /// </summary>
    public class H1IntervalData
    {
        public DateTime TimeStamp { get; set; }
        public float RmsX { get; set; }
        public float RmsY { get; set; }
        public float RmsZ { get; set; }
        public float RmsSum { get; set; }
        public float PeakX { get; set; }
        public float PeakY { get; set; }
        public float PeakZ { get; set; }
        public float PeakSum { get; set; }
        public bool OverloadX { get; set; }
        public bool OverloadY { get; set; }
        public bool OverloadZ { get; set; }
    }

    /// <summary>
    /// An HVM200 interval: adds VDV, minimum, maximum and raw values, under-range flags and the
    /// octave band bins.
    /// </summary>
    public class H2IntervalData : H1IntervalData
    {
        public float vdvX { get; set; }
        public float vdvY { get; set; }
        public float vdvZ { get; set; }
        public float minX { get; set; }
        public float minY { get; set; }
        public float minZ { get; set; }
        public float minSum { get; set; }
        public float maxX { get; set; }
        public float maxY { get; set; }
        public float maxZ { get; set; }
        public float maxSum { get; set; }
        public float RawX { get; set; }
        public float RawY { get; set; }
        public float RawZ { get; set; }
        public float RawSum { get; set; }
        public bool UnderrangeX { get; set; }
        public bool UnderrangeY { get; set; }
        public bool UnderrangeZ { get; set; }
        public List<H2ObaBin> FullOba { get; set; } = new List<H2ObaBin>();
        public List<H2ObaBin> ThirdOba { get; set; } = new List<H2ObaBin>();
    }

    /// <summary>One octave band of an interval: RMS and peak per axis and their vector sums.</summary>
    public class H2ObaBin
    {
        public float RmsX { get; set; }
        public float RmsY { get; set; }
        public float RmsZ { get; set; }
        public float RmsSum { get; set; }
        public float PeakX { get; set; }
        public float PeakY { get; set; }
        public float PeakZ { get; set; }
        public float PeakSum { get; set; }
    }

    public class EditBandData
    {
        public int EditBadType { get; set; }
        public double Start { get; set; }
        public double Width { get; set; }
        public double Offset { get; set; }
        public string Tooltip { get; set; }
    }

    /// <summary>
    /// One calibration check: when, the reference level, the RMS each axis read and its result.
    /// A timestamp not after 1970 means no check was made.
    /// </summary>
    public class CalCheckRecord
    {
        public string OrginalString { get; set; }
        public DateTime timestamp { get; set; }
        public double reference { get; set; }
        public double xRms { get; set; }
        public double yRms { get; set; }
        public double zRms { get; set; }
        public CalCheckResult xResult { get; set; }
        public CalCheckResult yResult { get; set; }
        public CalCheckResult zResult { get; set; }
    }

    /// <summary>
    /// The overall results of a run, each as { X, Y, Z, Sum }, as HvmRecord.PopulateSummary takes
    /// them.
    /// </summary>
    public class SummaryData
    {
        public float[] Aeq { get; set; } = new float[4];
        public float[] Amp { get; set; } = new float[4];
        public float[] Amin { get; set; } = new float[4];
        public float[] Amax { get; set; } = new float[4];
        public float[] Vdv { get; set; } = new float[4];
        public float[] A1 { get; set; } = new float[4];
        public float[] A2 { get; set; } = new float[4];
        public float[] A4 { get; set; } = new float[4];
        public float[] A8 { get; set; } = new float[4];
        public float[] A8Act { get; set; } = new float[4];
        public float[] A8Exp { get; set; } = new float[4];
        public float[] CFmp { get; set; } = new float[4];
        public float PESum { get; set; }
        public int Duration { get; set; }
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// The averaging interval in seconds; EndOfPeriod gives 0.
        /// </summary>
        public static int GetHvmAverageTime(this IntervalTimeEnum interval) => (int)interval;

        /// <summary>
        /// The averaging interval as report text, e.g. "5 s", "2 min", "1 h" or "End of Period".
        /// With asText false the number of seconds is given.
        /// </summary>
        public static string GetHvmAverageTime(this IntervalTimeEnum interval, bool asText)
        {
            int seconds = interval.GetHvmAverageTime();
            if (!asText)
            {
                return seconds.ToString();
            }
            if (seconds == 0)
            {
                return "End of Period";
            }
            return seconds % 3600 == 0 ? $"{seconds / 3600} h" : seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds} s";
        }
    }
}
