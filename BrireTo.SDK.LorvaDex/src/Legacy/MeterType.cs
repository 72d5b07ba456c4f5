/*
 * Gives each meter model a number and a short model name through the ConnectionString attribute.
 * Alternate spellings are aliases with the same number and name, so compare values, not names:
 * M831, Meter831 and Model831 are all 1.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Meter models. The connection string is the short model name that keys and daemon
    /// arguments carry; a member spelled another way by other pieces shares its value and string.
    /// </summary>
    public enum MeterType
    {
        /// <summary>
        /// None (-1) and Unknown (0) share an empty name, so the name can't tell them apart;
        /// default(MeterType) is Unknown.
        /// </summary>
        [ConnectionString("")] None = -1,
        [ConnectionString("")] Unknown = 0,
        [ConnectionString("")] MUnknown = Unknown,
        [ConnectionString("831")] M831 = 1,
        [ConnectionString("831")] Meter831 = M831,
        [ConnectionString("831")] Model831 = M831,
        [ConnectionString("831C")] M831C = 2,
        [ConnectionString("831C")] Meter831C = M831C,
        [ConnectionString("LxT")] LxT = 3,
        [ConnectionString("LxT")] MeterLxT = LxT,
        [ConnectionString("LxTse")] LxTse = 4,
        [ConnectionString("LxTse")] MeterLxTse = LxTse,
        [ConnectionString("HVM100")] HVM100 = 5,
        [ConnectionString("HVM200")] HVM200 = 6,
        [ConnectionString("730")] M730 = 7,
        [ConnectionString("730IS")] M730IS = 8,
        [ConnectionString("WD730")] MWD730 = 9,
        [ConnectionString("821")] M821 = 10,
        [ConnectionString("721")] M721 = 11,
        [ConnectionString("821SE")] M821SE = 12,
        [ConnectionString("721SE")] M721SE = 13,
        [ConnectionString("Lx")] Lx = 14,
        [ConnectionString("Lx2")] Lx2 = 15,
        [ConnectionString("JR")] JR = 16,
        [ConnectionString("2270C")] SLM2270C = 17,
        [ConnectionString("HLDS")] HLDS = 18,
        [ConnectionString("HLV")] HLV = 19,
        [ConnectionString("LP")] LP = 20,
        /// <summary>
        /// These names look numeric but don't match the values: M24 is 21 with name "24".
        /// Enum.Parse("24") gives 24, which is AUD.
        /// </summary>
        [ConnectionString("24")] M24 = 21,
        [ConnectionString("24x")] M24x = 22,
        [ConnectionString("25")] M25 = 23,
        [ConnectionString("AUD")] AUD = 24,
        [ConnectionString("CAL")] CAL = 25,
        [ConnectionString("GridStar")] GridStar = 26,
        [ConnectionString("64")] SixtyFourSeries = 27,
    }
}
