using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// What the HVM translators share with the workbook writers.
    /// </summary>
    public static class HvmTranslatorBase
    {
        /// <summary>
        /// The unit text of HVM values in the given units after the given integration ("m/s²",
        /// "cm/s", "ft", "dB").
        /// </summary>
        public static string ProcessUnits(HvmUnits units, IntMethod integration) => HvmRecord.GetPreferredUnits(units, integration);
    }
}
