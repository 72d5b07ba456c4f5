/*
 * Replaces IDS_ tokens in text with strings loaded from the locale data stores. The constructor
 * parses each locale file and subscribes to its Changed event so that edits re-parse it.
 * Initialized completes when the first parse of every file has finished. Localize reads the whole
 * source and writes it through LocalizingStreamWriter while holding the language map lock, using
 * en-US when the requested language is unknown. The writer buffers its input and emits only up to
 * a look-ahead window past the last IDS_, so a token split across Write calls is not cut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class Localizer
    {
        private readonly IDataStoreProvider _dataStoreProvider;
        /// <summary>
        /// Keyed by the language tag taken from each locale file name. A language may gather
        /// several files, and each is recorded in its entry's Files.
        /// </summary>
        private readonly Dictionary<string, LanguageMapEntry> _languageMap = new Dictionary<string, LanguageMapEntry>();

        /// <summary>
        /// Localize indexes the en-US entry, so callers should await this before localizing or they
        /// may get a KeyNotFoundException.
        /// </summary>
        public Task Initialized { get; private set; }

        /// <summary>
        /// Throws KeyNotFoundException for a language that has not been parsed.
        /// </summary>
        public LanguageMapEntry this[string lang]
        {
            get { return _languageMap[lang]; }
        }

        public Localizer(IDataStoreProvider dataStoreProvider)
        {
            _dataStoreProvider = dataStoreProvider;

            var localeStores = _dataStoreProvider.Locales();

            var t = new List<Task>();
            foreach (var localeFile in localeStores)
            {
                // Local_Changed yields first, so the parse continues asynchronously instead of
                // running inside the constructor.
                t.Add(Local_Changed(localeFile));
                localeFile.Changed += Local_Changed;
                localeFile.MonitorFile();
            }
            Initialized = Task.WhenAll(t);
        }

        private async Task Local_Changed(IDataStore dataStore)
        {
            await Task.Yield();
            // For example, a store at ".../Strings_fr-FR.xml" gives "fr-FR".
            string lang = Path.GetFileNameWithoutExtension(dataStore.FullPath).Replace("Strings_", "");
            ParseLocalFile(dataStore, lang);
        }

        public MemoryStream Localize(TextReader source, string lang)
        {
            MemoryStream ms = new MemoryStream();
            string r = source.ReadToEnd();
            lock (_languageMap)
            {
                if (!_languageMap.ContainsKey(lang))
                {
                    // Falls back to en-US, which must already be loaded or the indexing below
                    // throws.
                    lang = "en-US";
                }

                // The look-ahead length comes from the en-US entry even when another language is
                // used.
                LocalizingStreamWriter sw = new LocalizingStreamWriter(
                        ms,
                        _languageMap[lang].Translations,
                        _languageMap["en-US"].Translations,
                        _languageMap["en-US"].Longest
                    );

                sw.Write(r);
                // Flush emits the tail still held in the writer's buffer. The writer is not
                // disposed, so the returned stream stays open and is positioned at its end;
                // callers must rewind it before reading.
                sw.Flush();
            }

            return ms;
        }
        public MemoryStream Localize(string content, string lang)
        {
            using (var sr = new StringReader(content))
            {
                return Localize(sr, lang);
            }
        }
        public MemoryStream Localize(Stream content, string lang)
        {
            // Disposing the StreamReader also closes the caller's content stream.
            using (var sr = new StreamReader(content))
            {
                return Localize(sr, lang);
            }
        }

        public bool LocaleFileUpdatedAfter(string lang, DateTime dateTime)
        {
            bool result = false;

            LanguageMapEntry lme;
            if (_languageMap.TryGetValue(lang, out lme))
            {
                // Returns false for a language with no entry; otherwise returns true if any of its
                // files was written after dateTime.
                result = lme.Files.Any(kvp => kvp.Value.LastWriteTime > dateTime);
            }

            return result;
        }

        private void ParseLocalFile(IDataStore file, string lang)
        {
            LanguageMapEntry lme = null;
            lock (_languageMap)
            {
                _languageMap.TryGetValue(lang, out lme);
                // The first file seen for a language creates its entry. Later files with a new
                // path are added to it, and a re-parse of a known path only parses again.
                if (lme == null)
                {
                    lme = new LanguageMapEntry
                    {
                        Translations = new Dictionary<string, string>(),
                        Files = new Dictionary<string, IDataStore>
                        {
                            [file.FullPath] = file
                        }
                    };
                    _languageMap.Add(lang, lme);
                }
                else if (!lme.Files.ContainsKey(file.FullPath))
                {
                    lme.Files.Add(file.FullPath, file);
                }
                lme.ParseLocalFile(file);
            }
        }
    }

    public class LocalizingStreamWriter : StreamWriter
    {
        /// <summary>
        /// Matches whole-word tokens IDS_x, GIDS_x or HIDS_x.
        /// </summary>
        private static readonly Regex s_idsUsage = new Regex(@"\b(G|H)?IDS_\w+\b", RegexOptions.Compiled);

        private int _longest;
        private Dictionary<string, string> _lookup;
        private Dictionary<string, string> _fallback;
        private StringBuilder _sb = new StringBuilder();

        public LocalizingStreamWriter(Stream stream, Dictionary<string, string> lookup, Dictionary<string, string> fallback, int longest)
            : base(stream)
        {
            _longest = longest;
            _lookup = lookup;
            _fallback = fallback;
        }

        public override void Write(string value)
        {
            // The new text is joined to the held tail, so tokens split between calls are matched
            // whole. If the combined text has no IDS_, nothing is written and everything stays
            // buffered.
            _sb.Append(value);
            value = _sb.ToString();
            int i = value.LastIndexOf("IDS_");
            if (i != -1)
            {
                // Cuts _longest characters past the last IDS_, clamped to the text length. For
                // example, with a length of 100, the last IDS_ at 90 and _longest 20, the cut is
                // clamped to 100 and all text is processed.
                i += _longest;
                if (i > value.Length)
                {
                    i = value.Length;
                }
                var sub = value.Substring(0, i);
                var idsMatches = s_idsUsage.Matches(sub);
                int startIndex = 0;
                if (idsMatches.Count > 0)
                {
                    foreach (Match match in idsMatches)
                    {
                        string ids = string.Empty;
                        // GIDS_ tokens are looked up by their full name in the resource manager.
                        // IDS_ and HIDS_ tokens try the language table, then the en-US table, and
                        // become empty if neither has them.
                        if (match.Value[0] == 'G')
                        {
                            ids = Resources.ResourceManager.GetString(match.Value);
                        }
                        else
                        {
                            string txt;
                            if (TryGetIdsString(_lookup, match.Value, out txt))
                            {
                                ids = txt;
                            }
                            else if (TryGetIdsString(_fallback, match.Value, out txt))
                            {
                                ids = txt;
                            }
                        }

                        //  write out the characters before the IDS name 
                        base.Write(value.Substring(startIndex, match.Index - startIndex));

                        //  write out the localization ids
                        base.Write(ids);
                        startIndex = match.Index + match.Length;
                    }

                    base.Write(sub.Substring(startIndex));
                }
                else
                {
                    base.Write(sub);
                }

                _sb.Clear();
                // Text past the cut is held for the next Write or Flush.
                _sb.Append(value.Substring(i));
            }
        }

        private bool TryGetIdsString(Dictionary<string, string> dictionary, string key, out string text)
        {
            bool result = true;
            // For example, "IDS_OK" is also tried as "IDS_NOLOC_OK".
            string noloc = key.Replace("IDS_", "IDS_NOLOC_");
            string t;
            if (dictionary.TryGetValue(key, out t))
            {
                text = t;
            }
            else if (dictionary.TryGetValue(noloc, out t))
            {
                text = t;
            }
            else
            {
                text = string.Empty;
                result = false;
            }
            return result;
        }

        public override void Flush()
        {
            // Writes the held tail verbatim, without token substitution.
            base.Write(_sb.ToString());
            base.Flush();
        }
    }
}
