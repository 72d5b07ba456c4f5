/*
 * Loads string-table files into a key-to-text map, merging each parsed file into Translations and
 * tracking the longest key length. ParseLocalFile picks the parser by file extension, and .h and
 * .help files both go through the same IDS_ definition parser. Translations must be assigned
 * before any parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Interface;
// ReSharper disable UnusedMember.Global

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LanguageMapEntry
    {
        public Dictionary<string, string> Translations { get; set; }

        public Dictionary<string, IDataStore> Files { get; set; }

        public int Longest { get; set; }

        /// <summary>
        /// Matches an optional H, IDS_ and word characters, a comma, then non-empty double-quoted
        /// text with no quotes inside; e.g. IDS_OK, "Okay" yields key IDS_OK and value Okay.
        /// </summary>
        private static readonly Regex s_idsDefinition = new Regex(
            @"(H?IDS_\w+)\s*,\s*""([^""]+)""",
            RegexOptions.Compiled);

        public void ParseStdStringsFile(IDataStore file)
        {
            // Parse the file
            string data = null;

            using (var stream = file.GetStream(FileMode.Open, FileAccess.Read))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                data = reader.ReadToEnd();
                // If the UTF-8 text shows no IDS_ marker, the file is read again as ASCII; if
                // neither reading contains it, nothing is parsed.
                if (!data.Contains("IDS_")) data = null;
            }

            if (data == null)
            {
                using (var stream = file.GetStream(FileMode.Open, FileAccess.Read))
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                {
                    data = reader.ReadToEnd();
                    if (!data.Contains("IDS_")) data = null;
                }
            }

            if (!string.IsNullOrEmpty(data))
            {
                foreach (Match match in s_idsDefinition.Matches(data))
                {
                    if (match.Groups.Count > 2)
                    {
                        var key = match.Groups[1].Value;
                        var val = match.Groups[2].Value;
                        // Removes the two-character sequence backslash-n, not newline characters;
                        // a repeated key keeps the last value seen, across files too.
                        val = val.Replace(@"\n", "");
                        if (!Translations.ContainsKey(key))
                        {
                            Translations.Add(key, val);
                        }
                        else
                        {
                            Translations[key] = val;
                        }
                    }
                    else
                    {
                        Console.Write(match.Value ?? "");
                    }
                }
            }

            // Longest key length over everything loaded so far, or 0 when nothing is loaded; e.g.
            // keys IDS_OK and HIDS_CANCEL give 11.
            Longest = Translations.Keys.Select(k => k.Length).OrderBy(l => l).LastOrDefault();
        }

        public void ParseHelpStringsFile(IDataStore file)
        {
            ParseStdStringsFile(file);
        }

        public void ParseLocalFile(IDataStore file)
        {
            // The extension is lowercased before matching, and files other than .h and .help are
            // ignored.
            var ext = Path.GetExtension(file.FullPath).ToLower();

            switch (ext)
            {
                case ".h":
                    ParseStdStringsFile(file);
                    break;
                case ".help":
                    ParseHelpStringsFile(file);
                    break;
            }
        }
    }
}
