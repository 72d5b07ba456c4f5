using System.Collections.Generic;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// What a session log entry records.
    /// </summary>
    public enum ActionCause : ushort
    {
        None = 0,
        Start = 1,
        Stop = 2,
        Pause = 3,
        StartFromPause = 4,
        Calibrate = 5,
        CAL_CHANGE = Calibrate,
        CalibrateElec = 6,
        CAL_CHECK = CalibrateElec,
        VOICE_RECORD = 7,
        SOUND_RECORD = 8,
        POWER_ON = 9,
        POWER_OFF = 10,
        Marker = 11
    }

    public enum AudioFormat
    {
        WAV16 = 0,
        OGG = 1
    }

    /// <summary>
    /// A voice or sound recording of the session: its format and where its samples are.
    /// </summary>
    public class SoundRecord
    {
        public int Id { get; set; }
        public AudioFormat Format { get; set; }
        public int Type { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public int NumBitsPerSample { get; set; }
        public int NumSamples { get; set; }
        public int PreRecord { get; set; }
        public float Gain { get; set; }
        public long DataOffset { get; set; }
        public long DataSize { get; set; }
        public Stream DataStream { get; set; }
    }

    /// <summary>
    /// One session log entry as the record keeps it; voice and sound record entries carry the
    /// index of their recording.
    /// </summary>
    public class RunRecord
    {
        public ActionCause Type { get; set; }
        public int Cause { get; set; }
        public uint RecordDate { get; set; }
        public int Count { get; set; }
        public int THRecord { get; set; }
        public float CalLevel { get; set; }
        public int VoiceDataIndex { get; set; } = -1;
        public int AudioDataIndex { get; set; } = -1;
    }

    /// <summary>
    /// The session log of a record and its voice and sound recordings.
    /// </summary>
    public class SessionLog
    {
        public List<RunRecord> RunRecords { get; } = new List<RunRecord>();
        public List<SoundRecord> VoiceData { get; } = new List<SoundRecord>();
        public List<SoundRecord> AudioData { get; } = new List<SoundRecord>();

        /// <summary>
        /// Adds an entry read from the file; voice and sound record entries are numbered in the
        /// order they come.
        /// </summary>
        public void AddRunRecord(SessionLog_t log)
        {
            var run = new RunRecord
            {
                Type = (ActionCause)(ushort)(log.flags & 0xFF),
                Cause = (int)((log.flags >> 8) & 0xFF),
                RecordDate = log.timestamp,
                Count = log.count,
                THRecord = log.record,
                CalLevel = log.data.cal_level
            };
            if (run.Type == ActionCause.VOICE_RECORD)
                run.VoiceDataIndex = RunRecords.FindAll(r => r.Type == ActionCause.VOICE_RECORD).Count;
            if (run.Type == ActionCause.SOUND_RECORD)
                run.AudioDataIndex = RunRecords.FindAll(r => r.Type == ActionCause.SOUND_RECORD).Count;
            RunRecords.Add(run);
        }

        private static readonly Dictionary<ActionCause, string> LogTypes = new Dictionary<ActionCause, string>
        {
            [ActionCause.Start] = "Run",
            [ActionCause.Stop] = "Stop",
            [ActionCause.Pause] = "Pause",
            [ActionCause.StartFromPause] = "Resume",
            [ActionCause.Calibrate] = "Calibration",
            [ActionCause.CalibrateElec] = "Calibration Check",
            [ActionCause.VOICE_RECORD] = "Voice Record",
            [ActionCause.SOUND_RECORD] = "Sound Record",
            [ActionCause.POWER_ON] = "Power On",
            [ActionCause.POWER_OFF] = "Power Off",
            [ActionCause.Marker] = "Marker"
        };

        private static readonly string[] Causes = { "Manual", "Timer", "Exceedance", "Remote", "Power", "Overload", "Marker" };

        public static string GetLogType(ActionCause type) => LogTypes.TryGetValue(type, out var s) ? s : type.ToString();

        /// <summary>
        /// What caused the entry; a marker entry shows the marker's name from the record.
        /// </summary>
        public static string GetCause(SlmRecord rec, ActionCause type, int cause, int count)
        {
            if (type == ActionCause.Marker && rec != null && count >= 0 && count < rec.MarkerNames.Length && !string.IsNullOrEmpty(rec.MarkerNames[count]))
                return rec.MarkerNames[count];
            return cause >= 0 && cause < Causes.Length ? Causes[cause] : string.Empty;
        }
    }
}
