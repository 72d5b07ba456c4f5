using System;
using System.Linq;
using System.Reflection;


namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Caches, per closed generic pair, the largest value of enum T among fields carrying attribute
    /// T2, found once by reflection.
    /// </summary>
    public static class HighestValue<T, T2>    // <T> is an enum type, e.g., Units, <T2> is a custom attribute type marking the fields, e.g. DisplayUnitsAttribute
                                                // Found here: http://stackoverflow.com/a/3839831
                                                //             http://stackoverflow.com/a/19220254
        where T : struct, Enum
        where T2 : Attribute
    {
        /// <summary>
        /// Stays null until the first Get; each T/T2 pair has its own static slot.
        /// </summary>
        private static T? s_value;

        public static T Get()
        {
            if (!s_value.HasValue)
                s_value = FindHighest();

            // The fallback to zero only matters if the cached value is still empty; FindHighest
            // never returns null, so after the first call it is not used.
            return s_value ?? (T)(dynamic)0;
        }

        private static T FindHighest()
        {
            // Only fields marked with T2 count. With none marked, LastOrDefault yields default(T),
            // which is zero.
            return typeof(T).GetFields()
                            .Where(f => !f.IsSpecialName && f.GetCustomAttributes().Any(a => a is T2))
                            .Select(f => (T)f.GetValue(null))
                            .OrderBy(v => v)
                            .LastOrDefault();
        }
    }
}
