using System.Collections.Generic;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The metadata of a Spartan record (notes, edit bands, markers, charts), kept at the end of
    /// its data file in the layout the SLM translator reads: after the meter data, one block per
    /// metadata block, each a header of five 32-bit words (tag, length with the header, records,
    /// version, this_prev) followed by the block as UTF-8 JSON; then the manifest block the same
    /// way (this_prev = ManifestToken) listing where the others are; then the 8-byte trailer:
    /// ManifestToken and the manifest's offset from the end of the file (negative).
    /// </summary>
    public class SpartanMetaRecord : IMetaDataRecord
    {
        public const int ManifestToken = 0x54464E4D; // "MNFT"
        private const int HeaderSize = 20;
        private const int TrailerSize = 8;

        public IGeneralMetaBlock GeneralBlock { get; set; } = new GeneralMetaBlock();
        public IEditBandMetaBlock EditBandBlock { get; set; } = new EditBandMetaBlock();
        public IChartMetaBlock ChartBlock { get; set; } = new ChartMetaBlock();
        public ICommentMetaBlock MarkersBlock { get; set; } = new CommentMetaBlock();
        public ManifestMetaBlock ManifestBlock { get; set; } = new ManifestMetaBlock();
        public string FileName { get; set; }
        public bool IsModified { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public string UniqueFileId { get; set; }

        public SpartanMetaRecord()
        {
        }

        public SpartanMetaRecord(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>
        /// Reads the metadata blocks from the data file; false when the file has none, and then the
        /// meter data is taken to run to the end of the file.
        /// </summary>
        public bool ReadFromFile()
        {
            if (!File.Exists(FileName))
            {
                return false;
            }

            using (var fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var manifest = ReadManifest(fs);
                if (manifest == null)
                {
                    ManifestBlock.EndOfMeterDataPos = fs.Length;
                    return false;
                }

                ManifestBlock = manifest;
                foreach (var info in manifest.BlockList)
                {
                    var json = ReadBlock(fs, info.Offset, out var tag, out _);
                    switch (json == null ? BlockTag.InternalOnly : tag)
                    {
                        case BlockTag.GeneralInfo:
                            GeneralBlock = JsonConvert.DeserializeObject<GeneralMetaBlock>(json);
                            break;
                        case BlockTag.EditBands:
                            EditBandBlock = JsonConvert.DeserializeObject<EditBandMetaBlock>(json);
                            break;
                        case BlockTag.Comments:
                            MarkersBlock = JsonConvert.DeserializeObject<CommentMetaBlock>(json);
                            break;
                        case BlockTag.ChartInfo:
                            ChartBlock = JsonConvert.DeserializeObject<ChartMetaBlock>(json);
                            break;
                    }
                }
            }

            IsModified = false;
            return true;
        }

        /// <summary>
        /// Writes the metadata back to the data file, replacing what was there after the meter
        /// data; false when the file is missing or read-only.
        /// </summary>
        public bool WriteToFile()
        {
            if (IsReadOnlyFile || !File.Exists(FileName))
            {
                return false;
            }

            using (var fs = new FileStream(FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var end = ManifestBlock.EndOfMeterDataPos > 0 ? ManifestBlock.EndOfMeterDataPos
                    : ReadManifest(fs)?.EndOfMeterDataPos ?? fs.Length;
                fs.SetLength(end);
                fs.Seek(end, SeekOrigin.Begin);
                ManifestBlock.EndOfMeterDataPos = end;
                ManifestBlock.BlockList = new List<MetaBlockInfo>();
                foreach (IMetaBlock block in new IMetaBlock[] { GeneralBlock, EditBandBlock, MarkersBlock, ChartBlock })
                {
                    var start = fs.Position;
                    var length = WriteBlock(fs, block.BlockTag, JsonConvert.SerializeObject(block), 0);
                    ManifestBlock.BlockList.Add(new MetaBlockInfo(block.BlockTag) { Offset = start, Length = length });
                }

                var manifestStart = ManifestBlock.NextMetaBlockPos = fs.Position;
                WriteBlock(fs, BlockTag.Manifest, JsonConvert.SerializeObject(ManifestBlock), ManifestToken);
                var fromEnd = (int)(manifestStart - (fs.Position + TrailerSize));
                var writer = new BinaryWriter(fs);
                writer.Write(ManifestToken);
                writer.Write(fromEnd);
                writer.Flush();
            }

            IsModified = false;
            return true;
        }

        private static ManifestMetaBlock ReadManifest(FileStream fs)
        {
            if (fs.Length < TrailerSize + HeaderSize)
            {
                return null;
            }

            var reader = new BinaryReader(fs);
            fs.Seek(-TrailerSize, SeekOrigin.End);
            if (reader.ReadInt32() != ManifestToken)
            {
                return null;
            }

            var start = fs.Length + reader.ReadInt32();
            var json = ReadBlock(fs, start, out var tag, out var thisPrev);
            return json != null && tag == BlockTag.Manifest && thisPrev == ManifestToken
                ? JsonConvert.DeserializeObject<ManifestMetaBlock>(json) : null;
        }

        private static string ReadBlock(FileStream fs, long start, out BlockTag tag, out uint thisPrev)
        {
            tag = BlockTag.InternalOnly;
            thisPrev = 0;
            if (start < 0 || start + HeaderSize > fs.Length)
            {
                return null;
            }

            var reader = new BinaryReader(fs);
            fs.Seek(start, SeekOrigin.Begin);
            tag = (BlockTag)reader.ReadUInt32();
            var length = reader.ReadUInt32();
            reader.ReadUInt32();
            reader.ReadUInt32();
            thisPrev = reader.ReadUInt32();
            return length < HeaderSize || start + length > fs.Length ? null
                : Encoding.UTF8.GetString(reader.ReadBytes((int)length - HeaderSize));
        }

        private static long WriteBlock(FileStream fs, BlockTag tag, string json, uint thisPrev)
        {
            var data = Encoding.UTF8.GetBytes(json);
            var writer = new BinaryWriter(fs);
            writer.Write((uint)tag);
            writer.Write((uint)(HeaderSize + data.Length));
            writer.Write(1u);
            writer.Write(1u);
            writer.Write(thisPrev);
            writer.Write(data);
            writer.Flush();
            return HeaderSize + data.Length;
        }
    }
}
