using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// The metrics a user may show for a record, by name (the property's display string):
        /// table 0 holds every [DisplayableMetric] property.
        /// </summary>
        public static readonly Dictionary<int, Dictionary<string, Func<SpartanRecord, float>>> MetricLookup =
            new Dictionary<int, Dictionary<string, Func<SpartanRecord, float>>>
            {
                [0] = typeof(SpartanRecord).GetProperties()
                    .Where(p => p.GetCustomAttribute<DisplayableMetricAttribute>() != null)
                    .ToDictionary(p => p.GetDisplayString(), p => (Func<SpartanRecord, float>)(r => (float)p.GetValue(r)))
            };

        // The user fields live in the general block of the metadata, which WriteToFile saves.
        private GeneralInfo GenInfo => (MetaRec ??= new SpartanMetaRecord()).GeneralBlock.GeneralInfo;

        public override string User { get => GenInfo.User; set => GenInfo.User = value; }
        public override string Location { get => GenInfo.Location; set => GenInfo.Location = value; }
        public override string JobDescription { get => GenInfo.JobDescription; set => GenInfo.JobDescription = value; }
        public override string GenInfoNote { get => GenInfo.Note; set => GenInfo.Note = value; }

        public string getDateTimeFormatted(uint t, string format)
        {
            return LDConstants.Epoch.AddSeconds(t).ToString(format, CultureInfo.InvariantCulture);
        }

        // Dose arithmetic. lavg is the exchange-rate average level in dB over time seconds, q the
        // exchange rate factor (exchange rate / log10(2): 10 for 3 dB, 16.61 for 5 dB), and the
        // criterion level and time (seconds) define 100 % dose. A projection assumes lavg goes
        // on for the whole shift.

        /// <summary>
        /// TWA: the level that over the criterion time gives the same dose, lavg + q·log10(time /
        /// criterion time); 90 dB for 4 h at 5 dB against 8 h gives 85 dB.
        /// </summary>
        public string calcTwaX(double lavg, double time, double criterionTime, double q)
        {
            return $"{FormatValue(lavg + q * Math.Log10(time / criterionTime), 1, 999)} dB";
        }

        public string calcProjTwa(double lavg, double q, double criterionTime, double shiftTime)
        {
            return calcTwaX(lavg, shiftTime, criterionTime, q);
        }

        /// <summary>
        /// Dose in %: 100 · time / criterion time · 10^((lavg - criterion level) / q); 90 dB for 4 h
        /// at 5 dB against 90 dB for 8 h gives 50 %.
        /// </summary>
        public float calcDoseFloat(double lavg, double time, double criterionTime, double q, double criterionLevel)
        {
            return (float)(100.0 * time / criterionTime * Math.Pow(10.0, (lavg - criterionLevel) / q));
        }

        public string calcDose(double lavg, double time, double criterionTime, double q, double criterionLevel)
        {
            return $"{FormatValue(calcDoseFloat(lavg, time, criterionTime, q, criterionLevel), 2, 0)}%";
        }

        public string calcProjDose(double lavg, double q, double criterionLevel, double criterionTime, double shiftTime)
        {
            return calcDose(lavg, shiftTime, criterionTime, q, criterionLevel);
        }

        /// <summary>
        /// LEP,d (LEX,8h): the equivalent level leq over time seconds carried to the reference
        /// time, leq + 10·log10(time / reference time); 88 dB for 4 h against 8 h gives 85 dB.
        /// </summary>
        public float calcLepd(double leq, double time, double referenceTime)
        {
            return (float)(leq + 10.0 * Math.Log10(time / referenceTime));
        }

        public string calcAndFormatLepd(double leq, double time, double referenceTime)
        {
            return $"{FormatValue(calcLepd(leq, time, referenceTime), 1, 999)} dB";
        }

        private void InsertMax<T>(T flags, T flag, string levelKey, string timeKey, ref LevelTs_t level, JObject target) where T : struct, Enum
        {
            if (flags.HasFlag(flag))
            {
                target[levelKey] = $"{FormatValue(level.max.ToDecibels(), 1, 999)} dB";
                target[timeKey] = getDateTime(level.tmax);
            }
        }

        /// <summary>
        /// A minimum no sample reached (still infinite) is shown as the invalid level.
        /// </summary>
        private void InsertMin<T>(T flags, T flag, string levelKey, string timeKey, ref LevelTs_t level, JObject target) where T : struct, Enum
        {
            if (flags.HasFlag(flag))
            {
                SanitizeMin(ref level);
                target[levelKey] = $"{FormatValue(level.min.ToDecibels(), 1, 999)} dB";
                target[timeKey] = getDateTime(level.tmin);
            }
        }

        private void InsertAgencySectionIntoJsonSettings(JObject target, IAgencyApprovalInfo info)
        {
            target["Agency"] = new JObject
            {
                ["Agency"] = info.AgencyAcronym,
                ["SealValid"] = info.SealValidString,
                ["FirmwareApproved"] = info.IsFirmwareApproved,
                ["AgencyFirmwareVersion"] = info.AgencyFirmwareVersion,
                ["HardwareVersion"] = info.HardwareVersion,
                ["Model"] = info.FullModelString,
                ["Microphone"] = info.MicrophoneInfo,
                ["Preamp"] = info.PreampName,
                ["SealTime"] = getDateTime(info.Timestamp),
                ["CalTime"] = getDateTime(info.CalDateTime),
                ["CertifiedMicSensitivity"] = $"{FormatValue(info.CertifiedMicSensitivity, 2, 999)} dB",
                ["ActualMicSensitivity"] = $"{FormatValue(info.ActualMicSensitivity, 2, 999)} dB",
            };
        }

        /// <summary>
        /// Rebuilds ModOverallData from the time history rows startRow up to stopRow (exclusive; 0
        /// for the end), leaving out excluded rows and adding each row's edit-band offset to its
        /// levels: the levels, maxima and minima with their times, the four dose channels' TWA,
        /// motion, overloads and the run time (rows times the history period).
        /// </summary>
        public void RecalculateModifiedSection(int startRow, int stopRow)
        {
            startRow = Math.Max(startRow, 0);
            stopRow = stopRow <= 0 || stopRow > TimeHistory.Count ? TimeHistory.Count : stopRow;
            var columns = (MetricMetaMapping ?? new List<X21MetricMeta>()).Where(m => m.IsMetric)
                .GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First().MetricListIndex);
            var ms = MeasSettings;
            var channels = new[]
            {
                (ms.Dos1Enable, ms.Dos1FrequencyWeighting, ms.Dos1ThresholdEnable == PropOnOff_t.PROP_ON ? ms.Dos1ThresholdLevel : 0f, ms.Dos1ExchangeRate),
                (ms.Dos2Enable, ms.Dos2FrequencyWeighting, ms.Dos2ThresholdEnable == PropOnOff_t.PROP_ON ? ms.Dos2ThresholdLevel : 0f, ms.Dos2ExchangeRate),
                (ms.Dos3Enable, ms.Dos3FrequencyWeighting, ms.Dos3ThresholdEnable == PropOnOff_t.PROP_ON ? ms.Dos3ThresholdLevel : 0f, ms.Dos3ExchangeRate),
                (ms.Dos4Enable, ms.Dos4FrequencyWeighting, ms.Dos4ThresholdEnable == PropOnOff_t.PROP_ON ? ms.Dos4ThresholdLevel : 0f, ms.Dos4ExchangeRate),
            };
            var f1 = TimeHistoryMetricFlags;
            var f2 = TimeHistoryMetricFlags_B2;
            var period = GetTimeHistoryPeriod();
            var od = OverallData;
            od.detectors = new DetectorTs_t[3];
            od.twa = new Twa_t[4];
            for (var i = 0; i < od.detectors.Length; i++)
            {
                ResetDetector(ref od.detectors[i]);
            }

            float runtime = 0, motion = 0, overloadDuration = 0;
            uint overloads = 0;
            var inOverload = false;
            for (var row = startRow; row < stopRow; row++)
            {
                var th = TimeHistory[row];
                if (th.exclude)
                {
                    continue;
                }

                float M(MetricId id) => columns.TryGetValue(id, out var i) && i >= 0 && i < th.X21MetricsList.Count
                    ? th.X21MetricsList[i] + th.offset : float.NaN;
                var t = th.Timestamp;
                if (runtime == 0)
                {
                    od.startTime = t;
                }
                od.stopTime = (uint)(t + (double)period);
                runtime += period;
                motion += th.Flags.HasFlag(TimeHistoryFlags.MOTION) ? period : 0;
                if (th.Flags.HasFlag(TimeHistoryFlags.OVERLOAD))
                {
                    overloadDuration += period;
                    overloads += inOverload ? 0u : 1u;
                }
                inOverload = th.Flags.HasFlag(TimeHistoryFlags.OVERLOAD);

                var eq = new[] { M(MetricId.LAeq), M(MetricId.LCeq), M(MetricId.LZeq) };
                ref var a = ref od.detectors[0];
                ref var c = ref od.detectors[1];
                ref var z = ref od.detectors[2];
                if (!float.IsNaN(eq[0])) AccumulateLevel(eq[0], period, f1, TimeHistoryMetricFlags.LAeq, ref a.linear);
                if (!float.IsNaN(eq[1])) AccumulateLevel(eq[1], period, f1, TimeHistoryMetricFlags.LCeq, ref c.linear);
                if (!float.IsNaN(eq[2])) AccumulateLevel(eq[2], period, f1, TimeHistoryMetricFlags.LZeq, ref z.linear);
                FindMax(M(MetricId.LApeak), t, f1, TimeHistoryMetricFlags.LApk, ref a.peak);
                FindMax(M(MetricId.LASmax), t, f1, TimeHistoryMetricFlags.LAs, ref a.slow);
                FindMin(M(MetricId.LASmin), t, f1, TimeHistoryMetricFlags.LASmin, ref a.slow);
                FindMax(M(MetricId.LAFmax), t, f1, TimeHistoryMetricFlags.LAf, ref a.fast);
                FindMin(M(MetricId.LAFmin), t, f1, TimeHistoryMetricFlags.LAFmin, ref a.fast);
                FindMax(M(MetricId.LAImax), t, f1, TimeHistoryMetricFlags.LAImax, ref a.impulse);
                FindMin(M(MetricId.LAImin), t, f1, TimeHistoryMetricFlags.LAImin, ref a.impulse);
                FindMax(M(MetricId.LCpeak), t, f1, TimeHistoryMetricFlags.Cpk, ref c.peak);
                FindMax(M(MetricId.LCSmax), t, f1, TimeHistoryMetricFlags.LCSmax, ref c.slow);
                FindMin(M(MetricId.LCSmin), t, f1, TimeHistoryMetricFlags.LCSmin, ref c.slow);
                FindMax(M(MetricId.LCFmax), t, f1, TimeHistoryMetricFlags.LCFmax, ref c.fast);
                FindMin(M(MetricId.LCFmin), t, f1, TimeHistoryMetricFlags.LCFmin, ref c.fast);
                FindMax(M(MetricId.LCImax), t, f1, TimeHistoryMetricFlags.LCImax, ref c.impulse);
                FindMin(M(MetricId.LCImin), t, f1, TimeHistoryMetricFlags.LCImin, ref c.impulse);
                FindMax(M(MetricId.LZpeak), t, f1, TimeHistoryMetricFlags.Zpk, ref z.peak);
                FindMax(M(MetricId.LZSmax), t, f2, TimeHistoryMetricFlags_B2.LZSmax, ref z.slow);
                FindMin(M(MetricId.LZSmin), t, f2, TimeHistoryMetricFlags_B2.LZSmin, ref z.slow);
                FindMax(M(MetricId.LZFmax), t, f2, TimeHistoryMetricFlags_B2.LZFmax, ref z.fast);
                FindMin(M(MetricId.LZFmin), t, f2, TimeHistoryMetricFlags_B2.LZFmin, ref z.fast);
                FindMax(M(MetricId.LZImax), t, f2, TimeHistoryMetricFlags_B2.LZImax, ref z.impulse);
                FindMin(M(MetricId.LZImin), t, f2, TimeHistoryMetricFlags_B2.LZImin, ref z.impulse);

                // Each enabled dose channel averages its weighting's level with its threshold and
                // exchange rate (3 dB for the first id, then 4, 5 and 6 dB).
                for (var n = 0; n < channels.Length; n++)
                {
                    var (enable, weighting, threshold, rate) = channels[n];
                    var level = eq[(int)weighting];
                    if (enable == PropOnOff_t.PROP_ON && !float.IsNaN(level))
                    {
                        addTwaSampleAccum(level, ref od.twa[n], threshold, (int)rate, period);
                    }
                }
            }

            for (var i = 0; i < od.detectors.Length; i++)
            {
                SanitizeMin(ref od.detectors[i].slow);
                SanitizeMin(ref od.detectors[i].fast);
                SanitizeMin(ref od.detectors[i].impulse);
            }

            od.overallCount = (uint)Math.Round(runtime);
            od.overallMotionCount = (uint)Math.Round(motion);
            od.overloadCount = overloads;
            od.overloadDuration = (uint)Math.Round(overloadDuration);
            ModOverallData = new ModifiedDataSpartan_t { overallData = od, runtime = runtime };
        }
    }
}
