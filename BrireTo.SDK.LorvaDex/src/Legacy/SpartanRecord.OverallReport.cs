/*
 * Builds a JSON report of a sound level meter recording and caches it on the record. The report
 * holds meter identity, settings, dose results, overall levels, exceedances, statistics and
 * octave-band spectra. GetOverallDataJson reads DeviceInfo, SysSettings and MeasSettings along
 * with the measured OverallData, ExcdData, LnData and ObaData. It turns most numbers into display
 * strings through FormatValue and the time helpers. The meter type derived from Model decides
 * which sections appear: the 730 type gets alarm and sound-recording settings, while other meters
 * get markers, community noise, exceedance, statistics, under-range and extra data sections. The
 * result lives in _overallFileJson, so later calls return that same object until the field is set
 * to null or a build fails.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Extension;
using System.Globalization;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Newtonsoft.Json;
using System.Linq.Expressions;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Gets the json.
        /// </summary>
        /// <returns>The json.</returns>
        public virtual JObject GetOverallDataJson()
        {
            // Returns the object from an earlier build as is, so repeated calls share one instance
            // and any change a caller makes to it shows up in later results. The field is set
            // before the sections are filled, so a call that reaches this method again during a
            // build gets the partly filled object.
            if(_overallFileJson != null)
            {
                return _overallFileJson;
            }
            // Exceptions from any building step are caught below, so the method returns rather
            // than throws. If the failure happens in the meter type lookup, before the cached
            // object is created, the value handed back is null.
            try
            {
                // The meter type comes from the Model string. Below, it decides which settings,
                // sections and band ranges are written, and it is also passed to the preamp name
                // lookup.
                MeterType MeterType = Model.GetMeterTypeFromModel();

                // Every later choice between the 730 type and other meters reads this one flag.
                var is730 = MeterType.Is730();

                // The cache is assigned before any section is filled. If a later step throws, the
                // catch below still returns this partly filled object, but clears the cache first.
                _overallFileJson = new JObject();
                // Every section is added under a single OverallFile key, so readers of the result
                // go through _overallFileJson["OverallFile"] to reach any of it.
                var overallFile = new JObject();
                _overallFileJson["OverallFile"] = overallFile;

                // temporary variables for unit conversions and text values
                float valueTemp = 0;
                // dispString is reused for many display values. Each use assigns it before reading
                // it, so no text carries over from one key to the next.
                string dispString = String.Empty;
                var cultureInfo = CultureInfo.CurrentCulture;
                // The report locale is chosen from the current culture's decimal separator alone:
                // a point gives en-US and any other separator gives fr-FR. For example, a culture
                // that writes 3,5 is reported as fr-FR whatever its language.
                string locale = cultureInfo.NumberFormat.NumberDecimalSeparator == "." ? "en-US" : "fr-FR";
                var c = CultureInfo.GetCultureInfo(locale);

                overallFile["locale"] = locale;
                // The meter block starts as Json.NET's serialization of DeviceInfo. The lines
                // below then overwrite several of its keys with display forms and add record-level
                // fields such as User, Location and Notes.
                overallFile["meter"] = JObject.FromObject(DeviceInfo);

                // The full model string comes from a second lookup on Model, the same source the
                // MeterType above came from.
                var model = Model.GetMeterTypeFromModel().GetFullModelString();
                // Any "A" anywhere in the firmware version switches the report to SOLVAVEX
                // branding. That affects both the model string and the manufacturer fallback.
                bool solvavex = DeviceInfo.FWVersion.Contains("A");
                if (solvavex)
                {
                    // string.Replace is case-sensitive and changes every occurrence, so a model
                    // string without that exact word is left as it was.
                    model = model.Replace("Spartan", "SOLVAVEX");
                }
                overallFile["meter"]["Model"] = model;
                overallFile["meter"]["FWVersion"] = DeviceInfo.FWVersion;
                overallFile["meter"]["HWVersion"] = DeviceInfo.HWVersion;
                overallFile["meter"]["SerialNumber"] = DeviceInfo.SerialNumber;
                // The "00.00" format pads to two integer and two decimal digits, so 5.3 becomes
                // "05.30 dB". The decimal separator follows the current culture, not the locale
                // chosen above.
                overallFile["meter"]["Sensitivity"] = $"{DeviceInfo.Sensitivity:00.00} dB";
                // A manufacturer stored on the device is used whenever it is not null or empty.
                // Only then does the name fall back to one picked by the firmware branding flag.
                overallFile["meter"]["Manufacturer"] = !String.IsNullOrEmpty(DeviceInfo.Manufacturer) ? DeviceInfo.Manufacturer :
                    solvavex ? "SOLVAVEX" : "BrireTo";
                overallFile["meter"]["User"] = User;
                overallFile["meter"]["JobDescription"] = JobDescription;
                overallFile["meter"]["Location"] = Location;
                overallFile["meter"]["Notes"] = GenInfoNote;
                overallFile["meter"]["UniqueFileId"] = UniqueFileId;
                // Null option words are replaced by an array of eight zeros, so Options is present
                // as an array whenever the meter block is built.
                overallFile["meter"]["Options"] = JArray.FromObject(DeviceInfo.Options != null
                    ? DeviceInfo.Options
                    : new uint[8]);
                // Issues is written only when the record has at least one, as a single string with
                // one issue per line. Readers must treat the key as optional.
                if (Issues.Any())
                {
                    overallFile["meter"]["Issues"] = string.Join("\n", Issues);
                }
                // GetSettingsFromRecord fills the settings object first. The system and meas keys
                // assigned next replace anything that call may have put under the same names.
                var settings = overallFile["settings"] = new JObject();
                GetSettingsFromRecord(settings as JObject);
                // Values placed in interpolated strings, such as Language, AutoOffTime and
                // Backlight, become text, with enum values giving their names. DecimalChar and
                // CorrSelect become localized or display text, and CalLevel keeps two decimals.
                settings["system"] = new JObject
                {
                    ["UserDefinedName"] = SysSettings.UserDefinedName,
                    ["DeviceDescription"] = DeviceDesc,
                    ["Language"] = $"{SysSettings.Language}",
                    ["DecimalChar"] = SysSettings.DecimalChar == DecimalType.POINT
                        ? Resources.GIDS_decimalPoint
                        : Resources.GIDS_comma,
                    ["AutoOffTime"] = $"{SysSettings.AutoOffTime}",
                    ["CalLevel"] = $"{SysSettings.CalLevel:0.00}",
                    ["Overload"] = NFOverload,
                    ["dBReference"] = SysSettings.dBReference,
                    ["MicModel"] = SysSettings.MicModel,
                    ["MicSerial"] = SysSettings.MicSerial,
                    ["CorrSelect"] = ((RICorrections)SysSettings.CorrSelect).GetDisplayString(true, DisplayStringType.DisplayString),
                    ["PreampType"] = SlmLegacy.GetPreampName(MeterType, OverallData.preampType,false),
                    ["PreampSerial"] = SysSettings.PreampSerial,
                    ["AutoStoreEnable"] = $"{SysSettings.AutoStoreEnable}",
                    ["Backlight"] = $"{SysSettings.Backlight}",
                };
                // Starts the meas block with the four dose channels' enable flags, titles, modes
                // and weightings as enum names. Exchange rates are cast to int first, so an
                // exchange rate whose numeric value is 3 is written as "3 dB" rather than as its
                // enum name.
                settings["meas"] = new JObject
                {

                    ["Dos1Enable"] = MeasSettings.Dos1Enable.ToString(),
                    ["Dos2Enable"] = MeasSettings.Dos2Enable.ToString(),
                    ["Dos3Enable"] = MeasSettings.Dos3Enable.ToString(),
                    ["Dos4Enable"] = MeasSettings.Dos4Enable.ToString(),
                    ["Dos1Title"] = MeasSettings.Dos1Title,
                    ["Dos2Title"] = MeasSettings.Dos2Title,
                    ["Dos3Title"] = MeasSettings.Dos3Title,
                    ["Dos4Title"] = MeasSettings.Dos4Title,
                    ["Dos1Mode"] = MeasSettings.Dos1Mode.ToString(),
                    ["Dos2Mode"] = MeasSettings.Dos2Mode.ToString(),
                    ["Dos3Mode"] = MeasSettings.Dos3Mode.ToString(),
                    ["Dos4Mode"] = MeasSettings.Dos4Mode.ToString(),
                    ["Dos1FrequencyWeighting"] = MeasSettings.Dos1FrequencyWeighting.ToString(),
                    ["Dos2FrequencyWeighting"] = MeasSettings.Dos2FrequencyWeighting.ToString(),
                    ["Dos3FrequencyWeighting"] = MeasSettings.Dos3FrequencyWeighting.ToString(),
                    ["Dos4FrequencyWeighting"] = MeasSettings.Dos4FrequencyWeighting.ToString(),
                    ["Dos1TimeWeighting"] = MeasSettings.Dos1TimeWeighting.ToString(),
                    ["Dos2TimeWeighting"] = MeasSettings.Dos2TimeWeighting.ToString(),
                    ["Dos3TimeWeighting"] = MeasSettings.Dos3TimeWeighting.ToString(),
                    ["Dos4TimeWeighting"] = MeasSettings.Dos4TimeWeighting.ToString(),
                    ["Dos1PeakWeighting"] = MeasSettings.Dos1PeakWeighting.ToString(),
                    ["Dos2PeakWeighting"] = MeasSettings.Dos2PeakWeighting.ToString(),
                    ["Dos3PeakWeighting"] = MeasSettings.Dos3PeakWeighting.ToString(),
                    ["Dos4PeakWeighting"] = MeasSettings.Dos4PeakWeighting.ToString(),
                    ["Dos1ExchangeRate"] = $"{(int)MeasSettings.Dos1ExchangeRate} dB",
                    ["Dos2ExchangeRate"] = $"{(int)MeasSettings.Dos2ExchangeRate} dB",
                    ["Dos3ExchangeRate"] = $"{(int)MeasSettings.Dos3ExchangeRate} dB",
                    ["Dos4ExchangeRate"] = $"{(int)MeasSettings.Dos4ExchangeRate} dB"
                };

                // Each threshold shows the localized off text when its enable flag is PROP_OFF;
                // any other flag value shows the level in dB. valueTemp only carries the float
                // into FormatValue.
                valueTemp = MeasSettings.Dos1ThresholdLevel;
                dispString = MeasSettings.Dos1ThresholdEnable == PropOnOff_t.PROP_OFF ? Resources.GIDS_off : $"{FormatValue(valueTemp, 1, 999)} dB";
                settings["meas"]["Dos1ThresholdLevel"] = dispString;
                valueTemp = MeasSettings.Dos2ThresholdLevel;
                dispString = MeasSettings.Dos2ThresholdEnable == PropOnOff_t.PROP_OFF ? Resources.GIDS_off : $"{FormatValue(valueTemp, 1, 999)} dB";
                settings["meas"]["Dos2ThresholdLevel"] = dispString;
                valueTemp = MeasSettings.Dos3ThresholdLevel;
                dispString = MeasSettings.Dos3ThresholdEnable == PropOnOff_t.PROP_OFF ? Resources.GIDS_off : $"{FormatValue(valueTemp, 1, 999)} dB";
                settings["meas"]["Dos3ThresholdLevel"] = dispString;

                valueTemp = MeasSettings.Dos4ThresholdLevel;
                dispString = MeasSettings.Dos4ThresholdEnable == PropOnOff_t.PROP_OFF ? Resources.GIDS_off : $"{FormatValue(valueTemp, 1, 999)} dB";
                settings["meas"]["Dos4ThresholdLevel"] = dispString;
                // Criterion levels are written for all four channels whether or not the channel or
                // its threshold is enabled.
                valueTemp = MeasSettings.Dos1CriterionLevel;
                dispString = $"{FormatValue(valueTemp, 1, 999)} dB";
                settings["meas"]["Dos1CriterionLevel"] = dispString;
                valueTemp = MeasSettings.Dos2CriterionLevel;
                dispString = $"{FormatValue(valueTemp, 1, 999)} dB";
                settings["meas"]["Dos2CriterionLevel"] = dispString;
                valueTemp = MeasSettings.Dos3CriterionLevel;
                dispString = $"{FormatValue(valueTemp, 1, 999)} dB";
                settings["meas"]["Dos3CriterionLevel"] = dispString;

                valueTemp = MeasSettings.Dos4CriterionLevel;
                dispString = $"{FormatValue(valueTemp, 1, 999)} dB";
                settings["meas"]["Dos4CriterionLevel"] = dispString;
                // Shift times are written as the stored value's default text followed by the
                // localized hours word, without going through FormatValue.
                dispString = $"{MeasSettings.Dos1ShiftTime} {Resources.GIDS_HOURS}";
                settings["meas"]["Dos1ShiftTime"] = dispString;
                dispString = $"{MeasSettings.Dos2ShiftTime} {Resources.GIDS_HOURS}";
                settings["meas"]["Dos2ShiftTime"] = dispString;
                dispString = $"{MeasSettings.Dos3ShiftTime} {Resources.GIDS_HOURS}";
                settings["meas"]["Dos3ShiftTime"] = dispString;
                dispString = $"{MeasSettings.Dos4ShiftTime} {Resources.GIDS_HOURS}";
                settings["meas"]["Dos4ShiftTime"] = dispString;

                // Alarm settings appear only in 730 reports. The unit depends on the alarm's
                // source: a source at or below LevelType.L1 in enum order is shown in dB, and any
                // later source in percent. The alarm's action level and limit level share that
                // unit.
                if (is730)
                {
                    var dispL = MeasSettings.Alarm1Source <= LevelType.L1 ? "dB" : "%";
                    settings["meas"]["Alarm1Enable"] = MeasSettings.Alarm1Enable.ToString();
                    settings["meas"]["Alarm1LEDIndicator"] = MeasSettings.Alarm1LEDIndicator.ToString();
                    settings["meas"]["Alarm1Source"] = MeasSettings.Alarm1Source.ToString();
                    valueTemp = MeasSettings.Alarm1ActionLevel;
                    dispString = $"{FormatValue(valueTemp, 1, 999)} {dispL}";
                    settings["meas"]["Alarm1ActionLevel"] = dispString;
                    valueTemp = MeasSettings.Alarm1LimitLevel;
                    dispString = $"{FormatValue(valueTemp, 1, 999)} {dispL}";
                    settings["meas"]["Alarm1LimitLevel"] = dispString;

                    // Alarm 2 takes its unit from its own source, so the two alarms can show
                    // different units in the same report.
                    dispL = MeasSettings.Alarm2Source <= LevelType.L1 ? "dB" : "%";
                    settings["meas"]["Alarm2Enable"] = MeasSettings.Alarm2Enable.ToString();
                    settings["meas"]["Alarm2LEDIndicator"] = MeasSettings.Alarm2LEDIndicator.ToString();
                    settings["meas"]["Alarm2Source"] = MeasSettings.Alarm2Source.ToString();
                    valueTemp = MeasSettings.Alarm2ActionLevel;
                    dispString = $"{FormatValue(valueTemp, 1, 999)} {dispL}";
                    settings["meas"]["Alarm2ActionLevel"] = dispString;
                    valueTemp = MeasSettings.Alarm2_LimitLevel;
                    dispString = $"{FormatValue(valueTemp, 1, 999)} {dispL}";
                    settings["meas"]["Alarm2LimitLevel"] = dispString;
                }
                // MeasHistInterval changes JSON type with the enable flag. It is a number when
                // history is PROP_ON, and the text PROP_OFF for any other flag value, so readers
                // must accept both.
                if (MeasSettings.MeasHistEnable == PropOnOff_t.PROP_ON)
                {
                    // Whatever type the interval setting has, it is cast to uint, so it is stored
                    // as an unsigned number rather than a name.
                    var interval = (uint)MeasSettings.MeasHistInterval;
                    settings["meas"]["MeasHistInterval"] = interval;
                }
                else
                {
                    settings["meas"]["MeasHistInterval"] = PropOnOff_t.PROP_OFF.ToString();
                }
                // OBAEnableEnum keeps the raw numeric setting for every meter type. OBAEnable
                // below holds a readable form that differs by type.
                settings["meas"]["OBAEnableEnum"] = (int)MeasSettings.OBAEnable;
                if (is730)
                {
                    // On the 730 the octave setting is reinterpreted by its number as an on/off
                    // enum, so its text is the PropOnOff_t name for that same numeric value.
                    settings["meas"]["OBAEnable"] = ((PropOnOff_t)MeasSettings.OBAEnable).ToString();
                }
                else
                {
                    // On other meters PROP_11 maps to the full octave text and PROP_13 to the
                    // third octave text. Every other value, including PROP_0, reads as PROP_OFF.
                    settings["meas"]["OBAEnable"] = MeasSettings.OBAEnable == PropObaSetting_t.PROP_11
                        ? Resources.GIDS_fullOctave : MeasSettings.OBAEnable == PropObaSetting_t.PROP_13
                            ? Resources.GIDS_thirdOctave : PropOnOff_t.PROP_OFF.ToString();
                }
                settings["meas"]["OBAFrequencyWeighting"] = MeasSettings.OBAFreqWeight.ToString();
                settings["meas"]["OBATimeWeight"] = MeasSettings.OBATimeWeight.ToString();
                settings["meas"]["TimeHistoryEnable"] = MeasSettings.TimeHistoryEnable.ToString();
                // The time history period is written as text produced by GetDurationPeriod rather
                // than as the raw setting.
                settings["meas"]["TimeHistoryPeriod"] = GetDurationPeriod(MeasSettings.TimeHistoryPeriod);
                // The time history octave and min/max options apply only to non-730 meters. The
                // octave option uses localized on/off text instead of the enum name.
                if (!is730)
                {
                    settings["meas"]["TimeHistOBAEnable"] = MeasSettings.TimeHistOBAEnable == PropOnOff_t.PROP_ON
                        ? Resources.GIDS_on : Resources.GIDS_off;
                    settings["meas"]["TimeHistMinMax"] = MeasSettings.TimeHistMinMax.ToString();
                }
                // Sound recording settings are 730-only. The trigger source is stored as its raw
                // value, the trigger level in dB and the minimum interval in seconds.
                if (is730)
                {
                    settings["meas"]["EventSoundRecEnable"] = MeasSettings.EventSoundRecEnable.ToString();
                    settings["meas"]["SoundRecTrigSrc"] = MeasSettings.SoundRecTrigSrc;
                    settings["meas"]["SoundRecTrigLvl"] = $"{FormatValue(MeasSettings.SoundRecTrigLvl, 1, 999)} dB";
                    settings["meas"]["SoundRecMinInterval"] = $"{MeasSettings.SoundRecMinInterval} s";
                }
                // Keys with empty string values, such as this one, carry no data. Each sits just
                // before a group of related keys, and Json.NET keeps insertion order when the
                // object is written.
                settings["meas"]["ExceedanceSettings"] = "";

                settings["meas"]["FrequencyWeighting"] = MeasSettings.FrequencyWeighting.ToString();
                settings["meas"]["TimeWeighting"] = MeasSettings.TimeWeighting.ToString();
                settings["meas"]["PeakWeighting"] = MeasSettings.PeakWeighting.ToString();
                // The exceedance thresholds are two SPL levels and three peak levels. The same
                // five values reappear in the exceedance text further down, rounded there with
                // Math.Round instead of FormatValue.
                settings["meas"]["SPL1"] = $"{FormatValue(MeasSettings.SPL1, 1, 999)} dB";
                settings["meas"]["SPL2"] = $"{FormatValue(MeasSettings.SPL2, 1, 999)} dB";
                settings["meas"]["Peak1"] = $"{FormatValue(MeasSettings.Peak1, 1, 999)} dB";
                settings["meas"]["Peak2"] = $"{FormatValue(MeasSettings.Peak2, 1, 999)} dB";
                settings["meas"]["Peak3"] = $"{FormatValue(MeasSettings.Peak3, 1, 999)} dB";

                settings["meas"]["TimerSettings"] = "";
                // The continuous-mode interval, the timer dates and the timer times go through the
                // getAutoStoreInterval, getDate and getHHMMSS helpers. The enable and merge flags
                // use localized display strings.
                settings["meas"]["AutoStoreInterval"] = getAutoStoreInterval(MeasSettings.ContModeInterval);
                settings["meas"]["TimerMode"] = MeasSettings.TimerMode.ToString();
                settings["meas"]["TimerStartDate"] = getDate(MeasSettings.TimerStartDate);
                settings["meas"]["TimerStopDate"] = getDate(MeasSettings.TimerStopDate);
                settings["meas"]["Timer1StartTime"] = getHHMMSS(MeasSettings.Timer1StartTime);
                settings["meas"]["Timer1StopTime"] = getHHMMSS(MeasSettings.Timer1StopTime);
                settings["meas"]["Timer2Enable"] = MeasSettings.Timer2Enable.GetLocalizedDisplayString(true, DisplayStringType.DisplayString);
                settings["meas"]["Timer2StartTime"] = getHHMMSS(MeasSettings.Timer2StartTime);
                settings["meas"]["Timer2StopTime"] = getHHMMSS(MeasSettings.Timer2StopTime);
                settings["meas"]["Timer3Enable"] = MeasSettings.Timer3Enable.GetLocalizedDisplayString(true, DisplayStringType.DisplayString);
                settings["meas"]["Timer3StartTime"] = getHHMMSS(MeasSettings.Timer3StartTime);
                settings["meas"]["Timer3StopTime"] = getHHMMSS(MeasSettings.Timer3StopTime);

                settings["meas"]["TimedStopDuration"] = getHHMMSS(MeasSettings.TimedStopDuration);
                settings["meas"]["DailyTimerMerge"] = MeasSettings.DailyTimerMerge.GetLocalizedDisplayString(true, DisplayStringType.DisplayString);
                // LN, community noise and marker settings are written for non-730 meters only.
                if (!is730)
                {
                    // The percentile list is filled on demand before its first use here. Both the
                    // LN keys below and the statistics text later index it from 0 to NumLn - 1, so
                    // it must hold at least NumLn entries.
                    if (LnPercentiles == null)
                    {
                        SetLnPercentiles();
                    }

                    settings["meas"]["LNs"] = "";
                    settings["meas"]["LNEnable"] = MeasSettings.LNEnable.ToString();
                    settings["meas"]["LNFrequencyWeighting"] = MeasSettings.LNFrequencyWeighting.ToString();
                    settings["meas"]["LNTimeWeighting"] = MeasSettings.LNTimeWeighting.ToString();
                    // Keys are numbered from 1 while the list index starts at 0, so
                    // LnPercentiles[0] is written as LN1.
                    for (var i = 0; i < SpartanConstants.NumLn; i++)
                    {
                        var str = $"LN{i + 1}";
                        settings["meas"][str] = FormatValue(LnPercentiles[i], 1, 999);
                    }

                    // Period start times and penalties are written only when
                    // IsCommunityNoiseAvailable returns true. The same check gates the computed
                    // community levels later.
                    if (IsCommunityNoiseAvailable())
                    {
                        settings["meas"]["Community"] = "";
                        settings["meas"]["DayTime"] = getHHMMSS(MeasSettings.DayTime);
                        settings["meas"]["EveningTime"] = getHHMMSS(MeasSettings.EveningTime);
                        settings["meas"]["NightTime"] = getHHMMSS(MeasSettings.NightTime);
                        settings["meas"]["EveningPenalty"] = MeasSettings.EveningPenalty;
                        settings["meas"]["NightPenalty"] = MeasSettings.NightPenalty;
                    }
                    settings["meas"]["Markers"] = "";
                    settings["meas"]["Marker1"] = MeasSettings.Marker1;
                    settings["meas"]["Marker2"] = MeasSettings.Marker2;
                    settings["meas"]["Marker3"] = MeasSettings.Marker3;
                    settings["meas"]["Marker4"] = MeasSettings.Marker4;
                    settings["meas"]["Marker5"] = MeasSettings.Marker5;
                    settings["meas"]["Marker6"] = MeasSettings.Marker6;
                    settings["meas"]["Marker7"] = MeasSettings.Marker7;
                    settings["meas"]["Marker8"] = MeasSettings.Marker8;
                    settings["meas"]["Marker9"] = MeasSettings.Marker9;
                    settings["meas"]["Marker10"] = MeasSettings.Marker10;
                }
                // When the record carries agency details, they are inserted twice: once into
                // settings and once at the top level of the report. Without AgencyInfo neither
                // copy appears.
                if (AgencyInfo != null)
                {
                    InsertAgencySectionIntoJsonSettings(settings as JObject, AgencyInfo);
                    InsertAgencySectionIntoJsonSettings(overallFile, AgencyInfo);
                }

                // The summary object is attached before the detector check, so a record without
                // detector data still has an empty summary key.
                var summary = new JObject();
                overallFile["summary"] = summary;

                // Everything from the summary through the spectra depends on detector data.
                // Without it, the report gets only the empty summary and an overallData section
                // marked NA.
                if (OverallData.detectors != null)
                {
                    // runTime serves three purposes. It is the divisor that turns accumulated
                    // linear energy into an average, the duration used for SEL and the energies,
                    // and the value shown as RunTime. Most divisions by it have no zero check;
                    // only SEL, the energies and LC-A test runTime > 0.
                    var runTime = OverallData.overallCount;

                    // BuildOverallSummary fills the summary, then InsertCalData adds calibration
                    // data to it. The overload section copies two keys from the finished summary,
                    // so this order must stay.
                    BuildOverallSummary(is730, summary, OverallData, null);
                    InsertCalData(summary);

                    // tapk holds the time text for each peak, minimum or maximum in the level
                    // block and is reused for every pair.
                    string tapk;

                    var overload = new JObject();
                    overallFile["Overload"] = overload;
                    // If the summary builder did not set these keys, the indexer returns null and
                    // the overload entries are written as JSON null.
                    overload["OverloadCount"] = summary["OverloadCount"];
                    overload["OverloadDuration"] = summary["OverloadDuration"];

                    // overall data
                    var dose = new JObject();
                    // Each of the four dose channels adds results only when its enable flag is
                    // PROP_ON. Channel n reads twa[n - 1], so all four channels can run only if
                    // twa holds four entries.
                    overallFile["dose"] = dose;

                    if (MeasSettings.Dos1Enable == PropOnOff_t.PROP_ON)
                    {
                        // Criterion and shift times are converted to seconds here, so an 8-hour
                        // criterion becomes 8 × 3,600 = 28,800 s. ref1 is the time channel 1
                        // actually accumulated and is the base for the measured values; the shift
                        // time drives the projected ones.
                        var critHour1 = MeasSettings.Dos1CriterionTime * LDConstants.SecondsPerHour;
                        var ref1 = OverallData.twa[0].time;
                        var shiftTime1 = MeasSettings.Dos1ShiftTime * LDConstants.SecondsPerHour;
                        // report
                        if (MeasSettings.Dos1Mode == DosMode_t.DOSETWA)
                        {
                            // Lavg, TWA, projected TWA, dose and projected dose are written only
                            // in DOSETWA mode; other modes go straight to the LEPd values. Lavg is
                            // the channel's TWA level in dB, and getQ turns the exchange rate
                            // setting into the q value the calc helpers take.
                            var criterionLevel1 = MeasSettings.Dos1CriterionLevel;
                            var qval1 = getQ(MeasSettings.Dos1ExchangeRate);
                            var dos1LAvg = OverallData.twa[0].level.ToDecibels();
                            dose["Dose1Lavg"] = $"{FormatValue(dos1LAvg, 1, 999)} dB";
                            dose["Dose1TWA"] = calcTwaX(dos1LAvg, ref1, critHour1, qval1);
                            // The projected helpers take their arguments in a different order from
                            // the measured ones, with q before the criterion time and the shift
                            // time last. Match each signature when editing these calls.
                            dose["Dose1PTWA"] = calcProjTwa(dos1LAvg, qval1, critHour1, shiftTime1);
                            dose["Dose1DOSE"] = calcDose(dos1LAvg, ref1, critHour1, qval1, criterionLevel1);
                            dose["Dose1PDOSE"] = calcProjDose(dos1LAvg, qval1, criterionLevel1, critHour1, shiftTime1);
                        }
                        // LEPd is computed in every mode. It uses the detector picked by the
                        // channel's frequency weighting, whose numeric enum value indexes
                        // detectors. The detector's total linear energy over runTime, in dB, is
                        // paired with ref1 for the measured value and with the shift time for the
                        // projected one.
                        dose["Dose1LEPd_LEX"] = calcAndFormatLepd(
                                               (OverallData.detectors[(int)MeasSettings.Dos1FrequencyWeighting].linear
                                                                                       .level /
                                               runTime).ToDecibels(),
                                               ref1,
                                               critHour1);
                        dose["Dose1PLEPd_PLEX"] = calcAndFormatLepd(
                                               (OverallData.detectors[(int)MeasSettings.Dos1FrequencyWeighting].linear
                                                                                       .level /
                                               runTime).ToDecibels(),
                                               shiftTime1,
                                               critHour1);
                    }
                    // Channel 2 repeats the channel 1 steps with its own settings and twa[1]. The
                    // names shiftTime1 and ref1 are locals redeclared in each channel block.
                    if (MeasSettings.Dos2Enable == PropOnOff_t.PROP_ON)
                    {
                        var shiftTime1 = MeasSettings.Dos2ShiftTime * LDConstants.SecondsPerHour;
                        var critHour2 = MeasSettings.Dos2CriterionTime * LDConstants.SecondsPerHour;
                        var ref1 = OverallData.twa[1].time;
                        if (MeasSettings.Dos2Mode == DosMode_t.DOSETWA)
                        {
                            var criterionLevel2 = MeasSettings.Dos2CriterionLevel;
                            var qval2 = getQ(MeasSettings.Dos2ExchangeRate);
                            var dos2LAvg = OverallData.twa[1].level.ToDecibels();
                            dose["Dose2Lavg"] = $"{FormatValue(dos2LAvg, 1, 999)} dB";
                            dose["Dose2TWA"] = calcTwaX(dos2LAvg, ref1, critHour2, qval2);
                            dose["Dose2PTWA"] = calcProjTwa(dos2LAvg, qval2, critHour2, shiftTime1);
                            dose["Dose2DOSE"] = calcDose(dos2LAvg, ref1, critHour2, qval2, criterionLevel2);
                            dose["Dose2PDOSE"] = calcProjDose(dos2LAvg, qval2, criterionLevel2, critHour2, shiftTime1);
                        }

                        dose["Dose2LEPd_LEX"] = calcAndFormatLepd(
                                               (OverallData.detectors[(int)MeasSettings.Dos2FrequencyWeighting].linear
                                                                                       .level /
                                               runTime).ToDecibels(),
                                               ref1,
                                               critHour2);
                        dose["Dose2PLEPd_PLEX"] = calcAndFormatLepd(
                                               (OverallData.detectors[(int)MeasSettings.Dos2FrequencyWeighting].linear
                                                                                       .level /
                                               runTime).ToDecibels(),
                                               shiftTime1,
                                               critHour2);
                    }
                    // Channel 3 uses twa[2]. Its LEPd call reads twa[2].time directly, which is
                    // the same value held in ref1.
                    if (MeasSettings.Dos3Enable == PropOnOff_t.PROP_ON)
                    {
                        var critHour3 = MeasSettings.Dos3CriterionTime * LDConstants.SecondsPerHour;
                        var shiftTime1 = MeasSettings.Dos3ShiftTime * LDConstants.SecondsPerHour;
                        var ref1 = OverallData.twa[2].time;
                        if (MeasSettings.Dos3Mode == DosMode_t.DOSETWA)
                        {
                            var criterionLevel3 = MeasSettings.Dos3CriterionLevel;
                            var qval3 = getQ(MeasSettings.Dos3ExchangeRate);
                            var dos3LAvg = OverallData.twa[2].level.ToDecibels();
                            dose["Dose3Lavg"] = $"{FormatValue(dos3LAvg, 1, 999)} dB";
                            dose["Dose3TWA"] = calcTwaX(dos3LAvg, ref1, critHour3, qval3);
                            dose["Dose3PTWA"] = calcProjTwa(dos3LAvg, qval3, critHour3, shiftTime1);
                            dose["Dose3DOSE"] = calcDose(dos3LAvg, ref1, critHour3, qval3, criterionLevel3);
                            dose["Dose3PDOSE"] = calcProjDose(dos3LAvg, qval3, criterionLevel3, critHour3, shiftTime1);
                        }
                        dose["Dose3LEPd_LEX"] = calcAndFormatLepd(
                                               (OverallData.detectors[(int)MeasSettings.Dos3FrequencyWeighting].linear
                                                                                       .level /
                                               runTime).ToDecibels(),
                                               OverallData.twa[2].time,
                                               critHour3);
                        dose["Dose3PLEPd_PLEX"] = calcAndFormatLepd(
                                               (OverallData.detectors[(int)MeasSettings.Dos3FrequencyWeighting].linear
                                                                                       .level /
                                               runTime).ToDecibels(),
                                               shiftTime1,
                                               critHour3);
                    }
                    // Channel 4 follows channel 3, using twa[3] and the Dos4 settings.
                    if (MeasSettings.Dos4Enable == PropOnOff_t.PROP_ON)
                    {
                        var critHour4 = MeasSettings.Dos4CriterionTime * LDConstants.SecondsPerHour;
                        var shiftTime1 = MeasSettings.Dos4ShiftTime * LDConstants.SecondsPerHour;
                        var ref1 = OverallData.twa[3].time;
                        if (MeasSettings.Dos4Mode == DosMode_t.DOSETWA)
                        {
                            var criterionLevel4 = MeasSettings.Dos4CriterionLevel;
                            var qval4 = getQ(MeasSettings.Dos4ExchangeRate);
                            var dos4LAvg = OverallData.twa[3].level.ToDecibels();
                            dose["Dose4Lavg"] = $"{FormatValue(dos4LAvg, 1, 999)} dB";
                            dose["Dose4TWA"] = calcTwaX(dos4LAvg, ref1, critHour4, qval4);
                            dose["Dose4PTWA"] = calcProjTwa(dos4LAvg, qval4, critHour4, shiftTime1);
                            dose["Dose4DOSE"] = calcDose(dos4LAvg, ref1, critHour4, qval4, criterionLevel4);
                            dose["Dose4PDOSE"] = calcProjDose(dos4LAvg, qval4, criterionLevel4, critHour4, shiftTime1);
                        }

                        dose["Dose4LEPd_LEX"] = calcAndFormatLepd(
                                               (OverallData.detectors[(int)MeasSettings.Dos4FrequencyWeighting].linear
                                                                                       .level /
                                               runTime).ToDecibels(),
                                               OverallData.twa[3].time,
                                               critHour4);
                        dose["Dose4PLEPd_PLEX"] = calcAndFormatLepd(
                                               (OverallData.detectors[(int)MeasSettings.Dos4FrequencyWeighting].linear
                                                                                       .level /
                                               runTime).ToDecibels(),
                                               shiftTime1,
                                               critHour4);
                    }

                    // overallData collects the file name, start and stop times, run time and
                    // motion share, and then the exposure, exceedance, statistics and level
                    // results.
                    var overallData = new JObject();
                    overallFile["overallData"] = overallData;
                    overallData["FileName"] = DataFileName;
                    overallData["StartTime"] = getDateTime(OverallData.startTime);
                    overallData["StopTime"] = getDateTime(OverallData.stopTime);
                    overallData["RunTime"] = getHHMMSS(runTime);
                    // Motion share is the motion count over run time as a percentage: 300 motion
                    // counts in a run time of 1,200 give 25%. The count is cast to float so the
                    // division is done in floating point.
                    overallData["MotionPerc"] = $"{FormatValue((float)OverallData.overallMotionCount * 100f / runTime, 1, 999)}%";

                    // The time history size is reported only when time history was enabled in the
                    // settings. Otherwise the value is NA, even if TimeHistory holds entries.
                    if (MeasSettings.TimeHistoryEnable == PropOnOff_t.PROP_ON)
                    {
                        overallData["TimeHistRecords"] = $"{TimeHistory.Count.ToString()} Records";
                    }
                    else
                    {
                        overallData["TimeHistRecords"] = "NA";
                    }
                    // A measurement history count is reported only when all three hold: the Model
                    // string contains "21" anywhere, history is enabled, and
                    // IsMeasurementHistoryAvailable returns true. Every other case writes the
                    // number 0, not NA.
                    var is2150 = Model.Contains("21");
                    var measHistAvail = is2150 &&
                                        MeasSettings.MeasHistEnable == PropOnOff_t.PROP_ON &&
                                        IsMeasurementHistoryAvailable();
                    overallData["MeasHistRecords"] = measHistAvail ? Intervals.Count : 0;

                    // Exposure uses the detector chosen by the main frequency weighting.
                    // centiOctOffset is its average linear level (total energy over runTime), and
                    // levelInDb is that average in decibels.
                    var energyConst = LDConstants.TwentyMicroPaSquared;
                    var centiOctOffset = OverallData.detectors[(int)MeasSettings.FrequencyWeighting].linear.level / runTime;
                    var levelInDb = centiOctOffset.ToDecibels();
                    // SEL adds the run time in dB to the average level, which in linear terms
                    // multiplies the average by the duration. A zero run time, or any result at or
                    // below 0 dB, prints ---.
                    var overallSEL = runTime > 0 ? levelInDb + ((float)runTime).ToDecibels() : 0;
                    dispString = overallSEL > 0 ? $"{FormatValue(overallSEL, 1, 999)} dB" : "---";
                    overallData["SEL"] = dispString;
                    // Each energy multiplies energyConst by the average linear level and a
                    // duration. E uses the run time; E8 and E40 use fixed 8-hour and 40-hour
                    // spans, assuming the measured average held that long. Each shows --- for a
                    // zero run time or a non-positive result, and overallSEL is reused for every
                    // one.
                    overallSEL = runTime > 0 ? energyConst * centiOctOffset * runTime : 0;
                    dispString = overallSEL > 0 ? $"{FormatValue(overallSEL, 1, 0)} Pa²s" : "---";
                    overallData["E (Pa2s)"] = dispString;
                    overallSEL = runTime > 0 ? energyConst * centiOctOffset * (LDConstants.SecondsPer8Hours) : 0;
                    dispString = overallSEL > 0 ? $"{FormatValue(overallSEL, 1, 0)} Pa²s" : "---";
                    overallData["E8 (Pa2s)"] = dispString;
                    overallSEL = runTime > 0 ? energyConst * centiOctOffset * (LDConstants.SecondsPer40Hours) : 0;
                    dispString = overallSEL > 0 ? $"{FormatValue(overallSEL, 1, 0)} Pa²s" : "---";
                    overallData["E40 (Pa2s)"] = dispString;
                    // The Pa²h forms use the same product with the duration divided by
                    // SecondsPerHour, so 7,200 s of run time counts as 2 hours.
                    overallSEL = runTime > 0 ? energyConst * centiOctOffset * runTime / LDConstants.SecondsPerHour : 0;
                    dispString = overallSEL > 0 ? $"{FormatValue(overallSEL, 1, 0)} Pa²h" : "---";
                    overallData["E (Pa2h)"] = dispString;
                    overallSEL = runTime > 0 ? energyConst * centiOctOffset * ((LDConstants.SecondsPer8Hours) / LDConstants.SecondsPerHour) : 0;
                    dispString = overallSEL > 0 ? $"{FormatValue(overallSEL, 1, 0)} Pa²h" : "---";
                    overallData["E8 (Pa2h)"] = dispString;
                    overallSEL = runTime > 0 ? energyConst * centiOctOffset * ((LDConstants.SecondsPer40Hours) / LDConstants.SecondsPerHour) : 0;
                    dispString = overallSEL > 0 ? $"{FormatValue(overallSEL, 1, 0)} Pa²h" : "---";
                    overallData["E40 (Pa2h)"] = dispString;

                    // Exposure repeats the SEL and energy values under labels built with HTML span
                    // and sub tags, using the frequency weighting display string as the subscript.
                    // The overallData keys must be set before these lines read them.
                    var exposure = new JObject();
                    overallFile["Exposure"] = exposure;
                    var weightingStr = MeasSettings.FrequencyWeighting.GetDisplayString(true, DisplayStringType.DisplayString);
                    exposure[$"<span>SEL</span><sub>{weightingStr}</sub>"] = overallData["SEL"];
                    exposure[$"<span>E</span><sub>{weightingStr}</sub><span> (Pa²s)</span>"] = overallData["E (Pa2s)"];
                    exposure[$"<span>E</span><sub>{weightingStr},8 h</sub><span> (Pa²s)</span>"] = overallData["E8 (Pa2s)"];
                    exposure[$"<span>E</span><sub>{weightingStr},40 h</sub><span> (Pa²s)</span>"] = overallData["E40 (Pa2s)"];
                    exposure[$"<span>E</span><sub>{weightingStr}</sub><span> (Pa²h)</span>"] = overallData["E (Pa2h)"];
                    exposure[$"<span>E</span><sub>{weightingStr},8 h</sub><span> (Pa²h)</span>"] = overallData["E8 (Pa2h)"];
                    exposure[$"<span>E</span><sub>{weightingStr},40 h</sub><span> (Pa²h)</span>"] = overallData["E40 (Pa2h)"];

                    // The three main weighting indices are taken as plain ints. The label built
                    // from the frequency and time weightings prefixes the SPL exceedance text.
                    int excIndex1 = (int)MeasSettings.FrequencyWeighting, excIndex2 = (int)MeasSettings.TimeWeighting, excIndex3 = (int)MeasSettings.PeakWeighting;
                    var splCC = string.Empty;
                    var exstr = SlmLegacy.MakeLWeightDetectorString(excIndex1, excIndex2, splCC);

                    // Exceedances are written only when ExcdData.excd exists. Slots 0 and 1 hold
                    // SPL1 and SPL2 and slots 2 to 4 hold Peak1 to Peak3, so the array needs at
                    // least five entries. Thresholds are rounded to one decimal by Math.Round,
                    // which rounds halves to even.
                    if (ExcdData.excd != null)
                    {
                        overallData["SPL1"] = $"{exstr} > {Math.Round(MeasSettings.SPL1, 1)} dB";
                        overallData["SPL1Count"] = ExcdData.excd[0].count;
                        overallData["SPL1Duration"] = ExcdData.excd[0].duration;

                        overallData["SPL2"] = $"{exstr} > {Math.Round(MeasSettings.SPL2, 1)} dB";
                        overallData["SPL2Count"] = ExcdData.excd[1].count;
                        overallData["SPL2Duration"] = ExcdData.excd[1].duration;
                        // Peak exceedances switch the label to the peak weighting, with no time
                        // weighting (-1) and the pk suffix. exstr keeps this label for the
                        // remaining peak lines.
                        splCC = "pk";
                        exstr = SlmLegacy.MakeLWeightDetectorString(excIndex3, -1, splCC);

                        overallData["PEAK1"] = $"{exstr} > {Math.Round(MeasSettings.Peak1, 1)} dB";
                        overallData["PEAK1Count"] = ExcdData.excd[2].count;
                        overallData["PEAK1Duration"] = ExcdData.excd[2].duration;

                        overallData["PEAK2"] = $"{exstr} > {Math.Round(MeasSettings.Peak2, 1)} dB";
                        overallData["PEAK2Count"] = ExcdData.excd[3].count;
                        overallData["PEAK2Duration"] = ExcdData.excd[3].duration;

                        overallData["PEAK3"] = $"{exstr} > {Math.Round(MeasSettings.Peak3, 1)} dB";
                        overallData["PEAK3Count"] = ExcdData.excd[4].count;
                        overallData["PEAK3Duration"] = ExcdData.excd[4].duration;

                        // Non-730 meters also get an Exceedance section with the same counts and
                        // durations, an HTML label and the threshold wrapped in a span. splCC is
                        // reset to empty first because the peak lines above left it as pk.
                        if (!is730)
                        {
                            var excd = new JObject();
                            overallFile["Exceedance"] = excd;
                            splCC = string.Empty;
                            exstr = SlmLegacy.MakeLWeightDetectorHTML(excIndex1, excIndex2, splCC);

                            excd["SPL1"] = $"{exstr}<span> > {Math.Round(MeasSettings.SPL1, 1)} dB</span>";
                            excd["SPL1Count"] = ExcdData.excd[0].count;
                            excd["SPL1Duration"] = ExcdData.excd[0].duration;

                            excd["SPL2"] = $"{exstr}<span> > {Math.Round(MeasSettings.SPL2, 1)} dB</span>";
                            excd["SPL2Count"] = ExcdData.excd[1].count;
                            excd["SPL2Duration"] = ExcdData.excd[1].duration;
                            splCC = "pk";
                            exstr = SlmLegacy.MakeLWeightDetectorHTML(excIndex3, -1, splCC);

                            excd["PEAK1"] = $"{exstr}<span> > {Math.Round(MeasSettings.Peak1, 1)} dB</span>";
                            excd["PEAK1Count"] = ExcdData.excd[2].count;
                            excd["PEAK1Duration"] = ExcdData.excd[2].duration;

                            excd["PEAK2"] = $"{exstr}<span> > {Math.Round(MeasSettings.Peak2, 1)} dB</span>";
                            excd["PEAK2Count"] = ExcdData.excd[3].count;
                            excd["PEAK2Duration"] = ExcdData.excd[3].duration;

                            excd["PEAK3"] = $"{exstr}<span> > {Math.Round(MeasSettings.Peak3, 1)} dB</span>";
                            excd["PEAK3Count"] = ExcdData.excd[4].count;
                            excd["PEAK3Duration"] = ExcdData.excd[4].duration;
                        }
                    }
                    // Statistics need LN enabled and LN data present. A linear time weighting has
                    // no time index, so its label uses -1 and the eq suffix; any other time
                    // weighting uses its own index and no suffix.
                    if (IsLnEnabled() && LnData.lnData != null)
                    {
                        excIndex1 = (int)MeasSettings.LNFrequencyWeighting;
                        excIndex2 = MeasSettings.LNTimeWeighting != DetectorSelect_t.DETECTOR_LINEAR
                            ? (int)MeasSettings.LNTimeWeighting
                            : -1;
                        splCC = MeasSettings.LNTimeWeighting != DetectorSelect_t.DETECTOR_LINEAR
                            ? string.Empty
                            : "eq";
                        exstr = SlmLegacy.MakeLWeightDetectorString(excIndex1, excIndex2, splCC);

                        var str = String.Empty;
                        // Without a stored LnStatConfig, a default one is built from the
                        // SpartanConstants bin settings. It formats each LN level within its range
                        // for the plain-text entries.
                        var c2 = LnStatConfig != null ? LnStatConfig
                                : new LnStatConfig(SpartanConstants.LnBinsPerdB, SpartanConstants.LnLowerdB, SpartanConstants.LnUpperdB);
                        for (var i = 0; i < SpartanConstants.NumLn; i++)
                        {
                            str = $"LN{i + 1}";

                            var formattedLN = c2.GetFormattedLevelWithinRange(LnData.lnData[i]);
                            // Each entry is the label, the percentile with one decimal and the
                            // formatted level, so a percentile of 10 appears as 10.0. The decimal
                            // separator follows the current culture.
                            overallData[str] = $"{exstr} {LnPercentiles[i]:F1} : {formattedLN} dB";
                        }
                        // The HTML Statistics section is non-730 only. It shows the percentile as
                        // a subscript and formats the raw LN level with FormatValue, not with the
                        // range formatting used above.
                        if (!is730)
                        {
                            var lns = new JObject();
                            overallFile["Statistics"] = lns;
                            exstr = SlmLegacy.MakeLWeightDetectorHTML(excIndex1, excIndex2, splCC);
                            for (var i = 0; i < SpartanConstants.NumLn; i++)
                            {
                                str = $"LN{i + 1}";
                                lns[str] = $"{exstr} <sub>{LnPercentiles[i]:F1}</sub> : {FormatValue(LnData.lnData[i], 1, 999)} dB";
                            }
                        }
                    }

                    // Leq summary
                    var index = 0;
                    // Detector indices 0, 1 and 2 are written under the A, C and Z keys. Each
                    // average is the detector's total linear energy divided by runTime, in dB;
                    // these three feed LC-A and the Leq values below.
                    var avgLinearLevelA = OverallData.detectors[index].linear.level / runTime;
                    var avgLinearTempA = avgLinearLevelA.ToDecibels();
                    index = 1;
                    var avgLinearLevelC = OverallData.detectors[index].linear.level / runTime;
                    var avgLinearTempC = avgLinearLevelC.ToDecibels();
                    index = 2;
                    var avgLinearLevelZ = OverallData.detectors[index].linear.level / runTime;
                    var avgLinearTempZ = avgLinearLevelZ.ToDecibels();
                    index = 0;
                    // For each weighting this block writes, in dB, the peak maximum and the slow,
                    // fast and impulse minima and maxima. Each value has a matching T key holding
                    // the time it occurred.
                    dispString = $"{FormatValue(OverallData.detectors[index].peak.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].peak.tmax);
                    overallData["LApk"] = dispString;
                    overallData["TApk"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].slow.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].slow.tmin);
                    overallData["LASmin"] = dispString;
                    overallData["TASmin"] =  tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].slow.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].slow.tmax);
                    overallData["LASmax"] = dispString;
                    overallData["TASmax"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].fast.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].fast.tmin);
                    overallData["LAFmin"] = dispString;
                    overallData["TAFmin"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].fast.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].fast.tmax);
                    overallData["LAFmax"] = dispString;
                    overallData["TAFmax"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].impulse.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].impulse.tmin);
                    overallData["LAImin"] = dispString;
                    overallData["TAImin"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].impulse.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].impulse.tmax);
                    overallData["LAImax"] = dispString;
                    overallData["TAImax"] = tapk;

                    // The same keys are repeated for detector index 1, with the LC and TC
                    // prefixes.
                    index = 1;
                    dispString = $"{FormatValue(OverallData.detectors[index].peak.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].peak.tmax);
                    overallData["LCpk"] = dispString;
                    overallData["TCpk"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].slow.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].slow.tmin);
                    overallData["LCSmin"] = dispString;
                    overallData["TCSmin"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].slow.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].slow.tmax);
                    overallData["LCSmax"] = dispString;
                    overallData["TCSmax"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].fast.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].fast.tmin);
                    overallData["LCFmin"] = dispString;
                    overallData["TCFmin"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].fast.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].fast.tmax);
                    overallData["LCFmax"] = dispString;
                    overallData["TCFmax"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].impulse.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].impulse.tmin);
                    overallData["LCImin"] = dispString;
                    overallData["TCImin"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].impulse.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].impulse.tmax);
                    overallData["LCImax"] = dispString;
                    overallData["TCImax"] = tapk;

                    // The same keys are repeated for detector index 2, with the LZ and TZ
                    // prefixes.
                    index = 2;
                    dispString = $"{FormatValue(OverallData.detectors[index].peak.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].peak.tmax);
                    overallData["LZpk"] = dispString;
                    overallData["TZpk"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].slow.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].slow.tmin);
                    overallData["LZSmin"] = dispString;
                    overallData["TZSmin"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].slow.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].slow.tmax);
                    overallData["LZSmax"] = dispString;
                    overallData["TZSmax"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].fast.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].fast.tmin);
                    overallData["LZFmin"] = dispString;
                    overallData["TZFmin"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].fast.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].fast.tmax);
                    overallData["LZFmax"] = dispString;
                    overallData["TZFmax"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].impulse.min.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].impulse.tmin);
                    overallData["LZImin"] = dispString;
                    overallData["TZImin"] = tapk;
                    dispString = $"{FormatValue(OverallData.detectors[index].impulse.max.ToDecibels(), 1, 999)} dB";
                    tapk = getDateTime(OverallData.detectors[index].impulse.tmax);
                    overallData["LZImax"] = dispString;
                    overallData["TZImax"] = tapk;

                    // LC-A is the C average minus the A average in dB, so 85.2 dB and 80.0 dB give
                    // 5.2 dB. A zero run time prints ---.
                    overallData["LC-A"] = runTime > 0 ? $"{FormatValue(avgLinearTempC - avgLinearTempA, 1, 999)} dB" : "---";

                    // LAIeq averages the A detector's impulse dose over runTime, whereas the Leq
                    // values use the linear energy.
                    overallData["LAIeq"] = $"{FormatValue((OverallData.detectors[0].impulse.dose / runTime).ToDecibels(), 1, 999)} dB";

                    // The three Leq values are stored as FormatValue results without the dB suffix
                    // that most other level entries carry.
                    overallData["LAeq"] = FormatValue(avgLinearTempA, 1, 999);
                    overallData["LCeq"] = FormatValue(avgLinearTempC, 1, 999);
                    overallData["LZeq"] = FormatValue(avgLinearTempZ, 1, 999);
                    // The extra data, community levels and under-range limits are non-730 only.
                    if (!is730)
                    {
                        // InsertAnyDataSection receives both the report root and the overallData
                        // section built above.
                        InsertAnyDataSection(overallFile, overallData);

                        if (IsCommunityNoiseAvailable())
                        {
                            var ldenldnData = new JObject();
                            overallFile["Community"] = ldenldnData;
                            // Community levels are rounded to one decimal with Math.Round and
                            // stored as numbers, not as text with a dB suffix.
                            ldenldnData["LDN"] = Math.Round(GetLdn(), 1);
                            ldenldnData["LDNDay"] = Math.Round(GetLdnDay(), 1);
                            ldenldnData["LDNNight"] = Math.Round(GetLdnNight(), 1);
                            ldenldnData["LDEN"] = Math.Round(GetLden(), 1);
                            ldenldnData["LDENDay"] = Math.Round(GetLdenDay(), 1);
                            ldenldnData["LDENEvening"] = Math.Round(GetLdenEve(), 1);
                            ldenldnData["LDENNight"] = Math.Round(GetLdenNight(), 1);
                        }

                        // Under-range peak, RMS limit and noise floor values come from three
                        // arrays indexed 0 to 2 for A, C and Z, matching the level order above.
                        var underRange = new JObject();
                        overallFile["UnderRange"] = underRange;
                        index = 0;
                        underRange["URApeak"] = $"{FormatValue(NFUnderRangeLimitsPeak[index], 1, 999)} dB";
                        underRange["URAlimit"] = $"{FormatValue(NFUnderRangeLimitsRms[index], 1, 999)} dB";
                        underRange["URAnoise"] = $"{FormatValue(NFUnderNoiseFloor[index], 1, 999)} dB";
                        index = 1;
                        underRange["URCpeak"] = $"{FormatValue(NFUnderRangeLimitsPeak[index], 1, 999)} dB";
                        underRange["URClimit"] = $"{FormatValue(NFUnderRangeLimitsRms[index], 1, 999)} dB";
                        underRange["URCnoise"] = $"{FormatValue(NFUnderNoiseFloor[index], 1, 999)} dB";
                        index = 2;
                        underRange["URZpeak"] = $"{FormatValue(NFUnderRangeLimitsPeak[index], 1, 999)} dB";
                        underRange["URZlimit"] = $"{FormatValue(NFUnderRangeLimitsRms[index], 1, 999)} dB";
                        underRange["URZnoise"] = $"{FormatValue(NFUnderNoiseFloor[index], 1, 999)} dB";
                    }

                    // Spectral Data

                    if (ObaData.oba != null && MeasSettings.OBAEnable != PropObaSetting_t.PROP_0)
                    {
                        // Spectra are written only when band data exists and the octave setting is
                        // not PROP_0.
                        var obaData = new JObject();
                        overallFile["obaData"] = obaData;

                        var lowIndex = 0;
                        // By default the band range starts at 0 and covers NumOba bands on the 730
                        // or Num821OctaveBins on other meters. A third-octave setting overrides
                        // both: it starts after the octave bins and takes Num821ThirdBins values.
                        // Octave and third-octave bands therefore share one array, with the octave
                        // bands first.
                        var highIndex = is730 ? SpartanConstants.NumOba : SpartanConstants.Num821OctaveBins;
                        if (PropObaSetting_t.PROP_13 == MeasSettings.OBAEnable)
                        {
                            lowIndex = SpartanConstants.Num821OctaveBins;
                            highIndex = SpartanConstants.Num821ThirdBins;
                        }

                        // Leq - LZ
                        obaData["ObaLZeq"] = new JArray(ObaData.oba.Skip(lowIndex).Take(highIndex).Select(v => (v.linear.level / runTime).ToDecibels(true)));
                        // Skip then Take treats highIndex as a number of bands: with lowIndex 10
                        // and highIndex 30, bands 10 to 39 are taken, and fewer if the array is
                        // shorter. The three lists hold the average over runTime, the slow maximum
                        // and the slow minimum, each in dB through the ToDecibels(true) overload.
                        obaData["ObaLZMax"] =  new JArray(ObaData.oba.Skip(lowIndex).Take( highIndex).Select(v => v.slow.max.ToDecibels(true)));
                        obaData["ObaLZMin"] = new JArray(ObaData.oba.Skip(lowIndex).Take( highIndex).Select(v => v.slow.min.ToDecibels(true)));
                    }

                }
                else
                {
                    // Without detector data only TimeHistRecords is written, as NA. The dose,
                    // exposure, level and spectrum sections are then absent from the report.
                    var overallData = new JObject();
                    overallFile["overallData"] = overallData;
                    overallData["TimeHistRecords"] = "NA";
                }
            }
            catch (Exception ex)
            {
                // The full exception text is built but not kept. The method then returns the
                // partly filled object, without keeping it cached, so a later call builds it again.
                ex.ToFullExceptionString();
                // With the field cleared, the caller holds the only reference to this partial
                // object.
                var partial = _overallFileJson;
                _overallFileJson = null;
                return partial;
            }
            // After a successful build the same instance stays cached, and it is returned here and
            // by every later call while the field is set.
            return _overallFileJson;
        }
    }
}
