using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Overall results recalculated over the time history left after edit bands, with the seconds
    /// they cover.
    /// </summary>
    [Serializable]
    public struct ModifiedDataSpartan_t
    {
        public OverallDataSpartan_t overallData;
        public float runtime;
    }

    /// <summary>
    /// The file's own manifest: one entry for each block kind of FileTagSpartan.
    /// </summary>
    [Serializable]
    public struct ManifestBlockSpartan_t : ISupportByteArrayConversion
    {
        public int numEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public ManifestEntrySpartan_t[] entries;
    }

    /// <summary>
    /// One session log entry: when (epoch seconds), what and why.
    /// </summary>
    [Serializable]
    public struct SessionLogEntry_t : ISupportByteArrayConversion
    {
        public uint timestamp;
        public SpartanSLogType type;
        public SpartanSLogCause cause;
    }

    /// <summary>
    /// One time history record. The metric list holds the record's columns in file order (the
    /// X21MetricMeta MetricListIndex points into it); exclude and offset are set by edit bands.
    /// </summary>
    [Serializable]
    public class TimeHistoryEntry_t
    {
        public uint Timestamp;
        public uint Tms;
        public TimeHistoryFlags Flags;
        public List<float> X21MetricsList = new List<float>();
        public List<string> X21SpecialList = new List<string>();
        public bool exclude;
        public float offset;

        /// <summary>
        /// Epoch milliseconds: the seconds stamp and its millisecond part.
        /// </summary>
        public ulong TimestampMs => Timestamp * 1000UL + Tms;
    }

    /// <summary>
    /// Orders time history records by second, then millisecond.
    /// </summary>
    public class SpartanTimeHistTimeStampComparer : IComparer<TimeHistoryEntry_t>
    {
        public int Compare(TimeHistoryEntry_t x, TimeHistoryEntry_t y) => x.TimestampMs.CompareTo(y.TimestampMs);
    }

    /// <summary>
    /// One measurement history interval. Levels are in dB and times in epoch seconds; arrays are
    /// indexed by weighting (A, C, Z) and, for Min and Max, by detector.
    /// </summary>
    [Serializable]
    public class SpartanInterval
    {
        public uint StartTime { get; set; }
        public float RunTime { get; set; }
        public float PauseTime { get; set; }
        public float[] Lweq { get; set; } = new float[3];
        public float[] SEL { get; set; } = new float[3];
        public float[,] Max { get; set; } = new float[3, 4];
        public uint[,] MaxTime { get; set; } = new uint[3, 4];
        public float[,] Min { get; set; } = new float[3, 4];
        public uint[,] MinTime { get; set; } = new uint[3, 4];
        public float[] Peak { get; set; } = new float[3];
        public uint[] PeakTime { get; set; } = new uint[3];
        public OverloadSpartan_t Overloads { get; set; }
        public float[] LnValues { get; set; }
        public ObaData48Bins_t? ObaData { get; set; }
    }

    /// <summary>
    /// A sound recording kept in the file: when it starts, how long it runs and where its samples
    /// lie.
    /// </summary>
    [Serializable]
    public class SpartanSoundRecord
    {
        public uint StartTime { get; set; }
        public float Duration { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
    }
}
