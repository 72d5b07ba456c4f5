using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum CalibrationType
    {
        Normal,
        InvalidHme
    }

    /// <summary>
    /// One calibration of a meter: when it was made (epoch seconds), the level and the offset it
    /// applied, and whether it came from the session log.
    /// </summary>
    public class Calibration
    {
        public CalibrationType CalibrationType { get; set; }
        public uint CalibrationDate { get; set; }
        public bool SessionLog { get; set; }
        public float CalibrationOffset { get; set; }
        public float CalibrationScale { get; set; }
        public float CalibrationLevel { get; set; }
        public float Deviation { get; set; }
        public int PreampType { get; set; }

        public DateTime GetCalDateTime() => LDConstants.Epoch.AddSeconds(CalibrationDate);

        public string GetCalDateTimeString(string format) => GetCalDateTime().ToString(format);
    }
}
