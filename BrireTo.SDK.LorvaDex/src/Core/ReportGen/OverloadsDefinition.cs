/*
 * Presents the overload count and duration of one SlmRecord for a report. It also gives the
 * separate OBA overload count and duration, and tells whether OBA data applies. Every getter reads
 * the record on each access.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class OverloadsDefinition
    {
        private SlmRecord model;

        public OverloadsDefinition(SlmRecord record)
        {
            model = record;
        }

        public int Count
        {
            get { return model.OverLoads.count; }
        }

        public double Duration
        {
            get { return model.OverLoads.duration; }
        }

        public int OBACount
        {
            get { return model.OverLoads.OBAcount; }
        }

        public double OBADuration
        {
            get { return model.OverLoads.OBAduration; }
        }

        public bool HasOBA
        {
            get
            {
                // True if either spectrum option is purchased and its spectrum has a nonzero
                // bandWidth. For example, if ThirdSpectra is purchased with bandWidth 3, the
                // result is true even without SpectraOption.
                return ((model.PurOptions & (int)PurchasedOptionFlags.SpectraOption) > 0 && model.FullOctaveSpectra.bandWidth > 0) ||
                       ((model.PurOptions & (int)PurchasedOptionFlags.ThirdSpectra) > 0 && model.ThirdOctaveSpectra.bandWidth > 0);
            }
        }
    }
}
