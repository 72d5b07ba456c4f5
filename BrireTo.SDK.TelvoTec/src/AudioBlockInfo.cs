/*
 * Plain mutable value type with five fields and no behaviour; as a struct, each assignment copies
 * all of them, and a default instance has valid set to false.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    public struct AudioBlockInfo
    {
        public bool firstRec;
        public AudioFormat format;
        public string token;
        public int audioRecord;
        public bool valid;
    }
}
