using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception, its inner exceptions and the stack trace as one text, cut to maxLength.
        /// </summary>
        public static string ToFullExceptionString(this Exception ex, int maxLength = 4096)
        {
            var sb = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" ---> ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            if (ex?.StackTrace != null) sb.Append(Environment.NewLine).Append(ex.StackTrace);
            return sb.Length > maxLength ? sb.ToString(0, maxLength) : sb.ToString();
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without awaiting it; a fault is logged, not lost or thrown.
        /// </summary>
        public static void SafeFireAndForget(this Task task)
        {
            task?.ContinueWith(t => LogFileStd.Error(t.Exception, LogType.Exceptions, LogLevel.Error), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Adds a message on a new line; an empty text gives the message alone.
        /// </summary>
        public static string AppendMessage(this string text, string message) =>
            string.IsNullOrEmpty(text) ? message : text + Environment.NewLine + message;

        /// <summary>
        /// Drops NULs and other control characters, such as the padding of fixed-size fields.
        /// </summary>
        public static string ToPrintableString(this string text) =>
            text == null ? null : new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();

        /// <summary>
        /// True for a path with no invalid characters that, as asked, is rooted and names an
        /// existing folder or file.
        /// </summary>
        public static bool ValidateAsPath(this string path, bool mustBeRooted, bool mustExist)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            if (mustBeRooted && !Path.IsPathRooted(path)) return false;
            return !mustExist || Directory.Exists(path) || File.Exists(path);
        }

        /// <summary>
        /// "4.1.0.2" as { 4, 1, 0, 2 }; missing or unreadable parts are 0.
        /// </summary>
        public static uint[] SplitVersionString(this string version)
        {
            var result = new uint[4];
            var parts = (version ?? "").Trim().Split('.');
            for (var i = 0; i < result.Length && i < parts.Length; i++)
            {
                var digits = new string(parts[i].TakeWhile(char.IsDigit).ToArray());
                uint.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out result[i]);
            }
            return result;
        }

        public static void SplitVersionString(this string version, out uint major, out uint minor, out uint phase, out uint patch)
        {
            var v = version.SplitVersionString();
            major = v[0];
            minor = v[1];
            phase = v[2];
            patch = v[3];
        }

        public static bool VersionGreaterOrEqualTo(this string version, string other)
        {
            var o = ExpandShortVersion(other).SplitVersionString();
            return ExpandShortVersion(version).VersionGreaterOrEqualTo((int)o[0], (int)o[1], (int)o[2], (int)o[3]);
        }

        /// <summary>
        /// A short form "major.minorphase", as "4.32" for 4.3.2 or "1.200" for 1.2.0, in full form.
        /// </summary>
        private static string ExpandShortVersion(string version)
        {
            var parts = (version ?? "").Trim().Split('.');
            return parts.Length == 2 && parts[1].Length > 1 ? $"{parts[0]}.{parts[1][0]}.{parts[1].Substring(1)}" : version;
        }

        public static bool VersionGreaterOrEqualTo(this string version, int major, int minor, int phase, int patch)
        {
            var v = version.SplitVersionString();
            var o = new[] { major, minor, phase, patch };
            for (var i = 0; i < 4; i++)
            {
                if (v[i] != o[i]) return v[i] > o[i];
            }
            return true;
        }
    }

    public static class ConvertExtensions
    {
        /// <summary>
        /// Converts a value to another type, to or from JSON where one side is a JToken; false
        /// when it cannot be converted.
        /// </summary>
        public static bool Convert<TIn, TOut>(this TIn value, out TOut result)
        {
            result = default;
            try
            {
                if (value is TOut same)
                    result = same;
                else if (typeof(JToken).IsAssignableFrom(typeof(TOut)))
                    result = (TOut)(object)(value == null ? JValue.CreateNull() : JToken.FromObject(value));
                else if (value is JToken token)
                    result = token.ToObject<TOut>();
                else
                    result = (TOut)System.Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(TOut)) ?? typeof(TOut), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class SimpleIocExtensions
    {
        /// <summary>
        /// The registered instance of T, if there is one.
        /// </summary>
        public static bool TryGetInstance<T>(this SimpleIoc ioc, out T instance) where T : class
        {
            instance = ioc.IsRegistered<T>() ? ioc.GetInstance<T>() : null;
            return instance != null;
        }
    }
}
