/*
 * Maps a firmware version string to an Agency, with overloads that also take the meter type and an
 * enabled flag. Also builds a file id from meter type, serial, timestamp and sequence number, and
 * lists approved firmware per meter type and agency.
 */
using System.Collections.Generic;
using CS = BrireTo.SDK.LorvaDex;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// None is 0, the default value; Future3 to Future6 take 3 to 6, and Unknown is 7.
    /// </summary>
    public enum Agency
    {
        None,
        PTB,
        LNE,
        Future3,
        Future4,
        Future5,
        Future6,
        Unknown,
    }

    public interface IAgencyApproval
    {
        Agency GetAgency(string version);
        Agency GetAgency(string version, CS.Legacy.MeterType meterType);
        Agency GetAgency(string version, CS.Legacy.MeterType meterType, bool enabled);
        string GetUniqueFileId(CS.Legacy.MeterType meterType, string serial, ulong timestamp, uint sequenceId);
        List<string> GetApprovedFirmwareList(CS.Legacy.MeterType meterType, Agency agency);
    }
}
