/*
 * Turns a measurement record's stored data into report fields and keeps its time history editable.
 * BuildOverallSummary formats the overall data struct into a JObject and settles the overload
 * count and duration, either from the struct or by scanning time-history flags. InsertCalData and
 * InsertAnyDataSection add calibration fields and copy selected keys into a new "AnyData" object.
 * FindMax, FindMin, AccumulateLevel, ResetDetector and SanitizeMin update per-detector statistics:
 * a reset puts minima at +infinity, and SanitizeMin later swaps any untouched infinity for an
 * invalid marker. Row and time helpers map rows and milliseconds onto TimeHistory indices.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DynamicData;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        private void BuildOverallSummary(bool is730, JObject overallSummary, OverallDataSpartan_t overallData, double? runTimeNullable = null)
        {
            // runTime is the divisor for the motion percentage and for averaging the accumulated
            // linear level and impulse dose, so an override changes all three.
            var runTime = runTimeNullable ?? overallData.overallCount;

            overallSummary["StartTime"] = getDateTime(overallData.startTime);
            overallSummary["StopTime"] = getDateTime(overallData.stopTime);
            overallSummary["RunTime"] = getHHMMSS(runTime);
            if (is730)
            {
                // The second FormatValue argument sits where other calls pass
                // LDConstants.TwoDecimals, so this gives one decimal: 1800 motion counts over a
                // runTime of 3600 gives "50.0%".
                overallSummary["MotionPerc"] = FormatValue(((float)overallData.overallMotionCount * 100f) / runTime, 1, 999) + "%";
                // The accumulated linear level divided by runTime is its mean, which is then
                // turned into decibels. Index 0 feeds the A keys, index 1 the C keys and index 2
                // the Z keys.
                overallSummary["LAeq"] = FormatValue((overallData.detectors[0].linear.level / runTime).ToDecibels(false), 1, 999) + " dB";
                // LAIeq is added only when the firmware version compares greater than "1.107B00";
                // for that exact version or older ones the key is absent.
                if (Utilities.CompareVersions.SpartanCompareVersions(this.FwVersion, "1.107B00") > 0)
                {
                    overallSummary["LAIeq"] = FormatValue((overallData.detectors[0].impulse.dose / runTime).ToDecibels(false), 1, 999) + " dB";
                }

                // The peak level and its time always come from detector 1, whatever frequency
                // weighting is set.
                string LCpk = FormatValue(overallData.detectors[1].peak.max.ToDecibels(false), 1, 999) + " dB";
                string TCpk = getDateTime(overallData.detectors[1].peak.tmax);
                overallSummary["LCpk"] = LCpk;
                overallSummary["TCpk"] = TCpk;
                // Only one family of max keys is written. Any weighting other than A or C falls
                // through to the Z detector.
                if(this.MeasSettings.FrequencyWeighting == FreqWeighting_t.FREQWT_A)
                {
                    overallSummary["LASmax"] = FormatValue(overallData.detectors[0].slow.max.ToDecibels(false), 1, 999) + " dB";
                    overallSummary["TASmax"] = getDateTime(overallData.detectors[0].slow.tmax);
                    overallSummary["LAFmax"] = FormatValue(overallData.detectors[0].fast.max.ToDecibels(false), 1, 999) + " dB";
                    overallSummary["TAFmax"] = getDateTime(overallData.detectors[0].fast.tmax);
                }
                else if(this.MeasSettings.FrequencyWeighting == FreqWeighting_t.FREQWT_C)
                {
                    overallSummary["LCSmax"] = FormatValue(overallData.detectors[1].slow.max.ToDecibels(false), 1, 999) + " dB";
                    overallSummary["TCSmax"] = getDateTime(overallData.detectors[1].slow.tmax);
                    overallSummary["LCFmax"] = FormatValue(overallData.detectors[1].fast.max.ToDecibels(false), 1, 999) + " dB";
                    overallSummary["TCFmax"] = getDateTime(overallData.detectors[1].fast.tmax);
                }
                else
                {
                    overallSummary["LZSmax"] = FormatValue(overallData.detectors[2].slow.max.ToDecibels(false), 1, 999) + " dB";
                    overallSummary["TZSmax"] = getDateTime(overallData.detectors[2].slow.tmax);
                    overallSummary["LZFmax"] = FormatValue(overallData.detectors[2].fast.max.ToDecibels(false), 1, 999) + " dB";
                    overallSummary["TZFmax"] = getDateTime(overallData.detectors[2].fast.tmax);
                }
            }

            // Layouts from version 7 on carry the counts directly. Older ones are rescanned only
            // while either property still holds -1, so a later call reuses the stored result.
            if (OverallDataVer >= 7)
            {
                NumOverloads = (int)overallData.overloadCount;
                OverloadDuration = (int)overallData.overloadDuration;
            }
            else if (OverloadDuration == -1 || NumOverloads == -1)
            {
                var inOverload = false;
                int overloadCount = 0;
                float overloadDuration = 0;
                float timeHistPeriod = GetDurationPeriod(MeasSettings.TimeHistoryPeriod);
                // Each flagged entry adds one period of duration, and each run of consecutive
                // flagged entries adds one count. With a 5 s period, the flags overload, overload,
                // clear, overload give a count of 2 and a duration of 15.
                foreach (var th in TimeHistory)
                {
                    if ((th.Flags & DosOutputFlags_t.SLM_FLG_OVERLOAD) > 0)
                    {
                        overloadDuration += timeHistPeriod;
                        if (!inOverload)
                        {
                            overloadCount++;
                            inOverload = true;
                        }
                    }
                    else
                    {
                        inOverload = false;
                    }
                }
                NumOverloads = overloadCount;
                OverloadDuration = overloadDuration;
            }

            // If no overload run was counted but the overall flags say the measurement is in
            // overload, placeholders are shown instead of a zero count.
            if (NumOverloads == 0 && ((overallData.overallFlags & MeasureFlags_t.IN_OVERLOAD) > 0))
            {
                overallSummary["OverloadCount"] = "-";
                overallSummary["OverloadDuration"] = "--:--:--";
            }
            else
            {
                overallSummary["OverloadCount"] = NumOverloads;
                overallSummary["OverloadDuration"] = getHHMMSS((uint)OverloadDuration);
            }
        }

        private void InsertCalData(JObject overallSummary)
        {
            // The pre-calibration date and level each fall back to "---" when not positive, on
            // their own test.
            overallSummary["TPre-Calibration"] = PreCal.date > 0 ? getDateTime(PreCal.date) : "---";
            string insertValue = PreCal.cal_level > 0 ? FormatValue(PreCal.cal_level, LDConstants.TwoDecimals, 999) + " dB" : "---";
            overallSummary["Pre-CalibrationLevel"] = insertValue;
            // Sensitivity is gated on the calibration date rather than on its own value, so a
            // dated calibration with zero level still shows its sensitivity.
            insertValue = PreCal.date > 0 ? FormatValue(PreCal.sensitivity, LDConstants.TwoDecimals, 999) + " dB re 1V/Pa" : "---";
            overallSummary["Pre-Sensitivity"] = insertValue;
            overallSummary["TPost-Calibration"] = PostCal.date > 0 ? getDateTime(PostCal.date) : "---";
            insertValue = PostCal.cal_level > 0 ? FormatValue(PostCal.cal_level, LDConstants.TwoDecimals, 999) + " dB" : "---";
            overallSummary["Post-CalibrationLevel"] = insertValue;
            insertValue = PostCal.date > 0 ? FormatValue(PostCal.sensitivity, LDConstants.TwoDecimals, 999) + " dB re 1V/Pa" : "---";
            overallSummary["Post-Sensitivity"] = insertValue;
            // The deviation appears only for the post-calibration, and is gated on its date as
            // well.
            insertValue = PostCal.date > 0 ? FormatValue(PostCal.deviation, LDConstants.TwoDecimals, 999) + " dB" : "---";
            overallSummary["Post-CalibrationDelta"] = insertValue;
        }

        private void InsertAnyDataSection(JObject overallFile, JObject overallData)
        {
            var anyData = new JObject();
            // anyData is attached before it is filled; because the same JObject instance is held,
            // the later assignments appear in overallFile.
            overallFile["AnyData"] = anyData;
            anyData["LAeq"] = overallData["LAeq"];
            anyData["LCeq"] = overallData["LCeq"];
            anyData["LZeq"] = overallData["LZeq"];
            anyData["LApk"] = overallData["LApk"];
            anyData["TApk"] = overallData["TApk"];
            anyData["LCpk"] = overallData["LCpk"];
            anyData["TCpk"] = overallData["TCpk"];
            anyData["LZpk"] = overallData["LZpk"];
            anyData["TZpk"] = overallData["TZpk"];
            // The whole min block is copied when LASmin is present; the other min keys are not
            // checked one by one.
            if (overallData["LASmin"] != null)
            {
                anyData["LASmin"] = overallData["LASmin"];
                anyData["TASmin"] = overallData["TASmin"];
                anyData["LAFmin"] = overallData["LAFmin"];
                anyData["TAFmin"] = overallData["TAFmin"];
                anyData["LAImin"] = overallData["LAImin"];
                anyData["TAImin"] = overallData["TAImin"];
                anyData["LCSmin"] = overallData["LCSmin"];
                anyData["TCSmin"] = overallData["TCSmin"];
                anyData["LCFmin"] = overallData["LCFmin"];
                anyData["TCFmin"] = overallData["TCFmin"];
                anyData["LCImin"] = overallData["LCImin"];
                anyData["TCImin"] = overallData["TCImin"];
                anyData["LZSmin"] = overallData["LZSmin"];
                anyData["TZSmin"] = overallData["TZSmin"];
                anyData["LZFmin"] = overallData["LZFmin"];
                anyData["TZFmin"] = overallData["TZFmin"];
                anyData["LZImin"] = overallData["LZImin"];
                anyData["TZImin"] = overallData["TZImin"];
            }
            // The max block is gated the same way, on LASmin's counterpart LASmax alone.
            if (overallData["LASmax"] != null)
            {
                anyData["LASmax"] = overallData["LASmax"];
                anyData["TASmax"] = overallData["TASmax"];
                anyData["LAFmax"] = overallData["LAFmax"];
                anyData["TAFmax"] = overallData["TAFmax"];
                anyData["LAImax"] = overallData["LAImax"];
                anyData["TAImax"] = overallData["TAImax"];
                anyData["LCSmax"] = overallData["LCSmax"];
                anyData["TCSmax"] = overallData["TCSmax"];
                anyData["LCFmax"] = overallData["LCFmax"];
                anyData["TCFmax"] = overallData["TCFmax"];
                anyData["LCImax"] = overallData["LCImax"];
                anyData["TCImax"] = overallData["TCImax"];
                anyData["LZSmax"] = overallData["LZSmax"];
                anyData["TZSmax"] = overallData["TZSmax"];
                anyData["LZFmax"] = overallData["LZFmax"];
                anyData["TZFmax"] = overallData["TZFmax"];
                anyData["LZImax"] = overallData["LZImax"];
                anyData["TZImax"] = overallData["TZImax"];
            }

            // The legend line is written in every case, even when neither block is copied.
            anyData["Legend"] = "ω = " + Resources.GIDS_ωRepresentsfrequencyweighting;
        }

        public float GetDurationPeriod(int timeHistoryPeriod)
        {
            var period = (float)timeHistoryPeriod;
            // A set ThPeriod overrides the argument entirely. Otherwise, with
            // UsesTimeHistoryPeriodEnum the argument is read as an enum code and mapped to
            // seconds.
            if (ThPeriod == null)
            {
                if (UsesTimeHistoryPeriodEnum)
                {
                    switch ((DosTimeHistPeriod_t)timeHistoryPeriod)
                    {
                        case DosTimeHistPeriod_t.DTH_PERIOD_1S: period = 1; break;
                        case DosTimeHistPeriod_t.DTH_PERIOD_5S: period = 5; break;
                        case DosTimeHistPeriod_t.DTH_PERIOD_15S: period = 15; break;
                        case DosTimeHistPeriod_t.DTH_PERIOD_30S: period = 30; break;
                        case DosTimeHistPeriod_t.DTH_PERIOD_60S: period = 60; break;
                        // An unmatched code, or any code when the enum flag is false, is returned
                        // as its raw integer, so 10 yields 10.
                        default: break;
                    }
                }
            }
            else
            {
                period = ThPeriod.Value;
            }
            return period;
        }

        public float GetTimeHistoryPeriod()
        {
            // This is the same period the overload scan in BuildOverallSummary uses.
            return GetDurationPeriod(MeasSettings.TimeHistoryPeriod);
        }

        /// <summary>
        /// This method takes in rows numbers 1 based
        /// </summary>
        /// <param name="startRow"></param>
        /// <param name="stopRow"></param>
        /// <param name="offset"></param>
        /// <param name="exclude"></param>
        public void ModEditBandInRecord(int startRow, int stopRow, float offset = 0, bool exclude = false)
        {
            // Rows below 1 become 1, and stopRow is also capped at the entry count. Rows 2 to 4
            // thus read indices 1 to 3.
            startRow = startRow < 1 ? 1 : startRow;
            stopRow = stopRow < 1 ? 1 : stopRow;
            stopRow = stopRow > this.TimeHistory.Count ? this.TimeHistory.Count : stopRow;
            // The band is chosen by timestamp rather than by index: SkipWhile drops entries before
            // start, and TakeWhile stops at the first entry after stop. This relies on ascending
            // timestamps, and any later entry sharing the stop timestamp is also included.
            ulong start = this.TimeHistory[startRow - 1].TimestampMs;
            ulong stop = this.TimeHistory[stopRow - 1].TimestampMs;

            foreach (var record in this.TimeHistory.SkipWhile(record => record.TimestampMs < start)
                     .TakeWhile(record => record.TimestampMs <= stop))
            {
                // Setting fields on the foreach variable compiles only because the entries are
                // class instances, so the edits land in TimeHistory itself. Both values are
                // overwritten for every entry in the band, so calling with the defaults clears
                // earlier edits.
                record.exclude = exclude;
                record.offset = offset;
            }
        }

        private void FindMax<T>(float metric, uint timestamp, T flags, T flag, ref LevelTs_t level) where T : struct, Enum
        {
            // The comparison is done in decibels against the stored max, which is kept in
            // linear-squared form. A new max also records its timestamp, and only samples whose
            // flags contain the flag count.
            if (flags.HasFlag(flag) && metric > level.max.ToDecibels(true))
            {
                level.max = metric.ToLinearSquared();
                level.tmax = timestamp;
            }
        }

        private void FindMin<T>(float metric, uint timestamp, T flags, T flag, ref LevelTs_t level) where T : struct, Enum
        {
            if (flags.HasFlag(flag))
            {
                // Unlike FindMax, the comparison is done in the linear-squared domain. Because
                // ResetDetector sets min to +infinity, the first flagged sample always replaces
                // it.
                metric = metric.ToLinearSquared();
                if (metric < level.min)
                {
                    level.min = metric;
                    level.tmin = timestamp;
                }
            }
        }

        private void AccumulateLevel<T>(float metric, float samples, T flags, T flag, ref LevelTs_t level) where T : struct, Enum
        {
            if (flags.HasFlag(flag))
            {
                // Each contribution is weighted by its sample count, so dividing the sum by the
                // total count gives the mean, as BuildOverallSummary does with linear.level /
                // runTime.
                level.level += metric.ToLinearSquared() * samples;
            }
        }

        private void ResetDetector(ref DetectorTs_t detector)
        {
            detector.linear.level = 0;
            // The maxima are zeroed so any positive flagged sample replaces them, while the minima
            // start at +infinity for the same reason.
            detector.peak.max = 0;
            detector.peak.tmax = 0;
            detector.slow.max = 0;
            detector.slow.tmax = 0;
            detector.fast.max = 0;
            detector.fast.tmax = 0;
            detector.impulse.max = 0;
            detector.impulse.tmax = 0;
            detector.slow.min = Single.PositiveInfinity;
            detector.slow.tmin = 0;
            detector.fast.min = Single.PositiveInfinity;
            detector.fast.tmin = 0;
            detector.impulse.min = Single.PositiveInfinity;
            detector.impulse.tmin = 0;
        }

        private void SanitizeMin(ref LevelTs_t level)
        {
            // A min that is still infinite after a pass means no flagged sample was seen, and it
            // is reported as InvalidVal.
            if (Single.IsInfinity(level.min))
            {
                level.min = LDConstants.InvalidVal;
            }
        }

        // recalculate the time history between ms start and end
        // if start time is 0, set to beginning
        // if end is 0, to end
        // otherwise, find the closest match
        // expectation is this only gets run if the record has been modified.
        public void RecalculateModifiedSectionFromTimes(long start, long end)
        {
            // The start time maps straight to an index. An end of 0 is passed on as 0; otherwise
            // the found index is incremented, turning it into the position after that entry.
            int startRow = FindIndexOfTimeHistEntry(start);
            int stopRow = end == 0 ? 0 : FindIndexOfTimeHistEntry(end) + 1;

            RecalculateModifiedSection(startRow, stopRow);
        }

        // binary search the time history based on time in ms. returns the index of the TimeHist entry the ms falls within
        public int FindIndexOfTimeHistEntry(long timeMS)
        {
            // The milliseconds are split into whole seconds and a remainder to build a probe
            // entry; with a MilliPerSecond of 1000, 12345 ms gives Timestamp 12 and Tms 345.
            var seconds = timeMS / LDConstants.MilliPerSecond;
            var comparer = new SpartanTimeHistTimeStampComparer();
            var searchTarget = new TimeHistoryEntry_t { Timestamp = (uint)seconds };
            searchTarget.Tms = (uint)(timeMS % LDConstants.MilliPerSecond);
            // BinarySearch needs TimeHistory sorted in the comparer's order. On a miss, the
            // bitwise complement is the index of the first larger entry: with entries at 10 s and
            // 15 s, a search for 12 s returns 1. A time past the last entry returns Count.
            int found = TimeHistory.BinarySearch(searchTarget, comparer);
            if (found < 0)
            {
                // didn't find an exact match, use the coordinates as returned.
                found = ~found;
            }

            return found;
        }
    }
}
