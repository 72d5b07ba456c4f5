using System;
using BrireTo.SDK.LorvaDex.Archive;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SlmRecord
    {
        /// <summary>
        /// Loads one record of a legacy .slmdl archive, in this order: the header strings (model,
        /// serial number, firmware, file name, user, location, job description, note), the times
        /// (start, end, run in seconds, pause), the weighting, peak weighting, detector and
        /// integration, the levels (Leq, LAeq, LCeq, max, min, peak, each max/min/peak time),
        /// the Ln percentiles (count, then each) and the Ln table (samples, bin count, then each
        /// bin). Archives are only read.
        /// </summary>
        public void Serialize(MfcArchive ar)
        {
            if (!ar.IsLoading) throw new NotSupportedException("SLM archives are only read.");
            string s = null;
            ar.Read(ref s); Model = s;
            ar.Read(ref s); SerialNumber = s;
            ar.Read(ref s); FirmwareRev = FwVersion = s;
            ar.Read(ref s); DataFileName = s;
            ar.Read(ref s); User = s;
            ar.Read(ref s); Location = s;
            ar.Read(ref s); JobDescription = s;
            ar.Read(ref s); Note = s;
            MeterType = Core.LDConvert.GetMeterTypeFromModel(Model);

            uint u = 0;
            float f = 0;
            byte b = 0;
            ar.Read(ref u); StartTime = u;
            ar.Read(ref u); EndTime = u;
            ar.Read(ref f); RunTime = f;
            ar.Read(ref u); PauseTime = u;
            ar.Read(ref b); RmsWeightIndex = (WeightingNdx)b; FrequencyWeighting = GetRmsWeightId(RmsWeightIndex);
            ar.Read(ref b); PeakWeightIndex = (WeightingNdx)b; PeakWeighting = GetPeakWeightId(PeakWeightIndex);
            ar.Read(ref b); DetectorIndex = (DetectorNdx)b; Detector = GetDetectorId(DetectorIndex);
            ar.Read(ref b); Integration = (IntegrationMethod)b;

            ar.Read(ref f); Leq = f;
            ar.Read(ref f); LAeq = f;
            ar.Read(ref f); LCeq = f;
            ar.Read(ref f); Max = f;
            ar.Read(ref f); Min = f;
            ar.Read(ref f); Peak = f;
            ar.Read(ref u); MaxTime = u;
            ar.Read(ref u); MinTime = u;
            ar.Read(ref u); PeakMaxTime = u;

            int n = 0;
            ar.Read(ref n);
            LnValues = new float[Math.Max(n, SlmConstants.NumLns)];
            for (var i = 0; i < n; i++) { ar.Read(ref f); LnValues[i] = f; }

            var ln = LnInfo;
            ar.Read(ref ln.samples);
            ar.Read(ref n);
            ln.lnTable = new int[Math.Max(n, SlmConstants.NumStatBins)];
            for (var i = 0; i < n; i++) ar.Read(ref ln.lnTable[i]);
            LnInfo = ln;
        }
    }
}
