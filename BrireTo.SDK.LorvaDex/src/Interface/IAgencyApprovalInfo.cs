/*
 * Read-only view of an agency seal record. It holds seal state words, timestamps, certified and
 * actual microphone sensitivity, version and model strings, and a separate Invalid flag for each
 * checked area. SealBreakingErrors returns the problems as a ParseError, and Validate is the
 * parameterless check entry point.
 */
using CS = BrireTo.SDK.LorvaDex;
using CORE = BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IAgencyApprovalInfo
    {
        bool HasAgencyApprovalOption { get; }
        string SealValidString { get; }
        bool IsFirmwareApproved { get; }
        string AgencyAcronym { get; }
        uint Timestamp { get; }
        uint CalDateTime { get; }
        float CertifiedMicSensitivity { get; }
        float ActualMicSensitivity { get; }
        uint SealState { get; }
        uint SealStateFlags { get; }
        string PreampName { get; }
        string AgencyFirmwareVersion { get; }
        string HardwareVersion { get; }
        string FullModelString { get; }
        string MicrophoneInfo { get; }
        bool InvalidMerged { get; }
        bool InvalidCalibration { get; }
        bool InvalidSensitivity { get; }
        bool InvalidOption { get; }
        bool InvalidFirmware { get; }
        bool InvalidHardware { get; }
        bool InvalidMic { get; }
        bool InvalidMicCorrection { get; }
        bool InvalidMode { get; }
        bool InvalidNF30 { get; }
        bool InvalidPreamp { get; }
        bool InvalidParseError { get; }
        CORE.ParseError SealBreakingErrors();
        void Validate();
    }
}
