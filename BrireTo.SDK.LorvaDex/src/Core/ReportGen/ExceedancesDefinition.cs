/*
 * Presents the exceedance data of one SlmRecord for a report: two SPL triggers and three peak
 * triggers, each with a level, a count and a duration. There are also two label strings built by
 * SlmLegacy. Each getter reads the record afresh on every access.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class ExceedancesDefinition
    {
        private SlmRecord model;

        public ExceedancesDefinition(SlmRecord record)
        {
            model = record;
        }

        public double SPLTrig1Lvl
        {
            get { return model.SplTrig1; }
        }
        public double SPLTrig1Count
        {
            get { return model.Trig1Count; }
        }
        public double SPLTrig1Duration
        {
            get { return model.Trig1Duration; }
        }

        public double SPLTrig2Lvl
        {
            get { return model.SplTrig2; }
        }
        public double SPLTrig2Count
        {
            get { return model.Trig2Count; }
        }
        public double SPLTrig2Duration
        {
            get { return model.Trig2Duration; }
        }

        public double Peak1Lvl
        {
            get { return model.PeakTrig1; }
        }
        public double Peak1Count
        {
            get { return model.Peak1Count; }
        }
        public double Peak1Duration
        {
            get { return model.Peak1Duration; }
        }

        public double Peak2Lvl
        {
            get { return model.PeakTrig2; }
        }
        public double Peak2Count
        {
            get { return model.Peak2Count; }
        }
        public double Peak2Duration
        {
            get { return model.Peak2Duration; }
        }

        public double Peak3Lvl
        {
            get { return model.PeakTrig3; }
        }
        public double Peak3Count
        {
            get { return model.Peak3Count; }
        }
        public double Peak3Duration
        {
            get { return model.Peak3Duration; }
        }

        public string SPLLbl
        {
            // The weighting and detector enums are cast to byte and then to int to form the
            // indexes. The trailing " > " lets the label be followed by a trigger level, as in
            // "<label> > <level>".
            get { return SlmLegacy.MakeLWeightDetectorString((int)(byte)model.RmsWeightIndex, (int)(byte)model.DetectorIndex, "") + " > "; }
        }

        public string PeakLbl
        {
            get
            {
                // A detector index is passed only for Exposure integration. For any other
                // integration method it is -1, so the peak label is built without a detector.
                int detectorNdx = model.Integration == IntegrationMethod.Exposure ? (int)(byte)model.DetectorIndex : -1;

                // The "pk" suffix marks this as a peak label, unlike the empty suffix used for the
                // SPL label.
                return SlmLegacy.MakeLWeightDetectorString((int)(byte)model.PeakWeightIndex, detectorNdx, "pk") + " > ";
            }
        }
    }
}
