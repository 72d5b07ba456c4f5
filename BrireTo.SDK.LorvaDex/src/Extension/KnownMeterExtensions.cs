using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class IdExtensions
    {
        /// <summary>
        /// One more than the highest id in the list; 1 for an empty list.
        /// </summary>
        public static int GetNextId<T>(this IEnumerable<T> items) where T : IHasId =>
            (items.Any() ? items.Max(i => i.Id) : 0) + 1;
    }

    public static class DownloadEventExtensions
    {
        /// <summary>
        /// True for a download that happens by itself (scheduled, or when a measurement stops),
        /// unless the options turn automatic downloads off.
        /// </summary>
        public static bool IsAutoDownloadOn(this DownloadEvent autoDownload, IPersistenceManager options) =>
            autoDownload != DownloadEvent.None && autoDownload != DownloadEvent.Manual &&
            (options?.Get<bool>("Options", "AutoDownload", true) ?? true);
    }

    public static class NameExtensions
    {
        private static readonly char[] s_invalidNameChars = { '"', '<', '>', '|', ':', '*', '?', '\\', '/' };

        /// <summary>
        /// A meter nickname without the characters a file name or the meter's user field cannot
        /// hold (control characters included), trimmed.
        /// </summary>
        public static string StripInvalidCharsFromName(this string name) =>
            name == null ? null : new string(name.Where(c => !char.IsControl(c) && !s_invalidNameChars.Contains(c)).ToArray()).Trim();

        /// <summary>
        /// No name at all is valid; a given one must hold something other than blanks and none of
        /// the characters StripInvalidCharsFromName removes.
        /// </summary>
        public static bool IsNameValid(this string name) =>
            string.IsNullOrEmpty(name) || (name.Trim().Length > 0 && name.All(c => !char.IsControl(c) && !s_invalidNameChars.Contains(c)));
    }
}
