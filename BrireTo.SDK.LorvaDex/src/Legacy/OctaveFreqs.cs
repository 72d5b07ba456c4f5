/*
 * Builds a list of 39 bands, 0.8 Hz to 5 kHz, from the label table. Entries at indexes 1, 4, 7 and
 * so on (1 Hz, 2 Hz, 4 Hz and up to 4000 Hz) are flagged Full and get a full label. Every other
 * entry gets an empty full label.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The third-octave bands of a vibration meter (0.8 Hz to 5 kHz); every third one is also a
    /// full-octave band.
    /// </summary>
    public class OctaveFreqs
    {
        public class OctaveFrequency
        {
            public bool Full { get; set; }
            public string FullLabel { get; set; }
            public string ThirdLabel { get; set; }
        }

        private static readonly string[] Labels =
        {
            "0.8", "1", "1.25", "1.6", "2", "2.5", "3.15", "4", "5", "6.3", "8", "10", "12.5", "16", "20", "25", "31.5", "40", "50",
            "63", "80", "100", "125", "160", "200", "250", "315", "400", "500", "630", "800", "1000", "1250", "1600", "2000", "2500",
            "3150", "4000", "5000"
        };

        /// <summary>
        /// Built once per instance and returned as a modifiable list, so a change made by one
        /// caller is seen by every holder of that instance.
        /// </summary>
        public IList<OctaveFrequency> ObaFreqList { get; } = Labels.Select((l, i) => new OctaveFrequency
        {
            Full = i % 3 == 1,
            FullLabel = i % 3 == 1 ? l + " Hz" : string.Empty,
            ThirdLabel = l + " Hz"
        }).ToList();
    }
}
