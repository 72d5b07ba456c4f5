using System.IO;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Archive
{
    /// <summary>
    /// Reads values in the layout of an MFC archive (legacy .slmdl files): little-endian numbers,
    /// and strings as a length (one byte, or 0xFF then two bytes, or 0xFFFF then four bytes)
    /// followed by that many ANSI characters.
    /// </summary>
    public class MfcArchive
    {
        private readonly BinaryReader _reader;

        public MfcArchive(Stream stream, ArchiveOp op)
        {
            Op = op;
            if (op == ArchiveOp.Load) _reader = new BinaryReader(stream, Encoding.Latin1, true);
        }

        public ArchiveOp Op { get; }

        public bool IsLoading => Op == ArchiveOp.Load;

        public void Read(ref int value) => value = _reader.ReadInt32();

        public void Read(ref uint value) => value = _reader.ReadUInt32();

        public void Read(ref byte value) => value = _reader.ReadByte();

        public void Read(ref float value) => value = _reader.ReadSingle();

        public void Read(ref string value)
        {
            long len = _reader.ReadByte();
            if (len == 0xFF)
            {
                len = _reader.ReadUInt16();
                if (len == 0xFFFF) len = _reader.ReadUInt32();
            }
            value = Encoding.Latin1.GetString(_reader.ReadBytes((int)len));
        }
    }
}
