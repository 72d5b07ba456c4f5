/*
 * Holds the agency-support switch, the firmware approval state and the current Agency. Checks a
 * firmware version asynchronously and returns a tuple giving both whether it is approved and which
 * agency applies.
 */
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IAgencySupport
    {
        bool IsAgencySupportEnabled { get; set; }
        bool IsFirmwareAgencyApproved { get; set; }
        Agency Agency { get; set; }
        Task<(bool, Agency)> CheckAgencyApprovedFirmware(string version);
        Task<(bool, Agency)> CheckAgencyApprovedFirmware(string version, MeterType meterType);
        Task<(bool, Agency)> CheckAgencyApprovedFirmware(string version, MeterType meterType, bool isEnabled);
    }
}
