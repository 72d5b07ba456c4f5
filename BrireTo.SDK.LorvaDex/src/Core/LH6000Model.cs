/*
 * Declares combinable bit-flag purchase options and a two-value choice of spreadsheet output
 * style.
 */
using System;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Flags]
    public enum SpartanPurchasedOption : uint
    {
        OBA = 0x00000001,
        SoundRec = 0x00000002
    }

    public enum XlxsOutputStyle
    {
        Legacy = 0,
        OfV3 = 1,
    }
}
