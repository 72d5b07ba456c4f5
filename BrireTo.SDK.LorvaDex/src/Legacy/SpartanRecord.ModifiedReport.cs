/*
 * Turns a measured record into JSON report sections and supplies the formatting and averaging
 * helpers they use. GetModifiedDataJson reads the overall data, the measurement settings and the
 * metric flags, then builds dose, overall, summary and exposure sections under one root object.
 * Dose values go through getQ and the calc helpers, and time values go through the getDateTime and
 * getHHMMSS formatters. The three TWA sample methods update a shared Twa_t accumulator in place,
 * each turning a dB reading into a weighted term under a threshold and an exchange rate. The
 * calibration and preamp members read the pre-calibration and overall data fields.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Returns a root object with one "OverallFile" child. Records whose overall data has
        /// detectors get full dose, level, summary and exposure sections. Records without detectors
        /// get only a placeholder that marks the time history records as "NA".
        /// </summary>
        public JObject GetModifiedDataJson()
        {

            // The meter type decides whether the dose and motion sections are written and whether
            // the any-data section is inserted.
            MeterType meterType = LDConvert.GetMeterTypeFromModel(Model);
            var jo = new JObject();
            var mainObj = new JObject();
            jo["OverallFile"] = mainObj; //this is an MDA file.

            //if we don't have valid overall data, we need to indicate that data is NA, "incomplete record"
            if (ModOverallData.overallData.detectors != null)
            {
                //real record data.
                //type of record
                //meter specific data
                var runtime = (double)ModOverallData.runtime;

                // The dose block is written for 730 meters, or for any meter whose first options
                // bank has the IH flag set.
                if (meterType.Is730() ||
                    Options.FirstOrDefault().HasFlag(OptionsBank0Flags.IH))
                {
                    var dose = new JObject();
                    // Tracks whether any of the four dose setups is enabled, so that an empty dose
                    // object is never attached.
                    var hasDose = false;

                    if (MeasSettings.Dos1Enable == PropOnOff_t.PROP_ON)
                    {
                        // Criterion and shift times are stored in hours and turned into seconds
                        // here, so an 8 h criterion becomes 8 × 3600 = 28800 s.
                        var time1 = MeasSettings.Dos1CriterionTime * LDConstants.SecondsPerHour;
                        var thresh1 = MeasSettings.Dos1CriterionLevel;
                        var proj = MeasSettings.Dos1ShiftTime * LDConstants.SecondsPerHour;
                        // getQ turns the exchange rate setting into the factor used by the TWA and
                        // dose formulas.
                        var lr1 = getQ(MeasSettings.Dos1ExchangeRate);
                        // twa[0] holds the running average for dose 1. Doses 2 to 4 use twa[1] to
                        // twa[3] in the same way.
                        var level1 = ModOverallData.overallData.twa[0].level.ToDecibels(false);
                        var time1Twa = ModOverallData.overallData.twa[0].time;

                        hasDose = true;
                        dose["Dose1Lavg"] = FormatValue(level1, 1, 999) + " dB";
                        dose["Dose1TWA"] = calcTwaX(level1, time1Twa, time1, lr1);
                        dose["Dose1PTWA"] = calcProjTwa(level1, lr1, time1, proj);
                        // LEPd does not use the TWA level. It takes the linear level of the
                        // detector chosen by this dose's frequency weighting, divides it by the
                        // run time to get a mean, converts that to dB and normalizes it over the
                        // TWA time against the criterion time. The projected form below uses the
                        // shift time instead of the TWA time.
                        dose["Dose1LEPd_LEX"] = calcAndFormatLepd((ModOverallData.overallData.detectors[(int)MeasSettings.Dos1FrequencyWeighting].linear.level / ModOverallData.runtime).ToDecibels(false), time1Twa, time1);
                        dose["Dose1PLEPd_PLEX"] = calcAndFormatLepd((ModOverallData.overallData.detectors[(int)MeasSettings.Dos1FrequencyWeighting].linear.level / ModOverallData.runtime).ToDecibels(false), proj, time1);
                        // The dose uses the criterion level as its threshold. The projected dose
                        // extrapolates the same average to the shift time.
                        dose["Dose1DOSE"] = calcDose(level1, time1Twa, time1, lr1, thresh1);
                        dose["Dose1PDOSE"] = calcProjDose(level1, lr1, thresh1, time1, proj);
                    }
                    // Doses 2 to 4 repeat the dose 1 steps with their own settings and
                    // accumulator, and only the key prefix changes.
                    if (MeasSettings.Dos2Enable == PropOnOff_t.PROP_ON)
                    {
                        var time2 = MeasSettings.Dos2CriterionTime * LDConstants.SecondsPerHour;
                        var thresh2 = MeasSettings.Dos2CriterionLevel;
                        var proj = MeasSettings.Dos2ShiftTime * LDConstants.SecondsPerHour;
                        var lr2 = getQ(MeasSettings.Dos2ExchangeRate);
                        var level2 = ModOverallData.overallData.twa[1].level.ToDecibels(false);
                        var time2Twa = ModOverallData.overallData.twa[1].time;

                        hasDose = true;
                        dose["Dose2Lavg"] = FormatValue(level2, 1, 999) + " dB";
                        dose["Dose2TWA"] = calcTwaX(level2, time2Twa, time2, lr2);
                        dose["Dose2PTWA"] = calcProjTwa(level2, lr2, time2, proj);
                        dose["Dose2LEPd_LEX"] = calcAndFormatLepd((ModOverallData.overallData.detectors[(int)MeasSettings.Dos2FrequencyWeighting].linear.level / ModOverallData.runtime).ToDecibels(false), time2Twa, time2);
                        dose["Dose2PLEPd_PLEX"] = calcAndFormatLepd((ModOverallData.overallData.detectors[(int)MeasSettings.Dos2FrequencyWeighting].linear.level / ModOverallData.runtime).ToDecibels(false), proj, time2);
                        dose["Dose2DOSE"] = calcDose(level2, time2Twa, time2, lr2, thresh2);
                        dose["Dose2PDOSE"] = calcProjDose(level2, lr2, thresh2, time2, proj);
                    }
                    if (MeasSettings.Dos3Enable == PropOnOff_t.PROP_ON)
                    {
                        var time3 = MeasSettings.Dos3CriterionTime * LDConstants.SecondsPerHour;
                        var thresh3 = MeasSettings.Dos3CriterionLevel;
                        var proj = MeasSettings.Dos3ShiftTime * LDConstants.SecondsPerHour;
                        var lr3 = getQ(MeasSettings.Dos3ExchangeRate);
                        var level3 = ModOverallData.overallData.twa[2].level.ToDecibels(false);
                        var time3Twa = ModOverallData.overallData.twa[2].time;

                        hasDose = true;
                        dose["Dose3Lavg"] = FormatValue(level3, 1, 999) + " dB";
                        dose["Dose3TWA"] = calcTwaX(level3, time3Twa, time3, lr3);
                        dose["Dose3PTWA"] = calcProjTwa(level3, lr3, time3, proj);
                        dose["Dose3LEPd_LEX"] = calcAndFormatLepd((ModOverallData.overallData.detectors[(int)MeasSettings.Dos3FrequencyWeighting].linear.level / ModOverallData.runtime).ToDecibels(false), time3Twa, time3);
                        dose["Dose3PLEPd_PLEX"] = calcAndFormatLepd((ModOverallData.overallData.detectors[(int)MeasSettings.Dos3FrequencyWeighting].linear.level / ModOverallData.runtime).ToDecibels(false), proj, time3);
                        dose["Dose3DOSE"] = calcDose(level3, time3Twa, time3, lr3, thresh3);
                        dose["Dose3PDOSE"] = calcProjDose(level3, lr3, thresh3, time3, proj);
                    }
                    if (MeasSettings.Dos4Enable == PropOnOff_t.PROP_ON)
                    {
                        var time4 = MeasSettings.Dos4CriterionTime * LDConstants.SecondsPerHour;
                        var thresh4 = MeasSettings.Dos4CriterionLevel;
                        var proj = MeasSettings.Dos4ShiftTime * LDConstants.SecondsPerHour;
                        var lr4 = getQ(MeasSettings.Dos4ExchangeRate);
                        var level4 = ModOverallData.overallData.twa[3].level.ToDecibels(false);
                        var time4Twa = ModOverallData.overallData.twa[3].time;

                        hasDose = true;
                        dose["Dose4Lavg"] = FormatValue(level4, 1, 999) + " dB";
                        dose["Dose4TWA"] = calcTwaX(level4, time4Twa, time4, lr4);
                        dose["Dose4PTWA"] = calcProjTwa(level4, lr4, time4, proj);
                        dose["Dose4LEPd_LEX"] = calcAndFormatLepd((ModOverallData.overallData.detectors[(int)MeasSettings.Dos4FrequencyWeighting].linear.level / ModOverallData.runtime).ToDecibels(false), time4Twa, time4);
                        dose["Dose4PLEPd_PLEX"] = calcAndFormatLepd((ModOverallData.overallData.detectors[(int)MeasSettings.Dos4FrequencyWeighting].linear.level / ModOverallData.runtime).ToDecibels(false), proj, time4);
                        dose["Dose4DOSE"] = calcDose(level4, time4Twa, time4, lr4, thresh4);
                        dose["Dose4PDOSE"] = calcProjDose(level4, lr4, thresh4, time4, proj);
                    }
                    // Attached only when at least one dose setup wrote values.
                    if (hasDose)
                    {
                        mainObj["dose"] = dose;
                    }
                }

                //create JSON object for getting values we will need for both 730 and LDL
                var overallData = new JObject();
                // overallData is linked into mainObj before it is filled. Later writes appear in
                // the output without being attached again.
                mainObj["overallData"] = overallData;
                // Detector 0 feeds the LA keys, detector 1 the LC keys and detector 2 the LZ keys.
                // overallTdhl is reassigned between these groups.
                var overallTdhl = ModOverallData.overallData.detectors[0];

                //this is the same for all meter types.
                overallData["StartTime"] = getDateTime(ModOverallData.overallData.startTime);
                overallData["StopTime"] = getDateTime(ModOverallData.overallData.stopTime);
                overallData["RunTime"] = getHHMMSS(ModOverallData.runtime);

                if (meterType.Is730())
                {
                    // The float cast makes the division fractional. For example, 1800 motion
                    // counts over a 3600 s run gives 50, written as "50%".
                    var motionPercent = Math.Round((float)ModOverallData.overallData.overallMotionCount * 100 / ModOverallData.runtime, 1);
                    overallData["MotionPerc"] = motionPercent + "%";
                }
                double runTime = ModOverallData.runtime;
                // The equivalent level is the accumulated linear level divided by the run time,
                // which gives the mean before it is converted to dB.
                var laeq = overallTdhl.linear.level / (float)runTime;
                var laeqdb = laeq.ToDecibels(true);
                overallData["LAeq"] = FormatValue(laeqdb, 1, 999) + " dB";

                // Each insert is given a flag from the record's metric flag set, the value and
                // time key names, and the detector channel to read.
                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LApk, "LApk", "TApk", ref overallTdhl.peak, overallData);
                this.InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmin, "LASmin", "TASmin", ref overallTdhl.slow, overallData);
                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAs, "LASmax", "TASmax", ref overallTdhl.slow, overallData);
                this.InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmin, "LAFmin", "TAFmin", ref overallTdhl.fast, overallData);
                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAf, "LAFmax", "TAFmax", ref overallTdhl.fast, overallData);
                this.InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImin, "LAImin", "TAImin", ref overallTdhl.impulse, overallData);
                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImax, "LAImax", "TAImax", ref overallTdhl.impulse, overallData);

                overallTdhl = ModOverallData.overallData.detectors[1];
                var lceq = overallTdhl.linear.level / (float)runTime;
                var lceqdb = lceq.ToDecibels(true);
                overallData["LCeq"] = FormatValue(lceqdb, 1, 999) + " dB";

                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.Cpk, "LCpk", "TCpk", ref overallTdhl.peak, overallData);
                this.InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmin, "LCSmin", "TCSmin", ref overallTdhl.slow, overallData);
                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmax, "LCSmax", "TCSmax", ref overallTdhl.slow, overallData);
                this.InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmin, "LCFmin", "TCFmin", ref overallTdhl.fast, overallData);
                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmax, "LCFmax", "TCFmax", ref overallTdhl.fast, overallData);
                this.InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImin, "LCImin", "TCImin", ref overallTdhl.impulse, overallData);
                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImax, "LCImax", "TCImax", ref overallTdhl.impulse, overallData);

                overallTdhl = ModOverallData.overallData.detectors[2];
                var lZeq = overallTdhl.linear.level / (float)runTime;
                var lZeqdb = lZeq.ToDecibels(true);
                overallData["LZeq"] = FormatValue(lZeqdb, 1, 999) + " dB";

                this.InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.Zpk, "LZpk", "TZpk", ref overallTdhl.peak, overallData);
                // The Z-weighted slow, fast and impulse entries take their flags from the second
                // flag bank, while Z peak still uses the first.
                this.InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmin, "LZSmin", "TZSmin", ref overallTdhl.slow, overallData);
                this.InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmax, "LZSmax", "TZSmax", ref overallTdhl.slow, overallData);
                this.InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmin, "LZFmin", "TZFmin", ref overallTdhl.fast, overallData);
                this.InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmax, "LZFmax", "TZFmax", ref overallTdhl.fast, overallData);
                this.InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImin, "LZImin", "TZImin", ref overallTdhl.impulse, overallData);
                this.InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImax, "LZImax", "TZImax", ref overallTdhl.impulse, overallData);

                // The meter type is looked up from the model again here rather than reusing
                // meterType.
                var is730 = LDConvert.GetMeterTypeFromModel(Model).Is730();
                if (!is730)
                {
                    // The any-data section is added only for meters that are not 730 models.
                    InsertAnyDataSection(mainObj, overallData);
                }

                var summary = new JObject();
                mainObj["summary"] = summary;

                // The summary is built from the same overall data and the runtime double taken at
                // the start of the valid branch.
                BuildOverallSummary(is730, summary, ModOverallData.overallData, runtime);

                // This sound exposure term uses the detector chosen by the main frequency
                // weighting setting, not a fixed detector.
                var ae = ModOverallData.overallData.detectors[(int)MeasSettings.FrequencyWeighting].linear.level / (float)ModOverallData.runtime;
                var aedb = ae.ToDecibels(false);

                // SEL adds the run time, converted by the same dB conversion, to the mean level. A
                // run time of zero or less gives "---".
                overallData["SEL"] = runTime > 0 ? Math.Round(aedb + ((float)runTime).ToDecibels(false), 1).ToString("0.0") + " dB" : "---";

                // Exposure is the mean scaled by the reference constant and multiplied by a
                // duration. The 8 h and 40 h forms use fixed durations in place of the run time.
                // For example, a scaled mean of 0.5 over a 7200 s run gives "3600.0 Pa²s" and "1.0
                // Pa²h".
                overallData["E (Pa2s)"] = runTime > 0 ? Math.Round(ae * LDConstants.TwentyMicroPaSquared * runTime, 1).ToString("0.0") + " Pa²s" : "---";
                overallData["E8 (Pa2s)"] = runTime > 0 ? Math.Round(ae * LDConstants.TwentyMicroPaSquared * LDConstants.SecondsPer8Hours, 1).ToString("0.0") + " Pa²s" : "---";
                overallData["E40 (Pa2s)"] = runTime > 0 ? Math.Round(ae * LDConstants.TwentyMicroPaSquared * LDConstants.SecondsPer40Hours, 1).ToString("0.0") + " Pa²s" : "---";
                overallData["E (Pa2h)"] = runTime > 0 ? Math.Round(ae * LDConstants.TwentyMicroPaSquared * runTime / LDConstants.SecondsPerHour, 1).ToString("0.0") + " Pa²h" : "---";
                overallData["E8 (Pa2h)"] = runTime > 0 ? Math.Round(ae * LDConstants.TwentyMicroPaSquared * (LDConstants.SecondsPer8Hours / LDConstants.SecondsPerHour), 1).ToString("0.0") + " Pa²h" : "---";
                overallData["E40 (Pa2h)"] = runTime > 0 ? Math.Round(ae * LDConstants.TwentyMicroPaSquared * (LDConstants.SecondsPer40Hours / LDConstants.SecondsPerHour), 1).ToString("0.0") + " Pa²h" : "---";

                var exp = new JObject();
                // The exposure section reuses the values already stored in overallData, so it has
                // to be built after them.
                mainObj["Exposure"] = exp;

                var weighting = MeasSettings.FrequencyWeighting.GetDisplayString(true, DisplayStringType.DisplayString); //not localized intentionally

                // Keys carry HTML span and sub markup so the weighting shows as a subscript. The 8
                // h and 40 h entries append the duration inside the subscript.
                exp["<span>SEL</span><sub>" + weighting + "</sub>"] = overallData["SEL"];
                exp["<span>E</span><sub>" + weighting + "</sub><span> (Pa²s)</span>"] = overallData["E (Pa2s)"];
                exp["<span>E</span><sub>" + weighting + ",8 h</sub><span> (Pa²s)</span>"] = overallData["E8 (Pa2s)"];
                exp["<span>E</span><sub>" + weighting + ",40 h</sub><span> (Pa²s)</span>"] = overallData["E40 (Pa2s)"];
                exp["<span>E</span><sub>" + weighting + "</sub><span> (Pa²h)</span>"] = overallData["E (Pa2h)"];
                exp["<span>E</span><sub>" + weighting + ",8 h</sub><span> (Pa²h)</span>"] = overallData["E8 (Pa2h)"];
                exp["<span>E</span><sub>" + weighting + ",40 h</sub><span> (Pa²h)</span>"] = overallData["E40 (Pa2h)"];

                return jo;
            }

            //else create a sets and records section with just "NA"
            {
                // Reached only when the detectors are null, because the valid branch returns
                // before this point.
                var setsandRecords = new JObject();
                mainObj["ModOverallData"] = setsandRecords;
                setsandRecords["TimeHistRecords"] = "NA";

                return jo;
            }
        }

        public override string GetMicrophoneInfo()
        {
            //format microphone
            return SysSettings.MicModel;
        }

        public override void SetPreampName()
        {
            // The preamp type comes from OverallData, not ModOverallData, and both the raw type
            // and the resolved name are stored.
            var preamp = SlmLegacy.GetPreampName(LDConvert.GetMeterTypeFromModel(Model), OverallData.preampType, false);
            NFPreampType = OverallData.preampType;
            PreampName = preamp;
        }

        public override Calibration GetPreCalData(bool skipSessionLog = false)
        {
            // The scale is 10 to the power of minus the sensitivity over 20, so a sensitivity of
            // 20 gives a scale of 0.1. The session log flag is always set to false.
            var calibration = new Calibration
            {
                CalibrationType = CalibrationType.Normal,
                CalibrationDate = PreCal.date,
                SessionLog = false,
                CalibrationOffset = PreCal.deviation,
                CalibrationScale = (float)Math.Pow(10, -(PreCal.sensitivity / 20)),
                CalibrationLevel = PreCal.cal_level,
                Deviation = PreCal.deviation
            };
            return calibration;
        }

        public string getDateTime(uint t)
        {
            // Receives a uint time value and passes the date-time pattern to getDateTimeFormatted.
            return getDateTimeFormatted(t, "yyyy-MM-dd HH:mm:ss");
        }

        public string getDate(uint t)
        {
            return getDateTimeFormatted(t, "yyyy-MM-dd");
        }

        public string getAutoStoreInterval(ContModeInterval_t t)
        {
            return t.GetLocalizedDisplayString();
        }

        public string getHHMMSS(uint t)
        {
            var span = TimeSpan.FromSeconds(t);
            // Hours come from TotalHours, so runs over a day are not wrapped. For example, 90061 s
            // gives "25:01:01".
            return string.Format("{0:00}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
        }

        public string getHHMMSS(double t)
        {
            var span = TimeSpan.FromSeconds(t);
            // This overload adds milliseconds after a dot. For example, 1.25 s gives
            // "00:00:01.250".
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", (int)span.TotalHours, span.Minutes, span.Seconds, span.Milliseconds);
        }

        public string getHours(uint t)
        {
            var span = TimeSpan.FromSeconds(t);
            // For example, 5400 s gives "1.5 Hours".
            return string.Format("{0:0.0} Hours", span.TotalHours);
        }

        public float getQ(ExchangeRateId_t ExchangeRateId)
        {
            // The 4, 5 and 6 dB rates map to their own factors. The offset entry and any unlisted
            // value fall back to 10.
            return ExchangeRateId switch
            {
                ExchangeRateId_t.offset => 10.0f,
                ExchangeRateId_t.dose_ex_rate_4dB => 13.2877f,
                ExchangeRateId_t.dose_ex_rate_5dB => 16.60964f,
                ExchangeRateId_t.dose_ex_rate_6dB => 20.0f,
                _ => 10.0f
            };
        }

        public void removeTwaSample(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate)
        {
            // The reading is in dB and is turned into a linear squared value, so it can be
            // compared with the threshold and averaged.
            var Sample = In.ToLinearSquared();

            float signalExchange;
            // The exponent depends on the exchange rate, with 3 giving 1 and 6 giving 0.5. Any
            // rate not listed is treated like 3.
            switch (ExchangeRate)
            {
                case 3:
                    signalExchange = 1.0f;
                    break;
                case 4:
                    signalExchange = 0.752575f;
                    break;
                case 5:
                    signalExchange = 0.602060f;
                    break;
                case 6:
                    signalExchange = 0.5f;
                    break;
                default:
                    signalExchange = 1;
                    break;
            }
            if (Threshold > 0.0f)
            {
                // This converts the dB threshold to a linear power ratio, 10^(T/10). A threshold
                // of zero or less is left unchanged.
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }

            // Undoes one second of the running average. It raises the mean back to the exchange
            // power, multiplies by the count of seconds to get the sum, subtracts this sample's
            // term when it reached the threshold, divides by the seconds that remain, and takes
            // the root again.
            var PreviousAValue = Math.Exp(Math.Log(pTwa.level) * signalExchange) * pTwa.time;
            if (Sample >= Threshold)
            {
                PreviousAValue = PreviousAValue - Math.Exp(signalExchange * Math.Log(Sample));
            }
            // The divisor uses the time before it is decremented, so the decrement has to come
            // after both level updates.
            pTwa.level = (float)(PreviousAValue / (pTwa.time - 1));
            pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / signalExchange);
            //level is now averaged linear
            pTwa.time--;
        }

        /// <summary>
        /// Adds one second to the running average in place. For example, with an exponent of 1, a
        /// threshold of 0, a level of 2 and a time of 3, the sum is 6. A sample of 4 makes it 10,
        /// so the level becomes 10 / 4 = 2.5 and the time becomes 4.
        /// </summary>
        public void addTwaSample(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate)
        {
            var Sample = In.ToLinearSquared();

            float signalExchange;
            switch (ExchangeRate)
            {
                case 3:
                    signalExchange = 1.0f;
                    break;
                case 4:
                    signalExchange = 0.752575f;
                    break;
                case 5:
                    signalExchange = 0.602060f;
                    break;
                case 6:
                    signalExchange = 0.5f;
                    break;
                default:
                    signalExchange = 1;
                    break;
            }
            if (Threshold > 0.0f)
            {
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }

            // Mirror of removeTwaSample. The sum is rebuilt from the mean and the time, this
            // sample's term is added, and the result is divided by the time including this
            // second. A sample below the threshold adds nothing, but it still counts as time,
            // which lowers the average.
            var PreviousAValue = Math.Exp(Math.Log(pTwa.level) * signalExchange) * pTwa.time;
            if (Sample >= Threshold)
            {
                PreviousAValue = PreviousAValue + Math.Exp(signalExchange * Math.Log(Sample));
            }
            // The time + 1 divisor counts this second before pTwa.time is incremented.
            pTwa.level = (float)(PreviousAValue / (pTwa.time + 1));
            pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / signalExchange);
            //level is now averaged linear
            pTwa.time++;
        }

        /// <summary>
        /// Unlike addTwaSample, the weighted sum is kept between calls in the dose and dosefract
        /// counters rather than rebuilt from the level. The level is only an output derived from
        /// the sum.
        /// </summary>
        public void addTwaSampleAccum(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate, float period = 1)
        {
            var Sample = In.ToLinearSquared();

            float signalExchange;
            switch (ExchangeRate)
            {
                case 3:
                    signalExchange = 1.0f;
                    break;
                case 4:
                    signalExchange = 0.752575f;
                    break;
                case 5:
                    signalExchange = 0.602060f;
                    break;
                case 6:
                    signalExchange = 0.5f;
                    break;
                default:
                    signalExchange = 1;
                    break;
            }
            if (Threshold > 0.0f)
            {
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }

            // The update count grows by the updates per second times the period, truncated to an
            // integer. The time grows by the period before the level is divided by it.
            pTwa.count += (int)(SpartanConstants.OverallUpdatesPerSec * period);
            pTwa.time += period;

            if (Sample >= Threshold)
            {
                // The weighted sample term is scaled by the period and split into 32-bit halves.
                // The low half goes to dosefract and the high half, with the carry out of the
                // low half, goes to dose.
                ulong uCurrVal = (ulong)(Math.Exp(signalExchange * Math.Log(Sample)) * period);
                ulong low = (ulong)pTwa.dosefract + (uint)(uCurrVal);
                pTwa.dosefract = (uint)low;
                // For example, if dosefract is 0xFFFFFFF0 and the term is 0x20, low becomes
                // 0x1_0000_0010. dosefract then keeps 0x10 and dose gains the carry of 1.
                pTwa.dose += (uint)(uCurrVal >> 32) + (uint)(low >> 32);
            }

            // Rebuilds the 64-bit sum as dose × 2^32 + dosefract.
            double fPreviousAValue = (4294967296.0 * (double)pTwa.dose + pTwa.dosefract);

            pTwa.level = (float)(fPreviousAValue / (double)pTwa.time);
            // Takes the root again with the exchange exponent, so the level is a linear average
            // like the one from addTwaSample.
            pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / signalExchange);
        }

        public string calcSel(float spl, float runtime)
        {
            float x = _undefinedValue;
            float sel = _undefinedValue;

            if (runtime > 0)
            {
                // SEL is the level plus 10·log10 of the run time, rounded to one decimal. For
                // example, 80 dB over 100 s gives 100.0 dB.
                x = (float)Math.Round((spl + 10 * Math.Log10(runtime)), 1);
                sel = x;
            }

            // A NaN from the input level, or from the undefined value when the run time is zero or
            // less, is written as the undefined value.
            if (float.IsNaN(x))
            {
                return FormatValue(_undefinedValue, 1, 999) + " dB";
            }
            else
            {
                return FormatValue(sel, 1, 999) + " dB";
            }
        }
    }
}
