/*
 * Computes the combined Ldn and Lden levels and their per-period parts from the energy sums and
 * times kept in DailyNoise, using the period boundaries and penalties in MeasSettings. It also
 * holds the Ln percentile labels, builds a JSON table of per-interval measurement history, and
 * turns the settings objects into JSON. The history table keeps its headers, cell formats and last
 * result in the fields _intervalHeaders, _cellFormat and _measHistJson. When Ln history is
 * available, SetLnPercentiles must run before the table is first built, because the Ln headers
 * read LnPercentiles.
 */
using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using ReactiveUI;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Forms a time-weighted average of the day and night mean energies, with the night part
        /// scaled by the night penalty, then turns that average into decibels. It returns
        /// LDConstants.InvalidVal when the average is not positive.
        /// </summary>
        public float GetLdn()
        {
            float retVal = LDConstants.InvalidVal;
            float dnl = LDConstants.InvalidVal;
            float period = 0.0f;
            float day = 0.0f;
            float total = 0.0f;
            int nightT = 0;

            // Turns the penalty in dB into an energy factor: a NightPenalty of 10 gives 10^(10/10)
            // = 10, and 5 gives about 3.16.
            total = (float)Math.Pow(10, MeasSettings.NightPenalty / 10.0f);
            // Night length is the day length minus the DayTime-to-NightTime span. With an
            // 86400-second day, DayTime 25200 and NightTime 79200, this gives 86400 - 54000 =
            // 32400 seconds. A day is added back only when the span is longer than a whole day.
            nightT = LDConstants.SecondsPerDay - (MeasSettings.NightTime - MeasSettings.DayTime);
            if (nightT < 0)
            {
                nightT += LDConstants.SecondsPerDay;
            }

            // Each part is added only when its time count is nonzero, so an empty period adds
            // neither weight nor energy. Ldn_Day / T_Ldn_Day is that period's mean, and it is
            // weighted by the period's length in seconds.
            if (DailyNoise.T_Ldn_Day != 0.0f)
            {
                period = (LDConstants.SecondsPerDay - nightT);
                day = DailyNoise.Ldn_Day / DailyNoise.T_Ldn_Day * period;
            }

            // Period is increased here rather than set, so it ends as the sum of the lengths of
            // the periods that actually had data.
            if (DailyNoise.T_Ldn_Night != 0.0f)
            {
                period += nightT;
                day += (float)total * DailyNoise.Ldn_Night / DailyNoise.T_Ldn_Night * nightT;
            }

            // If neither time count is nonzero, day and period both stay 0. The result is then 0
            // or NaN, and both fail the dnl > 0 test below.
            dnl = day * _invertSampleRate / period;

            if (dnl > 0.0f)
            {
                retVal = SlmConvert.ToDecibels(dnl, true);
            }

            return retVal;
        }

        /// <summary>
        /// Unlike the combined methods, the per-period getters need a strictly positive time count,
        /// so a negative count also returns InvalidVal.
        /// </summary>
        public float GetLdnDay()
        {
            float retVal = LDConstants.InvalidVal;
            if (DailyNoise.T_Ldn_Day > 0.0f)
            {
                retVal = SlmConvert.ToDecibels(DailyNoise.Ldn_Day * _invertSampleRate / DailyNoise.T_Ldn_Day, true);
            }

            return retVal;
        }

        public float GetLdnNight()
        {
            float retVal = LDConstants.InvalidVal;
            if (DailyNoise.T_Ldn_Night > 0.0f)
            {
                retVal = SlmConvert.ToDecibels(DailyNoise.Ldn_Night * _invertSampleRate / DailyNoise.T_Ldn_Night, true);
            }

            return retVal;
        }

        /// <summary>
        /// Works like GetLdn with a third, evening period that has its own penalty factor. The day
        /// period shrinks by both the night and evening lengths.
        /// </summary>
        public float GetLden()
        {
            float retVal = LDConstants.InvalidVal;
            float dnl = LDConstants.InvalidVal;
            float period = 0.0f;
            float day = 0.0f;
            float totalNight = 0.0f;
            float totalEve = 0.0f;
            int nightT = 0;
            int eveT = 0;

            totalNight = (float)Math.Pow(10, MeasSettings.NightPenalty / 10.0f);
            totalEve = (float)Math.Pow(10, MeasSettings.EveningPenalty / 10.0f);
            nightT = LDConstants.SecondsPerDay - (MeasSettings.NightTime - MeasSettings.DayTime);
            // Evening runs from EveningTime to NightTime. With EveningTime 68400 and NightTime
            // 79200 this gives 10800 seconds, and a day is added if the difference is negative.
            eveT = MeasSettings.NightTime - MeasSettings.EveningTime;
            if (nightT < 0)
            {
                nightT += LDConstants.SecondsPerDay;
            }

            if (eveT < 0)
            {
                eveT += LDConstants.SecondsPerDay;
            }

            // If night and evening together would be longer than a day, the evening is dropped.
            // Its length becomes 0, so it adds neither weight nor time.
            if ((nightT + eveT) > LDConstants.SecondsPerDay)
            {
                eveT = 0;
            }

            if (DailyNoise.T_Lden_Day != 0.0f)
            {
                // Continuing the example with nightT 32400 and eveT 10800, the day period is 86400
                // - 43200 = 43200 seconds.
                period = LDConstants.SecondsPerDay - (nightT + eveT);
                day = DailyNoise.Lden_Day / DailyNoise.T_Lden_Day * period;
            }

            if (DailyNoise.T_Lden_Eve != 0.0f)
            {
                period += eveT;
                day += (float)totalEve * DailyNoise.Lden_Eve / DailyNoise.T_Lden_Eve * eveT;
            }

            if (DailyNoise.T_Lden_Night != 0.0f)
            {
                period += nightT;
                day += (float)totalNight * DailyNoise.Lden_Night / DailyNoise.T_Lden_Night * nightT;
            }

            // Period is the sum of only those periods whose time counts were nonzero, as in
            // GetLdn.
            dnl = day * _invertSampleRate / period;

            if (dnl > 0.0f)
            {
                retVal = SlmConvert.ToDecibels(dnl, true);
            }

            return retVal;
        }

        public float GetLdenDay()
        {
            float retVal = LDConstants.InvalidVal;
            if (DailyNoise.T_Lden_Day > 0.0f)
            {
                retVal = SlmConvert.ToDecibels(DailyNoise.Lden_Day * _invertSampleRate / DailyNoise.T_Lden_Day, true);
            }

            return retVal;
        }

        /// <summary>
        /// Evening mean alone, without the evening penalty. Returns InvalidVal when T_Lden_Eve is
        /// not positive.
        /// </summary>
        public float GetLdenEve()
        {
            float retVal = LDConstants.InvalidVal;
            if (DailyNoise.T_Lden_Eve > 0.0f)
            {
                retVal = SlmConvert.ToDecibels(DailyNoise.Lden_Eve * _invertSampleRate / DailyNoise.T_Lden_Eve, true);
            }

            return retVal;
        }

        public float GetLdenNight()
        {
            float retVal = LDConstants.InvalidVal;
            if (DailyNoise.T_Lden_Night > 0.0f)
            {
                retVal = SlmConvert.ToDecibels(DailyNoise.Lden_Night * _invertSampleRate / DailyNoise.T_Lden_Night, true);
            }

            return retVal;
        }

        public float[] LnPercentiles
        {
            get;
            set;
        }

        /// <summary>
        /// Creates the array only when it is null; an existing array is reused whatever its length.
        /// The six percentiles are then copied from MeasSettings.
        /// </summary>
        public void SetLnPercentiles()
        {
            if (LnPercentiles == null)
            {
                LnPercentiles = new float[SpartanConstants.NumLn];
            }

            // Writes six fixed slots, so the array must hold at least six entries. Each value is
            // rounded to one decimal, so 90.04 becomes 90.0.
            LnPercentiles[0] = (float)Math.Round(MeasSettings.LNPerc1, 1);
            LnPercentiles[1] = (float)Math.Round(MeasSettings.LNPerc2, 1);
            LnPercentiles[2] = (float)Math.Round(MeasSettings.LNPerc3, 1);
            LnPercentiles[3] = (float)Math.Round(MeasSettings.LNPerc4, 1);
            LnPercentiles[4] = (float)Math.Round(MeasSettings.LNPerc5, 1);
            LnPercentiles[5] = (float)Math.Round(MeasSettings.LNPerc6, 1);
        }

        /// <summary>
        /// Rebuilds the result only when none is cached or replaceExisting is true. Otherwise it
        /// returns the cached object and ignores first and last. With no measurement history, the
        /// result is an empty JObject. The work is synchronous.
        /// </summary>
        public Task<JObject> GetMeasHistRecordsAsJson(int first = 0, int last = -1, bool replaceExisting = true)
        {
            if (_measHistJson == null || replaceExisting)
            {
                _measHistJson = new JObject();
                if (IsMeasurementHistoryAvailable())
                {
                    // Headers and formats are built once and then reused while _intervalHeaders is
                    // non-null. Later changes to LnPercentiles or the Ln weighting settings
                    // therefore don't reach the headers.
                    if (_intervalHeaders == null)
                    {
                        _intervalHeaders = new JArray { BrireTo.SDK.MimeMex.Properties.Resources.GIDS_recordNum, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_date, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_time, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_runDuration, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_runTime, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_pause };
                        _cellFormat = new JArray { string.Empty, string.Empty, "h:mm:ss", string.Empty, string.Empty, string.Empty };
                        int iWt = 0;
                        int iMode = -1;
                        string detector;
                        string intervalString, formatString = "L<sub>{0}{1}</sub>";
                        // Adds 12 columns per weighting: eq and E, then min, min time, max and max
                        // time for modes 1 and 2, then peak and peak time. The row loop below must
                        // keep this same order.
                        for (iWt = 0; iWt < SpartanConstants.NumWeightings; iWt++)
                        {
                            iMode = -1;
                            detector = "eq";
                            intervalString = SlmLegacy.MakeLWeightDetectorString(iWt, iMode, detector, formatString);
                            _intervalHeaders.Add(intervalString);
                            _cellFormat.Add(string.Empty);
                            detector = "E";
                            intervalString = SlmLegacy.MakeLWeightDetectorString(iWt, iMode, detector, formatString);
                            _intervalHeaders.Add(intervalString);
                            _cellFormat.Add(string.Empty);
                            for (iMode = 1; iMode < 3; iMode++)
                            {
                                detector = "min";
                                intervalString = SlmLegacy.MakeLWeightDetectorString(iWt, iMode, detector, formatString);
                                _intervalHeaders.Add(intervalString);
                                _cellFormat.Add(string.Empty);
                                intervalString = intervalString + " " + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_time;
                                _intervalHeaders.Add(intervalString);
                                _cellFormat.Add("h:mm:ss");
                                detector = "max";
                                intervalString = SlmLegacy.MakeLWeightDetectorString(iWt, iMode, detector, formatString);
                                _intervalHeaders.Add(intervalString);
                                _cellFormat.Add(string.Empty);
                                intervalString = intervalString + " " + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_time;
                                _intervalHeaders.Add(intervalString);
                                _cellFormat.Add("h:mm:ss");
                            }
                            // iMode is 3 here, the value left by the mode loop, and that value is
                            // passed to the peak header.
                            detector = "pk (max)";
                            intervalString = SlmLegacy.MakeLWeightDetectorString(iWt, iMode, detector, formatString);
                            _intervalHeaders.Add(intervalString);
                            _cellFormat.Add(string.Empty);
                            intervalString = intervalString + " " + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_time;
                            _intervalHeaders.Add(intervalString);
                            _cellFormat.Add("h:mm:ss");
                        }
                        // Reads LnPercentiles[i], so the array must already hold NumLn values.
                        if (IsMeasHistLnAvailable())
                        {
                            iWt = (int)MeasSettings.LNFrequencyWeighting;
                            // A linear Ln detector uses mode -1 with the "eq" label. Any other
                            // detector passes its time weighting as the mode, with an empty label.
                            iMode = (DetectorSelect_t.DETECTOR_LINEAR != MeasSettings.LNTimeWeighting) ? (int)MeasSettings.LNTimeWeighting : -1;
                            detector = (DetectorSelect_t.DETECTOR_LINEAR != MeasSettings.LNTimeWeighting) ? string.Empty : "eq";
                            intervalString = SlmLegacy.MakeLWeightDetectorHTML(iWt, iMode, detector);
                            for (int i = 0; i < SpartanConstants.NumLn; i++)
                            {
                                _intervalHeaders.Add(string.Format("{0} <sub>{1:F1}</sub>", intervalString, LnPercentiles[i]));
                                _cellFormat.Add(string.Empty);
                            }
                        }
                        // These two headers get no entry in _cellFormat.
                        _intervalHeaders.Add(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_numOverloads);
                        _intervalHeaders.Add(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_overloadDuration);
                    }
                    _measHistJson["Headers"] = _intervalHeaders;
                    _measHistJson["CellFormat"] = _cellFormat;

                    // first is clamped to 0..Count-1: with 10 intervals, 15 becomes 9. last is
                    // exclusive. Negative means all rows up to Count. Equal to first gives one
                    // row, so first 3, last 3 covers row 3 only. Below first or above Count
                    // becomes Count.
                    first = first < 0 ? 0 : first < Intervals.Count ? first : Intervals.Count - 1;
                    last = last < 0 ? Intervals.Count : last > first && last <= Intervals.Count ? last : last == first && first < Intervals.Count ? first + 1 : Intervals.Count;

                    var data = new JArray();
                    for (int int_count = first; int_count < last; int_count++)
                    {
                        var intHist = Intervals[int_count];
                        // Fixed columns: a 1-based record number, the start date and time from
                        // epoch seconds, the total duration (run plus pause), the run time and the
                        // pause time.
                        JArray measHistJson_Interval = new JArray { string.Format("{0}", int_count + 1), string.Format("{0:yyyy-MM-dd}", LDConstants.Epoch.AddSeconds(intHist.StartTime)), string.Format(" {0:HHH:mm:ss}", LDConstants.Epoch.AddSeconds(intHist.StartTime)), string.Format(" {0:hh\\:mm\\:ss\\.f}", TimeSpan.FromSeconds(intHist.RunTime + intHist.PauseTime)), string.Format(" {0:hh\\:mm\\:ss\\.f}", TimeSpan.FromSeconds(intHist.RunTime)), string.Format(" {0:hh\\:mm\\:ss\\.f}", TimeSpan.FromSeconds(intHist.PauseTime)) };
                        int iWt = 0;
                        int iMode = 0;
                        for (iWt = 0; iWt < SpartanConstants.NumWeightings; iWt++)
                        {
                            // Same order as the header loop: Lweq, SEL, min/max with their times
                            // for modes 1 and 2, then peak and its time. Times are epoch seconds
                            // shown as time of day.
                            measHistJson_Interval.Add(string.Format("{0:F1}", intHist.Lweq[iWt]));
                            measHistJson_Interval.Add(string.Format("{0:F1}", intHist.SEL[iWt]));
                            for (iMode = 1; iMode < 3; iMode++)
                            {
                                measHistJson_Interval.Add(string.Format("{0:F1}", intHist.Min[iWt, iMode]));
                                measHistJson_Interval.Add(string.Format("{0:HH\\:mm\\:ss}", LDConstants.Epoch.AddSeconds(intHist.MinTime[iWt, iMode])));
                                measHistJson_Interval.Add(string.Format("{0:F1}", intHist.Max[iWt, iMode]));
                                measHistJson_Interval.Add(string.Format("{0:HH\\:mm\\:ss}", LDConstants.Epoch.AddSeconds(intHist.MaxTime[iWt, iMode])));

                            }
                            measHistJson_Interval.Add(string.Format("{0:F1}", intHist.Peak[iWt]));
                            measHistJson_Interval.Add(string.Format("{0:HH\\:mm\\:ss}", LDConstants.Epoch.AddSeconds(intHist.PeakTime[iWt])));
                        }
                        if (IsMeasHistLnAvailable())
                        {
                            for (int i = 0; i < SpartanConstants.NumLn; i++)
                            {
                                // Ln values use two decimals, although their headers show the
                                // percentile with one.
                                measHistJson_Interval.Add(string.Format("{0:F2}", intHist.LnValues[i]));
                            }
                        }

                        // The overload count is added as a number, not a formatted string like the
                        // other cells.
                        measHistJson_Interval.Add(intHist.Overloads.slm.count);

                        measHistJson_Interval.Add(string.Format("{0:hh\\:mm\\:ss\\.f}", TimeSpan.FromSeconds(intHist.Overloads.slm.duration)));
                        data.Add(measHistJson_Interval);
                    }

                    _measHistJson["Data"] = data;
                }

            }
            return Task.FromResult(_measHistJson);
        }

        /// <summary>
        /// Fills a new JObject with the measurement, system and report settings under the keys set
        /// by the overload below.
        /// </summary>
        public JObject GetSettingsFromRecord()
        {
            JObject settings = new JObject();
            GetSettingsFromRecord(settings);
            return settings;
        }

        private void GetSettingsFromRecord(JObject settings)
        {
            JsonSerializer serializer = new JsonSerializer();
            // The resolver is built with a predicate that holds when a MeterType value agrees with
            // this record's MeterType on both IsSpartanLxT and Is730. FloatJsonConverter handles
            // the float members.
            serializer.ContractResolver = new CustomContractResolver<SupportedAttribute, MeterType>((t) => t.IsSpartanLxT() == MeterType.IsSpartanLxT() && t.Is730() == MeterType.Is730(), true);
            serializer.Converters.Add(new FloatJsonConverter());
            // The same serializer is used for all three settings objects, so the same member
            // filter and float conversion apply to each.
            settings["MeasProps"] = JObject.FromObject(MeasSettings, serializer);
            settings["SysProps"] = JObject.FromObject(SysSettings, serializer);
            settings["RptProps"] = JObject.FromObject(CustomReportSettings, serializer);
        }
    }
}
