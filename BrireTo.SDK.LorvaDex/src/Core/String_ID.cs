/*
 * Supplies fixed English texts for file dialogs; each property returns the same literal on every
 * read. Filter texts put a caption and a wildcard pattern on either side of '|'.
 */
namespace LDStrings
{
    /// <summary>
    /// File dialog texts: filters in the "caption|pattern" form and update-file captions.
    /// </summary>
    public static class String_ID
    {
        /// <summary>
        /// Both SLM filters use the same caption and differ only in extension, so a dialog lists
        /// two entries under one name.
        /// </summary>
        public static string IDS_FILTER_SLMDL => "SLM data files (*.slmdl)|*.slmdl";
        public static string IDS_FILTER_LDBIN => "SLM data files (*.ldbin)|*.ldbin";
        public static string IDS_FILTER_HVM1 => "HVM100 data files (*.hvm1)|*.hvm1";
        public static string IDS_FILTER_HVM2 => "HVM200 data files (*.hvm2)|*.hvm2";
        public static string IDS_FILTER_LD7 => "Spartan data files (*.ld7)|*.ld7";
        /// <summary>
        /// Firmware captions cover eight meter families; the options captions below cover six, with
        /// no 831-INT or HVM100 entry.
        /// </summary>
        public static string IDS_FIRMWARE_831C1 => "Model 831C firmware";
        public static string IDS_FIRMWARE_730 => "Spartan 730 firmware";
        public static string IDS_FIRMWARE_X21 => "Spartan 721/821 firmware";
        public static string IDS_FIRMWARE_831 => "Model 831 firmware";
        public static string IDS_FIRMWARE_831INT => "831-INT firmware";
        public static string IDS_FIRMWARE_LXT => "LxT firmware";
        public static string IDS_FIRMWARE_HVM200 => "HVM200 firmware";
        public static string IDS_FIRMWARE_HVM100 => "HVM100 firmware";
        public static string IDS_OPTIONS_831C1 => "Model 831C options";
        public static string IDS_OPTIONS_730 => "Spartan 730 options";
        public static string IDS_OPTIONS_X21 => "Spartan 721/821 options";
        public static string IDS_OPTIONS_831 => "Model 831 options";
        public static string IDS_OPTIONS_LXT => "LxT options";
        public static string IDS_OPTIONS_HVM200 => "HVM200 options";
    }
}
