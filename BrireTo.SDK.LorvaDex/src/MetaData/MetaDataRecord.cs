using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    /// <summary>
    /// The metadata kept with an SLM record: the manifest of the file's blocks and the editable
    /// blocks (general info, edit bands, comments, charts, sound records, RT60 decays).
    /// </summary>
    public class MetaDataRecord : IMetaDataRecord
    {
        public ManifestMetaBlock ManifestBlock { get; set; } = new ManifestMetaBlock();
        public IGeneralMetaBlock GeneralBlock { get; set; } = new GeneralMetaBlock();
        public IEditBandMetaBlock EditBandBlock { get; set; } = new EditBandMetaBlock();
        public IChartMetaBlock ChartBlock { get; set; } = new ChartMetaBlock();
        public CommentMetaBlock CommentBlock { get; set; } = new CommentMetaBlock();
        public SoundRecordMetaBlock SoundRecordBlock { get; set; } = new SoundRecordMetaBlock();
        public Rt60DecayMetaBlock Rt60DecayBlock { get; set; } = new Rt60DecayMetaBlock();

        /// <summary>
        /// The comment markers; the same block as CommentBlock.
        /// </summary>
        [JsonIgnore]
        public ICommentMetaBlock MarkersBlock
        {
            get => CommentBlock;
            set => CommentBlock = value as CommentMetaBlock ?? new CommentMetaBlock { Markers = new List<MarkerInfo>(value?.Markers ?? new List<MarkerInfo>()) };
        }

        public string FileName { get; set; }
        public bool IsModified { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public string UniqueFileId { get; set; }

        /// <summary>
        /// Writes the metadata blocks after the record's meter data (at the manifest's
        /// NextMetaBlockPos), each as a block header and its JSON, then the manifest block, then
        /// the manifest token and the manifest's offset from the end of the file. A stream that
        /// cannot be written is left alone.
        /// </summary>
        public void AppendMetaBlocks(Stream fs)
        {
            if (fs == null || !fs.CanWrite || !fs.CanSeek) return;
            fs.Position = ManifestBlock.NextMetaBlockPos;
            ManifestBlock.BlockList.Clear();
            foreach (IMetaBlock block in new IMetaBlock[] { GeneralBlock, EditBandBlock, CommentBlock, ChartBlock, SoundRecordBlock, Rt60DecayBlock })
            {
                if (block == null) continue;
                var start = fs.Position;
                var len = WriteBlock(fs, block.BlockTag, JsonConvert.SerializeObject(block), 0);
                ManifestBlock.BlockList.Add(new MetaBlockInfo(block.BlockTag) { Offset = start, Length = len });
            }
            ManifestBlock.NextMetaBlockPos = fs.Position;
            var manifestStart = fs.Position;
            WriteBlock(fs, BlockTag.Manifest, JsonConvert.SerializeObject(ManifestBlock), (uint)BlockToken.Manifest);
            var bw = new BinaryWriter(fs);
            bw.Write((int)BlockToken.Manifest);
            bw.Write((int)(manifestStart - (fs.Position + 4)));
            bw.Flush();
            fs.SetLength(fs.Position);
        }

        private static long WriteBlock(Stream fs, BlockTag tag, string json, uint thisPrev)
        {
            var data = Encoding.UTF8.GetBytes(json);
            var hdr = new BlockHeader_t
            {
                tag = (uint)tag,
                length = (uint)(Marshal.SizeOf<BlockHeader_t>() + data.Length),
                records = 1,
                ver = 1,
                this_prev = thisPrev
            };
            var bw = new BinaryWriter(fs);
            foreach (var v in new[] { hdr.tag, hdr.length, hdr.records, hdr.ver, hdr.this_prev }) bw.Write(v);
            bw.Write(data);
            bw.Flush();
            return hdr.length;
        }
    }

    /// <summary>
    /// Edits of the sound records of a file.
    /// </summary>
    public class SoundRecordMetaBlock : IMetaBlock
    {
        public BlockTag BlockTag { get; set; } = BlockTag.SoundRecords;
    }

    /// <summary>
    /// Which RT60 decays (by event index) the user included in the average.
    /// </summary>
    public class Rt60DecayMetaBlock : IMetaBlock
    {
        public BlockTag BlockTag { get; set; } = BlockTag.Rt60Decay;
        public Dictionary<int, bool> Decays { get; set; } = new Dictionary<int, bool>();
    }
}
