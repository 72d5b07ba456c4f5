using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Translates a Spartan data file into one SpartanRecord. The file starts with its manifest
    /// section: a FileInfoHeaderSpartan_t tagged STManifest, then one block (BlockHeaderSpartan_t,
    /// ManifestBlockSpartan_t, BlockFooterSpartan_t with the Crc16 of the block). Each manifest
    /// entry locates a section (tag = FileTagSpartan kind, offset and length in bytes); a section
    /// starts with its own file header, whose ver picks the parser together with the section.
    /// The metadata SpartanMetaRecord keeps follows the meter data.
    /// </summary>
    public class SpartanTranslator : TranslatorBase, ISpartanTranslator
    {
        private static readonly Dictionary<FileTagSpartan, SpartanFileBlock> Sections = new Dictionary<FileTagSpartan, SpartanFileBlock>
        {
            [FileTagSpartan.OverallData] = SpartanFileBlock.Overall,
            [FileTagSpartan.SessionLog] = SpartanFileBlock.SessionLog,
            [FileTagSpartan.TimeHistory] = SpartanFileBlock.TimeHistory,
            [FileTagSpartan.SoundRecord] = SpartanFileBlock.SoundRecords,
            [FileTagSpartan.MeasurementHistory] = SpartanFileBlock.MeasHist,
            [FileTagSpartan.AgencyApproval] = SpartanFileBlock.AgencyApproval,
        };

        private static readonly Type[] Parsers = typeof(SpartanRecordParser).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(SpartanRecordParser)) && !t.IsAbstract).ToArray();

        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            return TranslateFileComplete(fileName, SpartanFileBlock.All);
        }

        /// <summary>
        /// Reads the sections of the file that blockSelect names. A Spartan file holds one
        /// measurement, so shotNumber and offsetFileBytes (the first record and the record count)
        /// have nothing to choose from.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.ALL, int shotNumber = 0, int offsetFileBytes = 1)
        {
            return Translate(fileName, blockSelect);
        }

        private Tuple<ServiceReply, IDataFileInfo> Translate(string fileName, SpartanFileBlock blockSelect)
        {
            var rpy = new ServiceReply();
            var dataRecords = new DataFileInfo();
            var pr = ParseResult.NoResult;
            try
            {
                var rec = new SpartanRecord { FilePath = fileName, MetaRec = new SpartanMetaRecord(fileName) };
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    pr = ReadManifest(fs, rec);
                    if (pr == ParseResult.Success)
                    {
                        pr = ParseResult.NoResult;
                        foreach (var entry in rec.FileManifest.entries.Take(rec.FileManifest.numEntries))
                        {
                            if (Sections.TryGetValue((FileTagSpartan)entry.tag, out var section) && (blockSelect & section) != 0)
                            {
                                var sectionResult = ParseSection(fs, rec, entry, section);
                                pr = sectionResult > pr ? sectionResult : pr;
                            }
                        }
                    }
                }

                if (pr != ParseResult.BadFileHeader)
                {
                    rec.Options = rec.DeviceInfo.Options?.ToList() ?? rec.Options;
                    rec.SetLnPercentiles();
                    rec.SetFileHadMetaRecordProp(rec.MetaRec.ReadFromFile());
                    rec.MetaRec.IsModified = false;
                    rec.MetaRec.IsReadOnlyFile = new FileInfo(fileName).IsReadOnly;
                    dataRecords.RecordList.Add(new DataRecordInfo(rec)
                    {
                        EndPos = rec.MetaRec.ManifestBlock.EndOfMeterDataPos,
                        Length = (int)rec.MetaRec.ManifestBlock.EndOfMeterDataPos,
                    });
                }

                switch (pr)
                {
                    case ParseResult.Success:
                        rpy.Response = ServiceResponse.Success;
                        break;
                    case ParseResult.ParseError:
                        rpy.Response = ServiceResponse.Processed;
                        rpy.Message = "Translate file: [" + fileName + "]: Success with parse error(s).";
                        break;
                    case ParseResult.BadFileHeader:
                        rpy.Response = ServiceResponse.BadData;
                        rpy.Message = "Translate file: [" + fileName + "]: Fail - invalid data file header.";
                        break;
                    default:
                        rpy.Response = ServiceResponse.GetTimeoutError;
                        rpy.Message = "Translate file: [" + fileName + "]: Fail - error(s) in critical section(s).";
                        break;
                }
            }
            catch (Exception e)
            {
                rpy.Response = ServiceResponse.GetTimeoutError;
                rpy.Message = "Translate file: [" + fileName + "]: Exception:" + Environment.NewLine + e.ToFullExceptionString() + ".";
            }

            return new Tuple<ServiceReply, IDataFileInfo>(rpy, dataRecords);
        }

        /// <summary>
        /// Reads the manifest section at the start of the file into rec.FileManifest; BadFileHeader
        /// unless its tags, length and CRC hold.
        /// </summary>
        private static ParseResult ReadManifest(Stream fs, SpartanRecord rec)
        {
            var fileHeader = Read<FileInfoHeaderSpartan_t>(fs, Marshal.SizeOf<FileInfoHeaderSpartan_t>(), out _);
            var blkHeader = Read<BlockHeaderSpartan_t>(fs, Marshal.SizeOf<BlockHeaderSpartan_t>(), out _);
            if (fileHeader?.tag != BlockHeaderTagSpartan.STManifest || blkHeader?.starttag != BlockHeaderTagSpartan.STManifest
                || blkHeader.Value.length <= 0 || blkHeader.Value.length > fs.Length - fs.Position)
            {
                return ParseResult.BadFileHeader;
            }

            var manifest = Read<ManifestBlockSpartan_t>(fs, blkHeader.Value.length, out var bytes);
            var footer = Read<BlockFooterSpartan_t>(fs, Marshal.SizeOf<BlockFooterSpartan_t>(), out _);
            if (footer?.endtag != BlockFooterTagSpartan.ETManifest || footer.Value.crc != Crc.Crc16(0, bytes, 0, blkHeader.Value.length))
            {
                return ParseResult.BadFileHeader;
            }

            rec.FileManifest = manifest.Value;
            return ParseResult.Success;
        }

        /// <summary>
        /// Reads length bytes and converts them (zero-padded to the struct's size); null when the
        /// file ends first.
        /// </summary>
        private static T? Read<T>(Stream fs, int length, out byte[] bytes) where T : struct
        {
            bytes = new byte[Math.Max(length, Marshal.SizeOf<T>())];
            return fs.Read(bytes, 0, length) == length ? LDConvert.ByteArrayToStruct<T>(bytes) : (T?)null;
        }

        /// <summary>
        /// Parses one section with the parser of its section and version. A section whose version
        /// has no parser cannot be read, which makes it a critical error.
        /// </summary>
        private static ParseResult ParseSection(Stream fs, SpartanRecord rec, ManifestEntrySpartan_t entry, SpartanFileBlock section)
        {
            fs.Seek(entry.startOffset, SeekOrigin.Begin);
            var fileHeader = Read<FileInfoHeaderSpartan_t>(fs, Marshal.SizeOf<FileInfoHeaderSpartan_t>(), out _);
            var version = fileHeader?.ver ?? 0;
            var parser = Parsers.FirstOrDefault(t => t.GetCustomAttribute<FileSectionAttribute>()?.Section == section
                                                     && t.GetCustomAttribute<FileVersionAttribute>()?.Version == version);
            if (parser == null)
            {
                rec.Issues.Add($"{section} section version {version} is not supported.");
                return ParseResult.CriticalError;
            }

            if (section == SpartanFileBlock.Overall)
            {
                rec.OverallDataVer = version;
            }
            return ((SpartanRecordParser)Activator.CreateInstance(parser)).ParseSection(fs, rec, entry);
        }
    }
}
