/*
 * Plain mutable struct of nine fields. Lengths, counts and ver are int, while start, dataStart and
 * boundary are long, so those positions can exceed int range.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    public struct BlockInfo
    {
        public BlockTag lastType;
        public BlockTag type;

        public int len;
        public int dataLen;
        public int numRecords;
        public int ver;
        
        public long start;
        public long dataStart;
        public long boundary;
    }
}
