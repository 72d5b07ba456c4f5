/*
 * Adds more ILDRecord members to the partial LDRecordBase: mostly plain settable properties, a
 * flag computed from ParseErrors, virtual defaults that records can override, and three abstract
 * methods every concrete record must implement. A generic subclass adds a typed MetaRec.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Base
{
    /// <summary>
    /// The ILDRecord members that came after the first record base; records override the
    /// virtual ones.
    /// </summary>
    public abstract partial class LDRecordBase
    {
        public string Manufacturer { get; set; }

        public string HwVersion { get; set; }

        public virtual string GenInfoNote { get; set; }

        public int IssueRow { get; set; }

        public IList<string> Issues { get; } = new List<string>();

        /// <summary>
        /// Computed from ParseErrors each time, so any value other than None makes it true, and no
        /// separate flag has to be kept in step.
        /// </summary>
        public bool ParseErrorOccurred => ParseErrors != ParseError.None;

        public ParseError ParseErrors { get; set; }

        public uint PurOptions { get; set; }

        public PTBInfo_t PTBInfo { get; set; }

        public string PreampName { get; set; }

        public uint SequenceId { get; set; }

        public string UniqueFileId { get; set; }

        /// <summary>
        /// Only the record classes can set this; outside code can read it.
        /// </summary>
        public int SkipThreshold { get; protected set; }

        /// <summary>
        /// By default these return StartTime and RunTime unchanged; being virtual, a record can
        /// give its own values.
        /// </summary>
        public virtual uint StartTimeSeconds => StartTime;

        public virtual uint RunTimeSeconds => RunTime;

        public virtual string GetFullModelString() => MeterType.GetFullModelString();

        public abstract string GetMicrophoneInfo();

        public abstract void SetPreampName();

        public abstract Calibration GetPreCalData(bool skipSessionLog = false);
    }

    /// <summary>
    /// A record with the metadata kept beside its file.
    /// </summary>
    public abstract class LDRecordBase<T> : LDRecordBase, ILDRecordWithMetaRecord<T> where T : IMetaDataRecord
    {
        /// <summary>
        /// Holds default(T) until it is set.
        /// </summary>
        public T MetaRec { get; set; }
    }
}
