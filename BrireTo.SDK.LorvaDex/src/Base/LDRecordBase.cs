/*
 * Abstract base for one recorded measurement: it holds file and device details, user-entered text
 * fields with their row indexes, counters, and fixed-length arrays of range limits and noise
 * floors. The class attribute makes Newtonsoft.Json serialize every public member unless it is
 * explicitly excluded. Derived types must supply TmsEnabled and per-entry time-history timestamps.
 * The chart and metric methods throw unless a derived type overrides them. Disposal records a
 * one-time flag and always hands off to the base class.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.CodeAnalysis;

namespace BrireTo.SDK.LorvaDex.Base
{
    [JsonObject(MemberSerialization.OptOut)]
    public abstract partial class LDRecordBase : ReactiveObservableBase, ILDRecord
    {
        private bool _isDisposed;

        [SuppressMessage("ReSharper", "VirtualMemberNeverOverriden.Local")]
        [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
        public abstract bool TmsEnabled
        {
            get;
        }

        /// <summary>
        /// The meaning and valid range of entryNum are defined by each derived type.
        /// </summary>
        public abstract long GetTimeHistoryTimestamp(int entryNum);

        public string DataFileName { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string FwVersion { get; set; }

        public virtual string User { get; set; }

        public virtual string Location { get; set; }

        public virtual string JobDescription { get; set; }

        public virtual string Note { get; set; }

        public virtual string FilePath { get; set; }

        public virtual long FileSize { get; set; }

        public virtual string Metric1Type { get; set; }

        public virtual float Metric1Level { get; set; }

        public virtual uint StartTime { get; set; }

        public virtual uint RunTime { get; set; }

        public int UserRow { get; set; }

        public int LocationRow { get; set; }

        public int JobDescriptionRow { get; set; }

        public int NoteRow { get; set; }

        public virtual long LastModifiedTime { get; set; }

        public float[] NFUnderRangeLimitsRms { get; set; }

        public float[] NFUnderRangeLimitsPeak { get; set; }

        public float[] NFUnderNoiseFloor { get; set; }

        public float[] UnderRangeLimitsOctave { get; set; }

        public float[] UnderRangeLimitsThirdOctave { get; set; }

        public float[] NoiseFloorOctave { get; set; }

        public float[] NoiseFloorThirdOctave { get; set; }

        public float NFOverload { get; set; }

        public MeterType MeterType { get; set; }

        /// <summary>
        /// Starts at -1 rather than 0, so an unassigned count can be told apart from a real count
        /// of zero; NumOverloads follows the same rule.
        /// </summary>
        public int NumEvents { get; set; } = -1;

        public int NumOverloads { get; set; } = -1;

        /// <summary>
        /// Allocates every limit and noise-floor array up front, so these properties are non-null
        /// after construction unless a setter later assigns null. Weight-based arrays use
        /// LDConstants.NumWeights, and the band arrays use the full-octave or third-octave bin
        /// count.
        /// </summary>
        protected LDRecordBase()
        {
            NFUnderRangeLimitsRms = new float[LDConstants.NumWeights];
            NFUnderRangeLimitsPeak = new float[LDConstants.NumWeights];
            NFUnderNoiseFloor = new float[LDConstants.NumWeights];
            UnderRangeLimitsOctave = new float[LDConstants.FullOctaveBins];
            UnderRangeLimitsThirdOctave = new float[LDConstants.ThirdOctaveBins];
            NoiseFloorOctave = new float[LDConstants.FullOctaveBins];
            NoiseFloorThirdOctave = new float[LDConstants.ThirdOctaveBins];
        }

        /// <summary>
        /// Throws NotImplementedException unless a derived type overrides it, so callers should
        /// only use it on types that do; the four methods below behave the same way.
        /// </summary>
        public virtual JObject GetChartInfo()
        {
            throw new NotImplementedException();
        }

        public virtual void UpdateChartInfo(JObject info)
        {
            throw new NotImplementedException();
        }

        public virtual string GetMetricType()
        {
            throw new NotImplementedException();
        }

        public virtual float GetMetricValue()
        {
            throw new NotImplementedException();
        }

        public virtual string GetDesiredMetricSetting()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The flag only records that disposal happened. base.Dispose sits in finally, so it runs
        /// on every call, including repeated ones.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    _isDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
