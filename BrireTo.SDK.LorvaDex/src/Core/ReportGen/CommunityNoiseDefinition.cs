/*
 * Exposes the LDN and LDEN figures of one SlmRecord as read-only properties for a report. Each
 * getter calls the matching record method again on every read. Nothing is cached here, so the
 * values follow any change in the record.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class CommunityNoiseDefinition
    {
        /// <summary>
        /// Set once by the constructor. It is not null-checked, so a null record fails on the first
        /// property read.
        /// </summary>
        SlmRecord model;

        public CommunityNoiseDefinition(SlmRecord record)
        {
            model = record;
        }

        public double LDN
        {
            get { return model.GetLdn(); }
        }

        public double LDNDay
        {
            get { return model.GetLdnDay(); }
        }

        public double LDNNight
        {
            get { return model.GetLdnNight(); }
        }

        public double LDEN
        {
            get { return model.GetLden(); }
        }

        public double LDENDay
        {
            get { return model.GetLdenDay(); }
        }

        public double LDENEve
        {
            get { return model.GetLdenEve(); }
        }

        public double LDENNight
        {
            get { return model.GetLdenNight(); }
        }
    }
}
