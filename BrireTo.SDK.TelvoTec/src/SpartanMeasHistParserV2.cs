/*
 * Handles version 2 of the measurement history section: it only moves the stream to the section's
 * start and reports success, without reading any data.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Base;
using System.IO;

namespace BrireTo.SDK.TelvoTec
{
    [FileVersion(Version = 2)]
    [FileSection(Section = SpartanFileBlock.SpartanFileHistMeasHistory)]
    public class SpartanMeasHistParserV2 : SpartanRecordParser
    {
        protected override ParseResult Parse(Stream source, SpartanRecord rec, ManifestEntrySpartan_t manifestEntry)
        {
            var res = ParseResult.NoResult;

            // A length of zero or less leaves the stream where it is and returns NoResult.
            if (manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                res = ParseResult.Success;
            }

            return res;
        }
    }
}
