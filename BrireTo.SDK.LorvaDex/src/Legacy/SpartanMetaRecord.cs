using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The metadata of a Spartan record (notes, edit bands, markers, charts), kept at the end of
    /// its data file in the layout the SLM translator reads (MetaDataRecord.AppendMetaBlocks):
    /// after the meter data, one block per metadata block, each a block header followed by the
    /// block as UTF-8 JSON; then the manifest block listing where the others are; then the 8-byte
    /// trailer: the manifest token and the manifest's offset from the end of the file (negative).
    /// </summary>
    public class SpartanMetaRecord : MetaDataRecord
    {
        private const int HeaderSize = 20;
        private const int TrailerSize = 8;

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
                ManifestBlock.EndOfMeterDataPos = ManifestBlock.NextMetaBlockPos = end;
                AppendMetaBlocks(fs);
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
            if (reader.ReadInt32() != (int)BlockToken.Manifest)
            {
                return null;
            }

            var start = fs.Length + reader.ReadInt32();
            var json = ReadBlock(fs, start, out var tag, out var thisPrev);
            return json != null && tag == BlockTag.Manifest && thisPrev == (uint)BlockToken.Manifest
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
    }
}
