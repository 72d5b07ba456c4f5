/*
 * Holds free-text general information: user, location, job description and note. Each starts as an
 * empty string, so a new instance has no null fields.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData {
    public class GeneralInfo : IGeneralInfo {
        public string User { get; set; }
        public string Location { get; set; }
        public string JobDescription { get; set; }
        public string Note { get; set; }

        public GeneralInfo()
        {
            User = string.Empty;
            Location = string.Empty;
            JobDescription = string.Empty;
            Note = string.Empty;
        }
    }
}
