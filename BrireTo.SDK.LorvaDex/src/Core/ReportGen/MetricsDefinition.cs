/*
 * Presents the level, peak, max/min and label data of one SlmRecord for a report. The constructor
 * picks the RMS and peak time-stamped levels once, using GetRMSLevel and GetPeakLevel. The max/min
 * properties then read those cached picks, while the other properties read the record on every
 * access.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class MetricsDefinition
    {
        private SlmRecord model;
        /// <summary>
        /// Chosen from the record's RmsWeightIndex and DetectorIndex when this object is
        /// constructed.
        /// </summary>
        private LevelTs_t rms;
        private LevelTs_t peak;

        public MetricsDefinition(SlmRecord record)
        {
            model = record;
            // These picks must be made after model is set, although both helpers read their
            // argument rather than the field.
            rms = GetRMSLevel(record);
            peak = GetPeakLevel(record);
        }

        // Level Detail

        public double Leq
        {
            get { return model.Leq; }
        }
        public double LAeq
        {
            get { return model.LAeq; }
        }
        public double LCeq
        {
            get { return model.LCeq; }
        }
        public double LAIeq
        {
            // Always the A-weighted impulse level, whatever RmsWeightIndex is.
            get { return SlmConvert.ToDecibels(model.AnyData.a.impulse.level, true); }
        }
        public double LAE
        {
            get { return model.GetSEL(); }
        }
        public double SEA
        {
            get { return model.SEA; }
        }
        public double EA
        {
            // GetSE is called with 0, 8 and 40 for EA, EA8 and EA40.
            get { return model.GetSE(0); }
        }
        public double EA8
        {
            get { return model.GetSE(8); }
        }
        public double EA40
        {
            get { return model.GetSE(40); }
        }

        // Taktmaximal Level Detail

        public double LAFTM5
        {
            get { return model.LTm5; }
        }

        // Peak Level Details

        public double Lpeak
        {
            get { return model.Peak; }
        }
        public double LpeakmaxTime
        {
            get { return model.PeakMaxTime; }
        }

        // Max and Min Levels (LF LS LI)

        public double LASmax
        {
            // The max level comes from the weighting and detector chosen in the constructor. It is
            // converted to decibels with the same flag that every other conversion here uses.
            get { return SlmConvert.ToDecibels(rms.max, true); }
        }
        public double LASmaxTime
        {
            get { return rms.tmax; }
        }
        public double LASmin
        {
            get { return SlmConvert.ToDecibels(rms.min, true); }
        }
        public double LASminTime
        {
            get { return rms.tmin; }
        }

        // Labels

        public string LeqLbl
        {
            get { return SlmLegacy.MakeLWeightDetectorString((int)(byte)model.RmsWeightIndex, -1, ""); }
        }

        public string SPLLbl
        {
            get { return SlmLegacy.MakeLWeightDetectorString((int)(byte)model.RmsWeightIndex, (int)(byte)model.DetectorIndex, ""); }
        }

        public string PeakLbl
        {
            get
            {
                // A detector index is passed only for Exposure integration, and -1 otherwise, as
                // in ExceedancesDefinition.PeakLbl. Here the label has no "pk" suffix.
                int detectorNdx = model.Integration == IntegrationMethod.Exposure ? (int)(byte)model.DetectorIndex : -1;

                return SlmLegacy.MakeLWeightDetectorString((int)(byte)model.PeakWeightIndex, detectorNdx, "");
            }
        }

        // Conditional Visibility

        public bool ShowLAFTM5
        {
            // Visible only when the Takt metric is enabled and LTm5 passes SlmLegacy.IsValid.
            get { return model.TaktMetricEnable > 0 && SlmLegacy.IsValid(model.LTm5); }
        }

        public bool HasDose
        {
            // Bit test on the purchased-options mask: any nonzero result of the AND means the dose
            // option is present.
            get { return (model.PurOptions & (int)PurchasedOptionFlags.DoseOption) != 0; }
        }

        // Helper Functions

        public LevelTs_t GetRMSLevel(SlmRecord record)
        {
            DetectorTs_t dl;
            LevelTs_t result = new LevelTs_t();

            switch (record.RmsWeightIndex)
            {
                case WeightingNdx.A: dl = record.AnyData.a; break;
                case WeightingNdx.C: dl = record.AnyData.c; break;
                case WeightingNdx.Z: dl = record.AnyData.z; break;
                default: dl = new DetectorTs_t(); break;
            }

            switch (record.DetectorIndex)
            {
                case DetectorNdx.Fast: result = dl.fast; break;
                case DetectorNdx.Slow: result = dl.slow; break;
                case DetectorNdx.Impulse: result = dl.impulse; break;
            }

            return result;
        }

        /// <summary>
        /// Returns the peak member of the bank chosen by PeakWeightIndex, or of an empty
        /// DetectorTs_t when the index is not A, C or Z.
        /// </summary>
        public LevelTs_t GetPeakLevel(SlmRecord record)
        {
            DetectorTs_t dl;

            switch (record.PeakWeightIndex)
            {
                case WeightingNdx.A: dl = record.AnyData.a; break;
                case WeightingNdx.C: dl = record.AnyData.c; break;
                case WeightingNdx.Z: dl = record.AnyData.z; break;
                default: dl = new DetectorTs_t(); break;
            }

            return dl.peak;
        }
    }
}
