/*
 * Holds one HVM100 or HVM200 vibration run as a record of the shared LDRecordBase model, with
 * MetaDataRecord metadata. The setup, the time history lists, the notes and the overall results
 * are plain settable properties that the reader fills in. PopulateSummary copies a SummaryData's {
 * X, Y, Z, Sum } arrays into the Ov* and A* properties and clears MissingSummary.
 * GetPreferredUnits converts values and builds unit text from SelectedUnits, and OverloadThreshold
 * separates converted readings from overload markers. The ILDRecord overrides give the base class
 * timestamps, the accelerometer name and the calibration check made before the run.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One hand-arm/whole-body vibration run of an HVM100 or HVM200: its setup, the time history
    /// intervals, notes and the overall results. Values are held in the units SelectedUnits
    /// chose, converted from m/s² with GetPreferredUnits.
    /// </summary>
    public class HvmRecord : LDRecordBase<MetaDataRecord>, IHvmRecord
    {
        /// <summary>
        /// Backing field of DeviceType; set it only through the property so that MeterType stays in
        /// step with it.
        /// </summary>
        private HvmType _deviceType;

        /// <summary>
        /// Starts with empty metadata and as an HVM100; the DeviceType setter also sets MeterType
        /// to HVM100.
        /// </summary>
        public HvmRecord()
        {
            MetaRec = new MetaDataRecord();
            DeviceType = HvmType.Hvm100;
        }

        #region Device and file

        /// <summary>
        /// Setting the device type also sets the record's MeterType.
        /// </summary>
        public HvmType DeviceType
        {
            get => _deviceType;
            set
            {
                _deviceType = value;
                // Any value other than Hvm200 maps to HVM100, so an out-of-range HvmType is
                // treated as an HVM100.
                MeterType = value == HvmType.Hvm200 ? MeterType.HVM200 : MeterType.HVM100;
            }
        }

        public string FileName { get; set; }
        public string FileRegNum { get; set; }
        public int FileID { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public bool GeneralNoteHasData { get; set; }
        public string Header0 { get; set; }
        public string Header1 { get; set; }
        public string Header2 { get; set; }
        public int BaudRate { get; set; }
        public bool DisplayLimitLine { get; set; }
        public double LimitLineValue { get; set; }

        /// <summary>The measurement properties and the calibration check as the file held them
        /// (compact JSON).</summary>
        public string MeasProps { get; set; }
        public string CalCheck { get; set; }

        #endregion

        #region Setup

        public OperatingMode Mode { get; set; }
        public IntMethod Integration { get; set; }
        public IntervalTimeEnum IntervalTime { get; set; }
        /// <summary>
        /// Read by GetPreferredUnits and OverloadThreshold; changing it does not convert values
        /// that are already stored.
        /// </summary>
        public HvmUnits SelectedUnits { get; set; }
        public string SelectedUnitsString { get; set; }
        public ReferenceLevel dBReference { get; set; }
        public SensorType Accelerometer { get; set; }
        public AutoStoreMode AutoStoreData { get; set; }
        public StorePeakEn StorePeak { get; set; }
        public bool StoreRawData { get; set; }
        public bool HistoryValue { get; set; }
        public bool PrintHistory { get; set; }
        public bool FullOba { get; set; }
        public bool ThirdOba { get; set; }
        public ExposureRef ExposureReference { get; set; }
        public double ExposureAction { get; set; }
        public double ExposureLimit { get; set; }
        public double CalLevel { get; set; }
        public TEDSData TedsData { get; set; }

        public float Sum_X { get; set; }
        public float Sum_Y { get; set; }
        public float Sum_Z { get; set; }
        public Weighting Weight_X { get; set; }
        public Weighting Weight_Y { get; set; }
        public Weighting Weight_Z { get; set; }
        public AcDcOut AcDcOut_X { get; set; }
        public AcDcOut AcDcOut_Y { get; set; }
        public AcDcOut AcDcOut_Z { get; set; }
        public double Sensitivity_X { get; set; }
        public double Sensitivity_Y { get; set; }
        public double Sensitivity_Z { get; set; }
        public AxisGain Gain_X { get; set; }
        public AxisGain Gain_Y { get; set; }
        public AxisGain Gain_Z { get; set; }

        /// <summary>
        /// Created empty so GetPreCalData can read its timestamp. A default DateTime is the
        /// earliest possible value, so it is not after LDConstants.Epoch, and a fresh record
        /// reports no calibration.
        /// </summary>
        public CalCheckRecord CalCheckBefore { get; set; } = new CalCheckRecord();
        public CalCheckRecord CalCheckAfter { get; set; } = new CalCheckRecord();

        #endregion

        #region Time history and notes

        public DateTime MeasStartTime { get; set; }

        /// <summary>
        /// Whole seconds from LDConstants.Epoch to MeasStartTime, truncated by the cast. A start
        /// 90.7 s after the epoch gives 90, and a start at or before the epoch, including an unset
        /// one, gives 0.
        /// </summary>
        public override uint StartTimeSeconds => MeasStartTime > LDConstants.Epoch ? (uint)(MeasStartTime - LDConstants.Epoch).TotalSeconds : 0;

        /// <summary>Run length in whole seconds; negative when the finish time comes before the
        /// start.</summary>
        public int Duration { get; set; }

        /// <summary>
        /// Interface view of Duration through unchecked casts: a negative Duration reads as a large
        /// unsigned value (-1 becomes 4294967295), and a value above int.MaxValue written here
        /// becomes negative.
        /// </summary>
        uint IHvmRecord.Duration
        {
            get => (uint)Duration;
            set => Duration = (int)value;
        }

        /// <summary>The run time in seconds, kept in the record's RunTime.</summary>
        public new int RunTimeSeconds
        {
            // Wraps the unsigned RunTime in the same way: values above int.MaxValue read as
            // negative, and a negative value is stored as a large unsigned one.
            get => (int)RunTime;
            set => RunTime = (uint)value;
        }

        public bool RunInterrupted { get; set; }
        public bool MissingSummary { get; set; }
        public int NumberOfTimeSlots { get; set; }
        /// <summary>
        /// Typed as H1IntervalData, so HVM200 entries of the derived H2IntervalData can be stored
        /// here as well.
        /// </summary>
        public List<H1IntervalData> HVMSampleData { get; set; } = new List<H1IntervalData>();
        /// <summary>
        /// GetTimeHistoryTimestamp indexes this list, so each time history entry needs a timestamp
        /// at the same position.
        /// </summary>
        public List<DateTime> TimeStamp { get; set; } = new List<DateTime>();
        public List<DateTime> Overloads { get; set; } = new List<DateTime>();
        public List<EditBandData> EditBands { get; set; } = new List<EditBandData>();
        public MeterAnnotation OverallNote { get; set; } = new MeterAnnotation();
        public List<MeterAnnotation> MeterNotesList { get; set; } = new List<MeterAnnotation>();

        #endregion

        #region Overall results

        public float OvAeqX { get; set; }
        public float OvAeqY { get; set; }
        public float OvAeqZ { get; set; }
        public float OvAeqSum { get; set; }
        public float OvAmpX { get; set; }
        public float OvAmpY { get; set; }
        public float OvAmpZ { get; set; }
        public float OvAmpSum { get; set; }
        public float OvAminX { get; set; }
        public float OvAminY { get; set; }
        public float OvAminZ { get; set; }
        public float OvAminSum { get; set; }
        public float OvAmaxX { get; set; }
        public float OvAmaxY { get; set; }
        public float OvAmaxZ { get; set; }
        public float OvAmaxSum { get; set; }
        public float OvVdvX { get; set; }
        public float OvVdvY { get; set; }
        public float OvVdvZ { get; set; }
        public float OvVdvSum { get; set; }
        public float OvCFmpX { get; set; }
        public float OvCFmpY { get; set; }
        public float OvCFmpZ { get; set; }
        public float OvCFmpSum { get; set; }
        public float A1X { get; set; }
        public float A1Y { get; set; }
        public float A1Z { get; set; }
        public float A1Sum { get; set; }
        public float A2X { get; set; }
        public float A2Y { get; set; }
        public float A2Z { get; set; }
        public float A2Sum { get; set; }
        public float A4X { get; set; }
        public float A4Y { get; set; }
        public float A4Z { get; set; }
        public float A4Sum { get; set; }
        public float A8X { get; set; }
        public float A8Y { get; set; }
        public float A8Z { get; set; }
        public float A8Sum { get; set; }
        public float A8ActX { get; set; }
        public float A8ActY { get; set; }
        public float A8ActZ { get; set; }
        public float A8ActSum { get; set; }
        public float A8ExpX { get; set; }
        public float A8ExpY { get; set; }
        public float A8ExpZ { get; set; }
        public float A8ExpSum { get; set; }
        public float PE_Sum { get; set; }
        public float WholeBodyA8 { get; set; }
        public int OverUnder { get; set; }
        public int OverUnderTimeX { get; set; }
        public int OverUnderTimeY { get; set; }
        public int OverUnderTimeZ { get; set; }
        public int OverUnderOccurancesX { get; set; }
        public int OverUnderOccurancesY { get; set; }
        public int OverUnderOccurancesZ { get; set; }

        /// <summary>
        /// The largest reading the selected units can show (in dB, 1e9 m/s² against the dB
        /// reference); a value above it is an overload marker.
        /// </summary>
        public double OverloadThreshold => SelectedUnits == HvmUnits.SelectUnitsDb
            ? 20 * Math.Log10(HvmConstants.MaxReading / DbReferenceValue)
            : HvmConstants.MaxReading;

        /// <summary>
        /// R10e_6 gives 1e-6 m/s², and R10e_5 or any other value gives 1e-5. With 1e-6,
        /// OverloadThreshold is 20·log10(1e9/1e-6) = 300 dB; with 1e-5 it is 280 dB.
        /// </summary>
        private double DbReferenceValue => dBReference == ReferenceLevel.R10e_6 ? HvmConstants.DbReference6 : HvmConstants.DbReference5;

        #endregion

        #region Report rows and columns

        public int A1Row { get; set; }
        public int A2Row { get; set; }
        public int A4Row { get; set; }
        public int A8Row { get; set; }
        public int A8ActRow { get; set; }
        public int A8ExpRow { get; set; }
        public int OvAminRow { get; set; }
        public int OvAmpRow { get; set; }
        public int OvAmaxRow { get; set; }
        public int OvAeqRow { get; set; }
        public int OvVdvRow { get; set; }
        public int RmsXCol { get; set; }
        public int RmsYCol { get; set; }
        public int RmsZCol { get; set; }
        public int RmsSumCol { get; set; }
        public int PkXCol { get; set; }
        public int PkYCol { get; set; }
        public int PkZCol { get; set; }
        public int PkSumCol { get; set; }
        public int OffsetCol { get; set; }

        #endregion

        /// <summary>
        /// A value in m/s² (or m/s, m when integrated) in the selected units. A dB selection
        /// gives the value unchanged: the caller takes the decibels of it against dBReference.
        /// </summary>
        public double GetPreferredUnits(float value)
        {
            // Each factor converts from metres. For 2 m/s²: cm gives 200, ft gives
            // 2·32.174/9.80665 ≈ 6.56, inches give 2·39.3701 ≈ 78.74, and g gives 2/9.80665 ≈
            // 0.204. m/s² and dB return the value unchanged.
            switch (SelectedUnits)
            {
                case HvmUnits.SelectUnitsCms:
                    return value * HvmConstants.CmPerMetre;
                case HvmUnits.SelectUnitsFps:
                    return value * HvmConstants.GravityFps2 / HvmConstants.GravityMps2;
                case HvmUnits.SelectUnitsIps:
                    return value * HvmConstants.InchesPerMetre;
                case HvmUnits.SelectUnitsG:
                    return value / HvmConstants.GravityMps2;
                default:
                    return value;
            }
        }

        /// <summary>
        /// The unit text of the selected units for an integration: acceleration without one
        /// ("m/s²", "g"), velocity with a single ("cm/s") and displacement with a double ("ft").
        /// g has no integrated form, so integrated values are in metres. dB stays "dB".
        /// </summary>
        public string GetPreferredUnits(IntMethod integration) => GetPreferredUnits(SelectedUnits, integration);

        /// <summary>
        /// Static so a unit label can be built without a record. dB is checked before the
        /// integration; otherwise the length unit is chosen first, and the integration decides the
        /// "/s" or "/s²" suffix.
        /// </summary>
        public static string GetPreferredUnits(HvmUnits SelectedUnits, IntMethod integration)
        {
            if (SelectedUnits == HvmUnits.SelectUnitsDb)
            {
                return "dB";
            }
            string length = SelectedUnits == HvmUnits.SelectUnitsCms ? "cm"
                : SelectedUnits == HvmUnits.SelectUnitsFps ? "ft"
                : SelectedUnits == HvmUnits.SelectUnitsIps ? "in" : "m";
            switch (integration)
            {
                case IntMethod.Single:
                    return length + "/s";
                case IntMethod.Double:
                    return length;
                default:
                    // Acceleration in g, meaning no integration or any unlisted one, is just "g".
                    // With single or double integration, a g selection falls back to metres, e.g.
                    // "m/s" for velocity.
                    return SelectedUnits == HvmUnits.SelectUnitsG ? "g" : length + "/s\u00b2";
            }
        }

        /// <summary>
        /// Overwrites every overall result with the values as given, without unit conversion. Each
        /// array must hold at least four entries in the order X, Y, Z, Sum. A shorter array throws
        /// IndexOutOfRangeException, and a null one throws NullReferenceException.
        /// </summary>
        public void PopulateSummary(SummaryData summaryData)
        {
            (OvAeqX, OvAeqY, OvAeqZ, OvAeqSum) = Axes(summaryData.Aeq);
            (OvAmpX, OvAmpY, OvAmpZ, OvAmpSum) = Axes(summaryData.Amp);
            (OvAminX, OvAminY, OvAminZ, OvAminSum) = Axes(summaryData.Amin);
            (OvAmaxX, OvAmaxY, OvAmaxZ, OvAmaxSum) = Axes(summaryData.Amax);
            (OvVdvX, OvVdvY, OvVdvZ, OvVdvSum) = Axes(summaryData.Vdv);
            (OvCFmpX, OvCFmpY, OvCFmpZ, OvCFmpSum) = Axes(summaryData.CFmp);
            (A1X, A1Y, A1Z, A1Sum) = Axes(summaryData.A1);
            (A2X, A2Y, A2Z, A2Sum) = Axes(summaryData.A2);
            (A4X, A4Y, A4Z, A4Sum) = Axes(summaryData.A4);
            (A8X, A8Y, A8Z, A8Sum) = Axes(summaryData.A8);
            (A8ActX, A8ActY, A8ActZ, A8ActSum) = Axes(summaryData.A8Act);
            (A8ExpX, A8ExpY, A8ExpZ, A8ExpSum) = Axes(summaryData.A8Exp);
            PE_Sum = summaryData.PESum;
            Duration = summaryData.Duration;
            // Cleared here so a record filled through PopulateSummary never reports a missing
            // summary, whatever it held before.
            MissingSummary = false;
        }

        /// <summary>
        /// Takes the first four entries and ignores any others.
        /// </summary>
        private static (float, float, float, float) Axes(float[] v) => (v[0], v[1], v[2], v[3]);

        #region ILDRecord

        /// <summary>HVM intervals are whole seconds, never sub-second.</summary>
        public override bool TmsEnabled => false;

        /// <summary>The interval's time in seconds since the epoch.</summary>
        public override long GetTimeHistoryTimestamp(int entryNum) => (long)(TimeStamp[entryNum] - LDConstants.Epoch).TotalSeconds;

        /// <summary>The accelerometer: the TEDS model of the x axis when it reported one, else
        /// the sensor type set up.</summary>
        public override string GetMicrophoneInfo()
        {
            // With no TedsData, or an X axis that is null or not Valid, the sensor's enum name is
            // used instead, e.g. "eSensor_100mV_g". VersionNumber is padded to two digits, so
            // version 3 prints as "03".
            var x = TedsData?.X_axis;
            return x != null && x.Valid ? $"{x.Manufacturer} {x.ModelNumber}{x.VersionLetter}{x.VersionNumber:D2}".Trim() : Accelerometer.ToString();
        }

        /// <summary>
        /// Stores the current GetMicrophoneInfo result, so call it after TedsData and Accelerometer
        /// are set.
        /// </summary>
        public override void SetPreampName() => PreampName = GetMicrophoneInfo();

        /// <summary>
        /// The calibration check before the run (level = its reference), or null when none was
        /// made.
        /// </summary>
        public override Calibration GetPreCalData(bool skipSessionLog = false)
        {
            // Treated as no check when CalCheckBefore is null or its timestamp is at or before
            // LDConstants.Epoch.
            if (CalCheckBefore == null || CalCheckBefore.timestamp <= LDConstants.Epoch)
            {
                return null;
            }
            // Only the type, date, level and session flag are set; offset, scale and deviation
            // stay 0. The date is whole seconds since the epoch, truncated, e.g. a check 3600.9 s
            // after the epoch gives 3600.
            return new Calibration
            {
                CalibrationType = CalibrationType.Normal,
                CalibrationDate = (uint)(CalCheckBefore.timestamp - LDConstants.Epoch).TotalSeconds,
                CalibrationLevel = (float)CalCheckBefore.reference,
                SessionLog = false
            };
        }

        #endregion
    }
}
