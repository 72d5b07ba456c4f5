/*
 * Collects fixed display text that is returned as written and never looked up through Lang or the
 * resource files, so these strings stay the same whatever Language is set.
 */
namespace BrireTo.SDK.MimeMex
{
    public static class NoLocalize
    {
        public static string Hanning { get; } = "Hanning";
        public static string A { get; } = "A";
        public static string SYMpercent { get; } = "%";
        public static string E { get; } = "E";
        public static string R { get; } = "R";
        public static string W { get; } = "W";
        public static string T { get; } = "T";
        public static string already_belongs { get; } = "already belongs";
        public static string eq { get; } = "eq";
        /// <summary>
        /// These hold digit text, not numbers.
        /// </summary>
        public static string N8 { get; } = "8";
        public static string N40 { get; } = "40";
        /// <summary>
        /// Shares the "pk" prefix with peak and adds a qualifier in parentheses.
        /// </summary>
        public static string peak_PARmaxPAR { get; } = "pk (max)";
        public static string max { get; } = "max";
        public static string min { get; } = "min";
        public static string SEA { get; } = "SEA";
        public static string LAFTM5 { get; } = "LAFTM5";
        public static string peak { get; } = "pk";
        public static string Ieq { get; } = "Ieq";
        public static string V { get; } = "V";
        /// <summary>
        /// Ldn and Lden return upper-case text while the other level names below keep mixed case,
        /// so comparisons must match the exact values.
        /// </summary>
        public static string Ldn { get; } = "LDN";
        public static string LDay { get; } = "LDay";
        public static string LNight { get; } = "LNight";
        public static string Lden { get; } = "LDEN";
        public static string LEvening { get; } = "LEvening";
        public static string LeDay { get; } = "LeDay";
        public static string LeNight { get; } = "LeNight";
        public static string LeEvening { get; } = "LeEvening";
        /// <summary>
        /// The history and summary titles contain spaces, unlike their property names.
        /// </summary>
        public static string TimeHistory { get; } = "Time History";
        public static string MeasHistory { get; } = "Measurement History";
        public static string EventHistory { get; } = "Event History";
        public static string MM_EventHistory { get; } = "MM Event History";
        public static string Summary { get; } = "Summary";
        public static string Tms { get; } = "Tms";
    }
}
