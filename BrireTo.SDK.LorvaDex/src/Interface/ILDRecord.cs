/*
 * Declares the base contract for a stored record: file identity and size, device and job
 * descriptors, start and run times, event and overload counts, noise-floor and range-limit arrays,
 * parse error state, and an issue list. User, Location, JobDescription, Note and Issues each have
 * a matching Row integer. Methods read or update chart settings as a JObject, report a metric type
 * and value, build model and microphone strings, and return pre-calibration data.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILDRecord
    {
        string DataFileName { get; set; }

	string Model { get; set; }
	string Manufacturer { get; set; }
	string SerialNumber { get; set; }
	string FwVersion { get; set; }
	string HwVersion { get; set; }
	string User { get; set; }
	string Location { get; set; }
	string JobDescription { get; set; }
	string GenInfoNote { get; set; }

        string FilePath { get; set; } // Full path to record.
        long FileSize { get; }

        string Metric1Type { get; }
        float Metric1Level { get; }

        /// <summary>
        /// Both values are unsigned whole seconds, so sub-second parts and negative values cannot
        /// be expressed in them.
        /// </summary>
        uint StartTimeSeconds { get; }

        uint RunTimeSeconds { get; }

        int NumEvents { get; }

        int NumOverloads { get; }

        int UserRow { get; set; }
        int LocationRow { get; set; }
        int JobDescriptionRow { get; set; }
        int NoteRow { get; set; }
        int IssueRow { get; set; }

        long LastModifiedTime { get; }

        /// <summary>
        /// This get-only flag sits beside the settable ParseErrors, so callers can test it without
        /// inspecting the ParseError value.
        /// </summary>
        bool ParseErrorOccurred { get; }

        ParseError ParseErrors { get; set; }

        #region NoiseFloor
        /// <summary>
        /// These arrays are settable as whole references, and the contract fixes no length, so
        /// readers must check each array's length before indexing.
        /// </summary>
        float[] NFUnderRangeLimitsRms { get; set; }
        float[] NFUnderRangeLimitsPeak { get; set; }
        float[] NFUnderNoiseFloor { get; set; }

        float[] UnderRangeLimitsOctave { get; set; }
        float[] UnderRangeLimitsThirdOctave { get; set; }
        float[] NoiseFloorOctave { get; set; }
        float[] NoiseFloorThirdOctave { get; set; }
        float NFOverload { get; set; }

        #endregion NoiseFloor

        bool TmsEnabled
        {
            get;
        }

        MeterType MeterType { get; set; }

        uint PurOptions { get; set; }

        PTBInfo_t PTBInfo { get; set; }

        string PreampName { get; set; }
        uint SequenceId { get; set; }

        string UniqueFileId { get; set; }

        int SkipThreshold { get; }

        IList<string> Issues { get; }

        /// <summary>
        /// This takes an entry number and returns a long; unlike the second-based fields above, its
        /// units are not fixed by the type.
        /// </summary>
        long GetTimeHistoryTimestamp(int entryNum);

        JObject GetChartInfo();

        void UpdateChartInfo(JObject info);

        string GetMetricType();

        float GetMetricValue();

        string GetDesiredMetricSetting();

        string GetFullModelString();

        string GetMicrophoneInfo();

        void SetPreampName();

        /// <summary>
        /// A call with no argument passes false for skipSessionLog.
        /// </summary>
        Calibration GetPreCalData(bool skipSessionLog = false);

        string Note { get; set; }
    }
}
