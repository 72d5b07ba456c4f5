using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Reads one section of a Spartan file, the part a manifest entry locates, into a
    /// SpartanRecord. Each parser names the section and the section version (the ver of the
    /// section's file header) it reads with [FileSection] and [FileVersion]; SpartanTranslator
    /// picks it by them.
    /// </summary>
    public abstract class SpartanRecordParser
    {
        public ParseResult ParseSection(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            return Parse(source, dataRec, manifestEntry);
        }

        protected abstract ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FileVersionAttribute : Attribute
    {
        public int Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FileSectionAttribute : Attribute
    {
        public SpartanFileBlock Section { get; set; }
    }
}
