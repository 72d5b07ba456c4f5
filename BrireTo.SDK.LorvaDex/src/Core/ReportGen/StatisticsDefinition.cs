/*
 * Builds the statistical Ln table of one SlmRecord for a report. The constructor fills Labels and
 * Values with six entries, indexes 0 to 5, using GetLnLabel and GetLn. LNLbl supplies the common
 * prefix of every label.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class StatisticsDefinition
    {
        private SlmRecord model;

        public StatisticsDefinition(SlmRecord record)
        {
            model = record;
            Labels = new List<string>();
            Values = new List<double>();

            // Fixed at six rows, so model.LnValues must have at least six entries or GetLnLabel
            // throws.
            for (int i = 0; i < 6; i++)
            {
                Labels.Add(GetLnLabel(i));
                Values.Add(GetLn(i));
            }
        }

        // Derived Properties

        public List<string> Labels { get; set; }
        public List<double> Values { get; set; }

        public string LNLbl
        {
            // "LNF" replaces the weighting/detector label when the record reports the French NF30
            // mode as active.
            get { return model.IsFrenchNf30Active() ? "LNF" : SlmLegacy.MakeLWeightDetectorString((int)(byte)model.RmsWeightIndex, (int)(byte)model.DetectorIndex, ""); }
        }

        // Methods

        public double GetLn(int index)
        {
            // The second argument is true when the record's Ln table version is at or below
            // LegacyLnTableVersion.
            return model.GetLn(index, (model.LnInfo.version <= SlmConstants.LegacyLnTableVersion));
        }

        public string GetLnLabel(int index)
        {
            // Example: prefix "LNF" and LnValues[0] of 10 give "LNF 10.0", since N1 formats to one
            // decimal place.
            return LNLbl + " " + model.LnValues[index].ToString("N1");
        }
    }
}
