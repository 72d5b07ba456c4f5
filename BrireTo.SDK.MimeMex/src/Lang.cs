/*
 * Holds the process-wide UI language and looks up localized strings in the Resources resource
 * manager for that culture. The static constructor first loads the supported-language table from
 * LanguageCfg.ini and leaves the language empty, so the first read of Language falls back to
 * en-US. Setting Language passes the value through ToSupportedLang, and Get reads Language on
 * every call to choose the culture.
 */
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BrireTo.SDK.MimeMex
{
    /// <summary>
    /// Access is accomplished through a static method.
    /// </summary>
    public class Lang
    {
        /// <summary>
        /// Created for each instance in the constructor and exposed read-only through Resources.
        /// </summary>
        private ResourceProxy _resource;

        /// <summary>
        /// One and only language property for all static Strings access
        /// </summary>
        private static string s_language;
        /// <summary>
        /// Normalized on read: a null value or one of two characters or fewer is replaced through
        /// LookUp, and underscores become hyphens in the returned text only, so a stored "pt_BR" is
        /// returned as "pt-BR".
        /// </summary>
        public static string Language
        {
            get
            {
                if (s_language == null || s_language.Length <= 2)
                    s_language = LookUp(s_language);

                return s_language.Replace('_', '-');
            }
            set
            {
                s_language = ToSupportedLang(value);
            }
        }

        /// <summary>
        /// Maps a known two-letter code to a fixed regional culture; any other input, including
        /// null or a full culture name, yields en-US.
        /// </summary>
        public static string LookUp(string lang)
        {
            switch (lang)
            {
            case "fr":
                lang = "fr-FR";
                break;
            case "it":
                lang = "it-IT";
                break;
            case "de":
                lang = "de-DE";
                break;
            case "es":
                lang = "es-ES";
                break;
            case "ru":
                lang = "ru-RU";
                break;
            case "pt":
                lang = "pt-BR";
                break;
            case "zh":
                lang = "zh-CN";
                break;
            case "fi":
                lang = "fi-FI";
                break;
            case "sk":
                lang = "sk-SK";
                break;
            case "ko":
                lang = "ko-KR";
                break;
            default:
                lang = "en-US";
                break;
            }

            return lang;
        }

        public static Dictionary<string, string> Languages { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Lines starting with "//" are skipped, and other lines are split on comma-space; the
        /// second field becomes the key and the first the value, so a repeated second field makes
        /// Dictionary.Add throw during static initialization.
        /// </summary>
        private static void ParseSupportedLangs()
        {
            using (StreamReader sr = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanguageCfg.ini"), Encoding.Default, true))
            {
                string line = sr.ReadLine();
                while (line != null)
                {
                    line = line.Trim();
                    if (!line.StartsWith("//"))
                    {
                        string[] arr = line.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                        if (arr.Length > 1)
                        {
                            string language = arr[0];
                            string langStr = arr[1];
                            Languages.Add(langStr, language);
                        }
                    }
                    line = sr.ReadLine();
                }
            }
        }

        static Lang()
        {
            ParseSupportedLangs();
            s_language = string.Empty;
        }

        /// <summary>
        /// A value found among the configured keys is kept; otherwise its first two characters go
        /// through LookUp, so "fr_CA" becomes "fr-FR", and the value needs at least two characters.
        /// </summary>
        public static string ToSupportedLang(string lang)
        {
            if (!Languages.Keys.Contains(lang))
                lang = LookUp(lang.Substring(0, 2));
            return lang;
        }

        public ResourceProxy Resources
        {
            get { return _resource; }
        }

        public Lang()
        {
            _resource = new ResourceProxy();
        }

        #region Class level accessors

        public static string Get(string token)
        {
            // Literal backslash-n sequences in the resource text are turned into real line breaks.
            return Properties.Resources.ResourceManager.GetString(token, CultureInfo.GetCultureInfo(Language)).Replace("\\n", Environment.NewLine);
        }

        public static string Get(string token, params object[] args)
        {
            return string.Format(Get(token), args);
        }
        #endregion
    }
}
