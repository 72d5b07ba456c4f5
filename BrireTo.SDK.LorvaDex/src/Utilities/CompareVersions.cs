using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class CompareVersions
    {
        /// <summary>
        /// Compares Spartan firmware versions such as "1.107B00" by their numbers (1, 107, 00) in
        /// turn; the letter marks the brand, not the version. Less than 0, 0 or more than 0 as a is
        /// older, the same or newer.
        /// </summary>
        public static int SpartanCompareVersions(string a, string b)
        {
            var x = Regex.Matches(a ?? string.Empty, @"\d+").Select(m => long.Parse(m.Value)).ToArray();
            var y = Regex.Matches(b ?? string.Empty, @"\d+").Select(m => long.Parse(m.Value)).ToArray();
            for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (c != 0)
                {
                    return c;
                }
            }
            return 0;
        }
    }
}
