/*
 * Declares a record that holds, in one object, X, Y, Z and summed values for many measurement
 * groups, each with an integer Row. It also carries per-axis weighting, AC/DC output, sensitivity
 * and gain settings, calibration checks, interval sample data with timestamps, and overload times.
 * It builds on the generic record contract bound to MetaDataRecord, so MetaRec is typed as that
 * class. Most members are settable; a few, such as FileName, DeviceType, Mode and
 * OverloadThreshold, are get-only. PopulateSummary, which takes a SummaryData, is its only method.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Binding the type parameter to MetaDataRecord makes the inherited MetaRec return that
    /// concrete class rather than the IMetaDataRecord interface.
    /// </summary>
    public interface IHvmRecord : ILDRecordWithMetaRecord<MetaDataRecord>
    {
        bool ThirdOba { get; }

        bool FullOba { get; }

        HvmType DeviceType { get; }

        int NumberOfTimeSlots { get; }

        string FileRegNum { get; }

        string FileName { get; }

        MeterAnnotation OverallNote { get; }

        /// <summary>
        /// The property is get-only, yet the returned List&lt;T&gt; is mutable, so callers can
        /// still add or remove notes; only swapping in a different list is blocked here.
        /// </summary>
        System.Collections.Generic.List<MeterAnnotation> MeterNotesList { get; }

        OperatingMode Mode { get; }

        TEDSData TedsData { get; set; }

        // Accel measurements
        float A1X { get; set; }
        float A1Y { get; set; }
        float A1Z { get; set; }
        float A1Sum { get; set; }
        /// <summary>
        /// Each group of X, Y, Z and Sum floats is followed by an int Row, and the same five-member
        /// pattern repeats for A2, A4, A8, A8Act and A8Exp.
        /// </summary>
        int A1Row { get; set; }
        float A2X { get; set; }
        float A2Y { get; set; }
        float A2Z { get; set; }
        float A2Sum { get; set; }
        int A2Row { get; set; }
        float A4X { get; set; }
        float A4Y { get; set; }
        float A4Z { get; set; }
        float A4Sum { get; set; }
        int A4Row { get; set; }
        float A8X { get; set; }
        float A8Y { get; set; }
        float A8Z { get; set; }
        float A8Sum { get; set; }
        int A8Row { get; set; }
        float A8ActX { get; set; }
        float A8ActY { get; set; }
        float A8ActZ { get; set; }
        float A8ActSum { get; set; }
        int A8ActRow { get; set; }
        float A8ExpX { get; set; }
        float A8ExpY { get; set; }
        float A8ExpZ { get; set; }
        float A8ExpSum { get; set; }
        int A8ExpRow { get; set; }
        /// <summary>
        /// The Row indices for the Ov groups are declared here, while their per-axis OvAmin,
        /// OvAmax, OvAmp and OvAeq floats come later, after MeasStartTime.
        /// </summary>
        int OvAminRow { get; set; }
        IntMethod Integration { get; }
        int OvAmpRow { get; set; }
        int OvAmaxRow { get; set; }
        int OvAeqRow { get; set; }
        IntervalTimeEnum IntervalTime { get; set; }

        ExposureRef ExposureReference { get; set; }
        double ExposureAction { get; set; }

        /// <summary>
        /// HVMSampleData and TimeStamp are separate lists, and nothing in this contract ties their
        /// lengths together, so code that pairs them by index must check both counts.
        /// </summary>
        System.Collections.Generic.List<H1IntervalData> HVMSampleData { get; set; }
        System.Collections.Generic.List<System.DateTime> TimeStamp { get; set; }

        System.Collections.Generic.List<EditBandData> EditBands { get; set; }

        AutoStoreMode AutoStoreData { get; set; }
        double ExposureLimit { get; set; }

        uint Duration { get; set; }

        // more measurements
        SensorType Accelerometer { get; set; }

        HvmUnits SelectedUnits { get; set; }

	// Reference level for decibels
	ReferenceLevel dBReference { get; set; }

        /// <summary>
        /// These per-axis sums are distinct from the A1Sum-style group totals and from PE_Sum
        /// further down.
        /// </summary>
        float Sum_X { get; set; }
        float Sum_Y { get; set; }
        float Sum_Z { get; set; }

        Weighting Weight_X { get; set; }

        Weighting Weight_Y { get; set; }

        Weighting Weight_Z { get; set; }

        AcDcOut AcDcOut_X { get; set; }

        AcDcOut AcDcOut_Y { get; set; }

        AcDcOut AcDcOut_Z { get; set; }

        CalCheckRecord CalCheckBefore { get; set; }
        CalCheckRecord CalCheckAfter { get; set; }
        double Sensitivity_X { get; set; }
        double Sensitivity_Y { get; set; }
        double Sensitivity_Z { get; set; }
        AxisGain Gain_X { get; set; }
        AxisGain Gain_Y { get; set; }
        AxisGain Gain_Z { get; set; }

        // More measurements
        System.DateTime MeasStartTime { get; set; }
        float OvAminX { get; set; }
        float OvAminY { get; set; }
        float OvAminZ { get; set; }
        float OvAminSum { get; set; }
        float OvAmaxX { get; set; }
        float OvAmaxY { get; set; }
        float OvAmaxZ { get; set; }
        float OvAmaxSum { get; set; }
        float OvAmpX { get; set; }
        float OvAmpY { get; set; }
        float OvAmpZ { get; set; }
        float OvAmpSum { get; set; }
        float OvAeqX { get; set; }
        float OvAeqY { get; set; }
        float OvAeqZ { get; set; }
        float OvAeqSum { get; set; }
        string SelectedUnitsString { get; set; }

        StorePeakEn StorePeak { get; set; }
        float PE_Sum { get; set; }
        float OvVdvX { get; set; }
        float OvVdvY { get; set; }
        float OvVdvZ { get; set; }
        float OvVdvSum { get; set; }
        int OvVdvRow { get; set; }

        /// <summary>
        /// OverloadThreshold is get-only, while the Overloads list of times below is settable.
        /// </summary>
        double OverloadThreshold { get; }

        /// <summary>
        /// These are column counterparts to the Row properties above; OffsetCol adds one more
        /// column index.
        /// </summary>
        int RmsXCol { get; set; }
        int RmsYCol { get; set; }
        int RmsZCol { get; set; }
        int RmsSumCol { get; set; }
        int PkXCol { get; set; }
        int PkYCol { get; set; }
        int PkZCol { get; set; }
        int PkSumCol { get; set; }
        bool MissingSummary { get; set; }
        int OffsetCol { get; set; }

        System.Collections.Generic.List<System.DateTime> Overloads { get; set; }

        /// <summary>
        /// This is the only method in the contract and it returns void, so anything it derives from
        /// the SummaryData has to be read back through the record's properties.
        /// </summary>
        void PopulateSummary(SummaryData summaryData);
    }
}
