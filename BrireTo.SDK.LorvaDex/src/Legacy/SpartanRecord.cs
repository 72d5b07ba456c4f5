using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.MetaData;

// I don't care that the .METR file has slightly different text for each language it has been initialized in. The code will
// just refer to it by its predominant and typical name as that is easier to organize in here.

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        // The measurement modes.
        public static IEnumerable<string> GetMetrics()
        {
            return MetricLookup[0].Keys;
        }

        readonly float _undefinedValue = -999.9f;

        readonly string _cr = Environment.NewLine;

        readonly float _invertSampleRate = 1.0f;

        public CustomReportSettingsSpartan_t CustomReportSettings { get; set; } = new CustomReportSettingsSpartan_t
                                                                  {
                                                                      CustomReportFlags0 = 0xFFFFFFFD,
                                                                      CustomReportFlags1 = 0xFFFFFFFF,
                                                                      CustomReportFlags2 = 0xFFFFFFFF,
                                                                      CustomReportFlags3 = 0xFFFFFFFF,
                                                                      CustomReportFlags4 = 0xFFFFFFFF,
                                                                      CustomReportFlags5 = 0xFFFFFFFF,
                                                                      CustomReportFlags6 = 0xFFFFFFFF,
                                                                      CustomReportFlags7 = 0xFFFFFFFF
                                                                  };
        public IList<TimeHistoryEntry_t> TimeHistory { get; set; } = new List<TimeHistoryEntry_t>();
        public IList<SessionLogEntry_t> SessionLog { get; set; } = new List<SessionLogEntry_t>();
        public IList<SpartanInterval> Intervals { get; set; } = new List<SpartanInterval>();

        public IList<string> Notes { get; set; } = new List<string>();

        public IList<SpartanSoundRecord> SoundRecords { get; set; } = new List<SpartanSoundRecord>();
        public IList<uint> Options { get; set; } = new List<uint>();

        public float OverloadDuration { get; set; } = -1.0f;

        public bool UsesTimeHistoryPeriodEnum { get; set; } = true;

        public SpartanRecord(int skipThreshold = 100000)
        {
            SkipThreshold = skipThreshold;
            LnPercentiles = new float[6];
        }

        // These are our members.
        public ManifestBlockSpartan_t FileManifest { get; set; }
        public SysSettingsSpartan_t SysSettings { get; set; }
        public MeasSettingsSpartan_t MeasSettings { get; set; }
        public OverallDataSpartan_t OverallData { get; set; }
        public int OverallDataVer { get; set; }
        public ModifiedDataSpartan_t ModOverallData { get; set; }

        public DailyNoise_t DailyNoise { get; set; }
        public ObaData48Bins_t ObaData { get; set; }
        public ExcdDataSpartan_t ExcdData { get; set; }

        public LnStatConfig LnStatConfig { get; set; }

        public LnDataSpartan_t LnData { get; set; }

        public PrePostCalSpartan_v2_t PreCal { get; set; }
        public PrePostCalSpartan_v2_t PostCal { get; set; }

        public string DeviceDesc { get; set; }
        public float[] ProfileData { get; set; }
        public byte[] RangeData { get; set; }
        public DeviceInfoSpartan_t DeviceInfo { get; set; }
        public IAgencyApprovalInfo AgencyInfo { get; set; }
        public bool IsOptionsValid { get; set; }
        public bool FileHadMetaRecord { get; private set; } = false;

        public void SetFileHadMetaRecordProp(bool state, [CallerMemberName] string callerName="")
        {
            // The flag changes only when the caller member is named Translate. Calls from any
            // other member are silently ignored.
            if (callerName == "Translate")
            {
                FileHadMetaRecord = state;
            }
        }

        public bool HasEditBands => (MetaRec?.EditBandBlock?.EditBands?.Count ?? 0) > 0;
        public bool HasComments => (MetaRec?.MarkersBlock?.Markers?.Count ?? 0) > 0;
        public bool HasNotes => !string.IsNullOrEmpty(MetaRec?.GeneralBlock?.GeneralInfo?.Note);

        private bool _isDisposed;
        private EditBandInfo[] _editBandArray;
        private MarkerInfo[] _commentArray;
        #region DisplayMetrics

        public string LocalDataFileName { get; set; } = null;
        public uint FwDateTime { get; set; }

        
        public int NumberSessionLogEntries
        {
            get
            {
                return SessionLog.Count;
            }
        }

        public JObject GetSessonLogRecords(int startRecord = 0, int numRecords = -1)
        {
            JObject items = new JObject();
            // Only the start index is validated. A numRecords of -1 returns every entry from
            // startRecord onwards.
            if (startRecord >= 0)
            {
                if (numRecords == -1)
                {
                    numRecords = SessionLog.Count - startRecord;
                }
                JArray slEntries = JArray.FromObject(SessionLog.Skip(startRecord).Take(numRecords));
                items["SessionLog"] = slEntries;
            }
            return items;
        }

        /// <summary>
        /// Returns the equivalent linear average of the sound pressure for the interval (dB).
        /// </summary>
        /// <value>The LAeq.</value>
        [DisplayableMetricAttribute]
        public float LAeq
        {
            // Linear energy is averaged over overallCount before converting to decibels. A zero
            // count divides to infinity or NaN, and that value then goes through ToDecibels.
            get { return (OverallData.detectors[0].linear.level / (float)OverallData.overallCount).ToDecibels(true); }
        }

        /// <summary>
        /// Returns the equivalent linear average of the sound pressure for the interval (dB).
        /// </summary>
        /// <value>The LCeq.</value>
        [DisplayableMetricAttribute]
        public float LCeq
        {
            get { return (OverallData.detectors[1].linear.level / (float)OverallData.overallCount).ToDecibels(true); }
        }

        /// <summary>
        /// Returns the most recent measured overall linear C-weighted peak (dB).
        /// </summary>
        /// <value>The LC peak.</value>
        [DisplayableMetricAttribute]
        public float LCpk
        {
            get { return OverallData.detectors[1].peak.max.ToDecibels(true); }
        }

        /// <summary>
        /// Returns the most recent measured overall linear Z-weighted peak (dB).
        /// </summary>
        /// <value>The LZ peak.</value>
        [DisplayableMetricAttribute]
        public float LZpk
        {
            get { return OverallData.detectors[2].peak.max.ToDecibels(true); }
        }

        /// <summary>
        /// Returns the most recent measured overall A-weighted fast maximum (dB).
        /// </summary>
        /// <value>The LAF max.</value>
        [DisplayableMetricAttribute]
        public float LAFmax
        {
            get { return OverallData.detectors[0].fast.max.ToDecibels(true); }
        }
        /// <summary>
        /// Returns the most recent measured dose. Calling function should check OverloadOccurred to see if the dose is
        /// valid.
        /// </summary>
        /// <value>The dose.</value>
        [DisplayableMetricAttribute]
        public float Dose { get { return GetDose(); } }


        [DisplayString("Lex,8H", DisplayStringType.DisplayString)]
        [DisplayableMetricAttribute]
        public float Lex { get { return calcLepd((OverallData.detectors[(int)MeasSettings.Dos1FrequencyWeighting].linear.level / (float)OverallData.overallCount).ToDecibels(false), OverallData.twa[0].time, MeasSettings.Dos1CriterionTime * LDConstants.SecondsPerHour); } }


        public TimeHistoryMetricFlags TimeHistoryMetricFlags { get; set; }
        public TimeHistoryMetricFlags_B2 TimeHistoryMetricFlags_B2 { get; set; }
        public TimeHistoryMetricFlags_B3 TimeHistoryMetricFlags_B3 { get; set; }
        public TimeHistoryMetricFlags_B4 TimeHistoryMetricFlags_B4 { get; set; }

        public int NumberTimeHistoryRecords
        {
            get
            {
                return TimeHistory.Count;
            }
        }

        public float? ThPeriod { get; set; }

        public (TimeHistoryMetricFlags Flags, IEnumerable<TimeHistoryEntry_t>) GetTimeHistoryRecords730(UInt32 startRecord = 0, Int32 stopRecord = -1)
        {
            // stopRecord is treated as a count of records to take from startRecord, not as an end
            // index. It is capped at the records remaining after startRecord.
            if (stopRecord == -1 || stopRecord > ((Int64)TimeHistory.Count - startRecord))
            {
                stopRecord = (Int32)((Int64)TimeHistory.Count - startRecord);
            }

            IEnumerable<TimeHistoryEntry_t> results = TimeHistory.Skip((Int32)startRecord).Take(stopRecord);
            
            return (TimeHistoryMetricFlags, results);
        }

        public IEnumerable<TimeHistoryEntry_t> GetTimeHistoryRecordsX21(Int32 startRecord = 0, Int32 numRecords = -1)
        {
            // A negative count or one past the end is reduced to the records remaining after
            // startRecord. If startRecord is past the end, this becomes negative, and Take then
            // returns nothing.
            if (numRecords < 0 
                || numRecords > TimeHistory.Count - startRecord)
            {
                numRecords = TimeHistory.Count - startRecord;
            }

            return TimeHistory.Skip(startRecord).Take(numRecords);

        }

        public bool IsObaAvailable()
        {
            return MeasSettings.OBAEnable != DetectorControl_t.OFF;
        }

        /// <summary>
        /// Indicates if Measurement History data is available.
        /// </summary>
        /// <returns>true if Measurement History data is available.</returns>
        public bool IsMeasurementHistoryAvailable()
        {
            return Intervals.Any();
        }

        /// <summary>
        /// Indicates if Ln statistics are enabled. Ln statistics are not the same as Measurement History.
        /// </summary>
        /// <returns>true if Ln statistics are enabled.</returns>
        public bool IsLnEnabled()
        {
            return MeasSettings.LNEnable != DetectorControl_t.OFF;
        }

        /// <summary>
        /// Indicates if Measurement History Ln statistics are available.
        /// </summary>
        /// <returns>true if Measurement History Ln statitics are available.</returns>
        public bool IsMeasHistLnAvailable()
        {
            if (IsMeasurementHistoryAvailable() && IsLnEnabled() &&
                FwVersion.VersionGreaterOrEqualTo(SpartanConstants.X21MeasHistLnAvailableVersion))
            {
                // The check looks only at the first interval. Intervals may hold nulls, and the
                // null-conditional operator covers that case.
                return Intervals[0]?.LnValues != null;
            }
            return false;
        }

        /// <summary>
        /// Indicates if Measurement History Oba is available.
        /// </summary>
        /// <returns>true if Measurement History Oba is available.</returns>
        public bool IsMeasHistObaAvailable()
        {
            if (IsMeasurementHistoryAvailable() && IsObaAvailable() &&
                FwVersion.VersionGreaterOrEqualTo(SpartanConstants.X21MeasHistObaAvailableVersion) )
            {
                return Intervals[0]?.ObaData != null;
            }
            return false;
        }

        /// <summary>
        /// Indicates if Community Noise is available.
        /// </summary>
        /// <returns>true if Community Noise is available.</returns>
        public bool IsCommunityNoiseAvailable()
        {
            // Only bank 0 of the options is checked. An empty options list means the feature is
            // reported as unavailable.
            return Options.Count > 0 && ((OptionsBank0Flags)Options[0]).HasFlag(OptionsBank0Flags.COMMUNITY);
        }

        

        /// <summary>
        /// This method creates a Json object containing the Time History measurement records.
        /// </summary>
        /// <param name="startRecord">The starting record of measurements to deliver.</param>
        /// <param name="stopRecord">The stop record to deliver; if -1, then send all records up to the most recent.</param>
        /// <returns>A Json object containing the Time History records.</returns>
        /// <remarks>Use the Metrics member of the object to get the metrics list and the Data member to get the array of
        /// time history records contained in this file.</remarks>
        public JObject GetTimeHistoryRecords(int startRecord = 0, int stopRecord = -1, bool fromJavascript = false)
        {
            JObject recordsObject = new JObject();
                
            if (startRecord >= 0)
            {
                if (stopRecord == -1)
                {
                    stopRecord = TimeHistory.Count;
                }

                // stopRecord is exclusive and is clamped to the record count. A negative value
                // other than -1 leaves the loop below empty.
                if (stopRecord > TimeHistory.Count)
                {
                    stopRecord = TimeHistory.Count;
                }

                // Now we have to make a list of each metric field that has a "1" pattern in the flags.  This is the header
                // list that goes along with each data set in the Data array.  The length of each data array should be the 
                // same as that of the Metrics array.
                if (_thHeaders == null)
                {
                    _thHeaders = new JArray();
                    _thEditBandAdjustable = new JObject();
                    _thUnits = new JObject();

                    _thHeaders.Add("timestamp");
                    _thHeaders.Add("flags");

                    if (MetricMetaMapping != null)
                    {
                        foreach (var item in MetricMetaMapping
                            .OrderBy(m => m.Column))
                        {
                            if (item.IsMetric && item.IsLinear)
                            {
                                var uiMetricHeader = item.Header;
                                _thHeaders.Add(uiMetricHeader);

                                _thUnits.Add(uiMetricHeader, item.Units);

                                _thEditBandAdjustable.Add(uiMetricHeader, item.Adjustable);

                            }
                        }
                    }
                    else
                    {
                        // We want to add to the JArray only the ones that are flagged.
                        GetTimeHistHeaders(TimeHistoryMetricFlags);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B2);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B3);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B4);
                    }
                }

                recordsObject["Metrics"] = _thHeaders;
                recordsObject["Units"] = _thUnits;
                recordsObject["Adjustable"] = _thEditBandAdjustable;

                // Now create and populate the array of data. We will deliver at most about SkipThreshold items,
                // this should be enough to saturate the displays in the app.

                // The .sds files might have way more data, especially in 2mS mode, 15 measurement per second.  This will
                // way simplify it for display.
                JArray dataArray = new JArray();

                // skipCount first holds the record count and is then reused to hold the sampling
                // step.
                int skipCount = TimeHistory.Count;

                if (TimeHistory.Count > 0 && startRecord < TimeHistory.Count)
                {

                    // This will determine how much data is delivered to the app based on SkipThreshold. This will make it usable on the app
                    // in the WebView application, maintain worst case local data lookup on the events to menus, which is also WebView
                    if (skipCount > SkipThreshold)
                    {
                        // Thins the series to about SkipThreshold points by taking every
                        // skipCount-th record, rounding up so the count never exceeds the
                        // threshold. For example, 250000 records with a threshold of 100000 gives
                        // a step of 3, which yields 83334 points.
                        skipCount = (int)Math.Ceiling((double)skipCount / SkipThreshold);

                        // We best make sure the startRecord is in the skip range.
                        if (startRecord > 0)
                        {
                            // Rounds startRecord up to the next multiple of skipCount so that
                            // paged requests land on the same sampled indices as a request from
                            // zero. With a step of 3, a start of 7 becomes 9.
                            startRecord = ((startRecord + skipCount - 1) / skipCount) * skipCount;
                        }
                    }
                    else
                    {
                        skipCount = 1;
                    }

                    // MetricMetaMapping may be null for legacy files, as the header branch above
                    // allows. Records are then emitted with timestamp and flags only.
                    var fullMeasHistTimesItem = MetricMetaMapping?.FirstOrDefault(m => m.Id == MetricId.Tms);

                    var orderedListOfMetrics = MetricMetaMapping?.Where(m => m.IsMetric && m.IsLinear).OrderBy(m => m.Column).ToList() ?? new List<X21MetricMeta>();

                    // We need to fix the timestamps here when its too close or zero to the previous timestamp. This is
                    // an artifact of the FW rounding down tenths of seconds. Probably won't affect most 1/15 sec modes,
                    // but will affect 125 measurements per second (8mS).
                    long lastTimestamp = 0;

                    // Next, we create a JArray as a value for the Data key and populate it with all the items defined in the
                    // Metrics JArray.
                    for (int j = startRecord; j < stopRecord; j += skipCount)
                    {
                        TimeHistoryEntry_t dataRecord = TimeHistory[j];
                        JArray jSingleRec = new JArray();

                        long currentTimestamp = (long)dataRecord.TimestampMs;

                        // Forces timestamps to rise strictly by one millisecond when a record
                        // repeats or goes below the previous one, so charting code always gets
                        // unique, ordered x values. Timestamps of 100, 100, 100 come out as 100,
                        // 101, 102.
                        if (lastTimestamp >= currentTimestamp)
                        {
                            currentTimestamp = lastTimestamp + 1;
                        }

                        jSingleRec.Add(currentTimestamp);

                        lastTimestamp = currentTimestamp;

                        jSingleRec.Add(dataRecord.Flags);

                        // Records whose metric list holds no more than the leading one or two
                        // entries (two when TMS is enabled) get only timestamp and flags and no
                        // metric columns.
                        int startIndex = (TmsEnabled ? 2 : 1);

                        if (dataRecord.X21MetricsList.Count > startIndex)
                        {
                            foreach (var item in orderedListOfMetrics)
                            {
                                // Check for "OVER" meaning time history ovl. (special flag) or ovl. read from within metric

                                if(item.IsMetric && dataRecord.X21MetricsList.Count > item.MetricListIndex)
                                {
                                    jSingleRec.Add(dataRecord.X21MetricsList[item.MetricListIndex]);
                                }
                                else if(!item.IsMetric && dataRecord.X21SpecialList.Count > item.MetricListIndex) 
                                {
                                    jSingleRec.Add(dataRecord.X21SpecialList[item.MetricListIndex]);
                                }
                            }
                        }

                        dataArray.Add(jSingleRec);
                    }
                }

                recordsObject["Data"] = dataArray;
            }

            return recordsObject;
        }

        private void GetTimeHistHeaders<T>(T flags) where T : struct, Enum
        {
            var testEnum = typeof(T);
            bool? fieldsAttached = testEnum.GetCustomAttribute<IncludeInLinearGraph>()?.Include;

            var fields = testEnum.GetFields();
            foreach (var item in fields)
            {
                // A field-level IncludeInLinearGraph attribute overrides the enum-level one. With
                // neither present, the field is excluded.
                if ((!item.IsSpecialName && (item.GetCustomAttribute<IncludeInLinearGraph>()?.Include ?? (fieldsAttached ?? false))))
                {
                    var isUiVal = item.GetLocalizedDisplayString();
                    // The field must have a localized display string and map back to an enum
                    // value. Only flags set in the passed value become headers, and units are
                    // added only when they are non-empty.
                    if (!string.IsNullOrEmpty(isUiVal) && Enum.TryParse(item.Name, out T result))
                    {
                        if (flags.HasFlag(result))
                        {
                            _thHeaders.Add(isUiVal);
                            // Header keys must be unique across the four flag enums, because
                            // JObject.Add throws on a duplicate key.
                            _thEditBandAdjustable.Add(isUiVal, JToken.FromObject(result.GetIsIsEditBandAdjustable()));
                            var units = item.GetLocalizedUnits();
                            if (!string.IsNullOrEmpty(units))
                            {
                                _thUnits.Add(isUiVal, units);
                            }
                        }
                    }
                }
            }
        }

        public int NumThItems
        {
            get
            {
                int itemCount = 0;

                if (MetricMetaMapping != null)
                {
                    itemCount = MetricMetaMapping.Count;
                }
                //********This is for backwards compatility***********
                else if(MeasSettings.TimeHistFlags1 != 0)
                {
                    for (int i = 0; i < 32; i++)
                    {
                        if ((((uint)MeasSettings.TimeHistFlags1) & (1 << i)) > 0)
                        {
                            itemCount++;
                        }
                    }

                    for (int i = 0; i < 32; i++)
                    {
                        if ((((uint)MeasSettings.TimeHistFlags2) & (1 << i)) > 0)
                        {
                            itemCount++;
                        }
                    }

                    for (int i = 0; i < 32; i++)
                    {
                        if ((((uint)MeasSettings.TimeHistFlags3) & (1 << i)) > 0)
                        {
                            itemCount++;
                        }
                    }

                    for (int i = 0; i < 32; i++)
                    {
                        if ((((uint)MeasSettings.TimeHistFlags4) & (1 << i)) > 0)
                        {
                            itemCount++;
                        }
                    }
                }
                else
                {
                    // This is the oldest layout, where only the low 16 bits of TimeHistoryFlags
                    // are counted.
                    for (int i = 0; i < 16; i++)
                    {
                        if ((((ulong)MeasSettings.TimeHistoryFlags) & (1UL << i)) > 0)
                        {
                            itemCount++;
                        }
                    }
                }

                return itemCount;
            }
        }
        #endregion
        #region implemented abstract members of ILDRecord

        public override long FileSize
        {
            get
            {
                if (File.Exists(FilePath))
                {
                    FileInfo nmbrFile = new FileInfo(FilePath);
                    // The length is cast to UInt32, so files larger than 4 GiB wrap around before
                    // being widened back to long. A missing file reports 0.
                    return (UInt32)nmbrFile.Length;
                }

                return 0;
            }
        }

        public override string Metric1Type
        {
            get
            {
                return GetMetricType();
            }
        }

        public override float Metric1Level
        {
            get
            {
                return GetMetricValue();
            }
        }

        public override string GetMetricType()
        {
            string metricName = string.Empty;
            string model = Model;
            // The model is matched by substring, and "21" is tested first. A model string
            // containing both "21" and "730" takes the first branch. Any other model yields an
            // empty name and, in GetMetricValue, a value of 0.
            if (model.Contains("21"))
            {
                metricName = $"dB ({GetDesiredMetricSetting()})";
            }
            else if (model.Contains("730"))
            {
                metricName = (MeasSettings.Dos1Mode == 0 ? "Dose" : "LAeq");
            }

            return metricName;
        }

        public override float GetMetricValue()
        {
            float metricValue = 0;
            string model = Model;
            if (model.Contains("21"))
            {
                var metric = GetDesiredMetricSetting();

                // The persisted metric name is looked up in lookup table 0. An unknown name falls
                // back to LAeq.
                if (MetricLookup.TryGetValue(0, out var spartanMetricMapping) && spartanMetricMapping.TryGetValue(metric, out var metricFunc))
                {
                    metricValue = metricFunc(this);
                }
                else
                {
                    metricValue = LAeq; // LAeq as a default
                }
                
            }
            else if (model.Contains("730"))
            {
                metricValue = ((MeasSettings.Dos1Mode == 0) ? GetDose() : GetLeq());
            }
            return metricValue;
        }

        public override string GetDesiredMetricSetting()
        {
            var desiredMetric = "LAeq";

            // If no persistence manager is registered, or it has no stored setting, the result
            // defaults to LAeq.
            if (SimpleIoc.Default.TryGetInstance(out IPersistenceManager manager))
            {
                desiredMetric = manager.TryGet("Options/Metrics", "X21", out string metric) ? metric : "LAeq";
            }

            return desiredMetric;
        }

        public override UInt32 StartTimeSeconds
        {
            get
            {
                return OverallData.startTime;
            }
        }

        public override UInt32 RunTimeSeconds
        {
            get
            {
                // The run time is reported as zero until a stop time has been recorded.
                if (OverallData.stopTime <= 0)
                {
                    return 0;
                }
                else
                {
                    return OverallData.overallCount;
                }
            }
        }

        /// <summary>
        /// A time history period below one second means TMS is enabled. This shifts the start index
        /// of the per-record metric list.
        /// </summary>
        public override bool TmsEnabled => GetTimeHistoryPeriod() < 1.0f;

        public IList<X21MetricMeta> MetricMetaMapping { get; set; }

        public PreampType NFPreampType { get; set; }

        public override long GetTimeHistoryTimestamp(int entryNum)
        {
            return TimeHistory[entryNum].Timestamp;
        }

        #endregion

        #region Overrides
        protected float GetDose()
        {
            float doseInDb = 0.0f;
            float criterionTime = MeasSettings.Dos1CriterionTime * LDConstants.SecondsPerHour;

            // 10*LOG10(ACCUMULATED_WEIGHTED_ENERGY/(St//LOG10(2)))

            var q = getQ(MeasSettings.Dos1ExchangeRate);

            // A null TWA array gives a dose of 0 rather than throwing.
            if (OverallData.twa != null)
            {
                float twaLvl10 = OverallData.twa[0].level.ToDecibels(false);

                float twaTime = OverallData.twa[0].time;

                doseInDb = calcDoseFloat(twaLvl10, twaTime, criterionTime, q, MeasSettings.Dos1CriterionLevel);
            }

            return doseInDb;
        }

        protected float GetLeq()
        {
            return (OverallData.detectors[(int)MeasSettings.Dos1FrequencyWeighting].linear.level / (float)OverallData.overallCount).ToDecibels(true);
        }
        #endregion

        private JArray _thHeaders;
        private JObject _thEditBandAdjustable;
        private JObject _thUnits;
        private JObject _measHistJson;
        private JArray _intervalHeaders;
        private JArray _cellFormat;
        private JObject _overallFileJson;

        public JObject GetUserFields()
        {
            var jo = new JObject();

            // Add our fields
            jo["User"] = User ?? "";
            jo["JobDescription"] = JobDescription ?? "";
            jo["Location"] = Location ?? "";
            jo["Notes"] = GenInfoNote ?? "";

            return jo;
        }

        public override void UpdateChartInfo(JObject chartInfo)
        {
            // The record is marked modified before saving. Off Windows the data is written
            // immediately and the flag cleared. On Windows the flag stays set so the data can be
            // saved later.
            MetaRec.IsModified = true;

            if(MetaRec.ChartBlock.Charts.Count == 0)
            {
                MetaRec.ChartBlock.Charts.Add(new ChartInfo(chartInfo));
            }
            else
            {
                // Only the first chart entry is ever stored or returned.
                MetaRec.ChartBlock.Charts[0].ChartData = chartInfo;
            }

            if (OSHelpers.IsWindows() == false)
            {
                MetaRec?.WriteToFile();
                MetaRec.IsModified = false;
            }
        }

        public override JObject GetChartInfo()
        {
            var jo = new JObject();

            if (MetaRec.ChartBlock.Charts.Count > 0)
            {
                jo = MetaRec.ChartBlock.Charts[0].ChartData;
            }

            return jo;
        }

        public void UpdateUserFields(string newUser, string newJobDesc, string newLoc, string newNotes)
        {
            // The modified flag is sticky. It stays true once set and becomes true if any field
            // differs from its new value.
            MetaRec.IsModified = MetaRec.IsModified ||
                User != newUser ||
                JobDescription != newJobDesc ||
                Location != newLoc ||
                GenInfoNote != newNotes;

            User = newUser;
            JobDescription = newJobDesc;
            Location = newLoc;
            GenInfoNote = newNotes;

            if(OSHelpers.IsWindows() == false)
            {
                MetaRec?.WriteToFile();
            }

        }

        public virtual string FormatValue(double value, int precision = 1, int limit = 999)
        {
            string format = $"F{precision}";

            // Values above the limit display as ">limit", for example ">999". A limit of zero or
            // less disables this check.
            if (limit > 0 && value > limit)
            {
                return $">{limit:F0}";
            }

            // Values below -99 display as "---", which covers the -999.9 undefined marker.
            if (value < -99.0)
            {
                return "---";
            }

            return value.ToString(format);
        }

        public virtual string FormatValueLocalized(double value, int precision = 1, int limit = 999, string locale = "en-US")
        {
            // GetCultureInfo throws for an unknown locale name.
            CultureInfo culture = CultureInfo.GetCultureInfo(locale);
            return FormatValueLocalized(value, culture, precision, limit);
        }

        public virtual string FormatValueLocalized(double value, CultureInfo culture, int precision = 1, int limit = 999)
        {
            // In-range values are formatted with the given culture. Out-of-range values reuse
            // FormatValue, whose placeholder strings do not depend on culture.
            if ((limit <= 0 || value <= limit) && value >= -99.0)
            {
                return value.ToString($"F{precision}", culture);
            }

            return FormatValue(value, precision, limit);
        }
    }
}
