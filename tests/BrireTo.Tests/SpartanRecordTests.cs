/*
 * Checks a sound-level record's report outputs against one synthetic record whose levels are
 * chosen so every expected value can be worked out by hand. NewRecord builds the base record with
 * overall detector energies, a dose channel and daily community-noise sums, and WithHistory adds
 * one-second time-history rows to it. Each test builds its own record, reads results through the
 * JSON accessors or the dose helpers, and compares formatted strings or rounded numbers. No state
 * is shared between tests; only the user-fields test touches disk, through a temp file it deletes
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests
{
    public class SpartanRecordTests
    {
        /// <summary>
        /// Unix seconds that every timestamp in these tests is offset from; time-history output is
        /// in milliseconds, so it shows up there as Start * 1000.
        /// </summary>
        const uint Start = 1700000000; // 2023-11-14 22:13:20

        /// <summary>
        /// Energies are stored in the linear squared form, so sums and averages over time are taken
        /// on these values, not on decibels.
        /// </summary>
        static float Lin(float dB) => dB.ToLinearSquared();

        /// <summary>
        /// Stores the summed energy Lin(leq) * runTime, so dividing by the 100 s run gives back
        /// leq; slow max and min sit 10 dB either side and the peak 30 dB above at Start + 10.
        /// </summary>
        static DetectorTs_t Det(float leq, uint runTime) => new DetectorTs_t
        {
            linear = new LevelTs_t { level = Lin(leq) * runTime },
            slow = new LevelTs_t { max = Lin(leq + 10), tmax = Start + 5, min = Lin(leq - 10), tmin = Start + 6 },
            peak = new LevelTs_t { max = Lin(leq + 30), tmax = Start + 10 },
        };

        // An 821 that ran 100 s at LAeq 80, LCeq 90, LZeq 95 (peaks 30 dB above), dose channel 1
        // at 5 dB against 90 dB for 8 h with 4 h at 90 dB, and a day of community noise.
        static SpartanRecord NewRecord()
        {
            var rec = new SpartanRecord
            {
                Model = "Spartan 821", MeterType = MeterType.M821, FwVersion = "1.300B00", DataFileName = "run1",
                DeviceInfo = new DeviceInfoSpartan_t { Model = "821", FWVersion = "1.300B00", SerialNumber = "A1234" },
                SysSettings = new SysSettingsSpartan_t { UserDefinedName = "Unit 7" },
                MeasSettings = new MeasSettingsSpartan_t
                {
                    Dos1Enable = PropOnOff_t.PROP_ON, Dos1Mode = DoseMode_t.DOSETWA, Dos1ExchangeRate = ExchangeRateId_t.dose_ex_rate_5dB,
                    Dos1CriterionLevel = 90, Dos1CriterionTime = 8, Dos1ShiftTime = 8,
                    DayTime = 25200, EveningTime = 68400, NightTime = 79200, EveningPenalty = 5, NightPenalty = 10,
                },
                OverallData = new OverallDataSpartan_t
                {
                    detectors = new[] { Det(80, 100), Det(90, 100), Det(95, 100) },
                    twa = new[] { new Twa_t { level = Lin(90), time = 4 * 3600 }, default, default, default },
                    startTime = Start, stopTime = Start + 100, overallCount = 100,
                },
                // Day 60 dB for 15 h, evening 55 dB for 3 h, night 50 dB for 9 h (Ldn) or 6 h (Lden).
                DailyNoise = new DailyNoise_t
                {
                    Ldn_Day = Lin(60) * 54000, T_Ldn_Day = 54000, Ldn_Night = Lin(50) * 32400, T_Ldn_Night = 32400,
                    Lden_Day = Lin(60) * 43200, T_Lden_Day = 43200, Lden_Eve = Lin(55) * 10800, T_Lden_Eve = 10800,
                    Lden_Night = Lin(50) * 32400, T_Lden_Night = 32400,
                },
                Options = { (uint)OptionsBank0Flags.COMMUNITY },
            };
            return rec;
        }

        // One-second history rows of LAeq (column 1) and LASmax (column 2, 5 dB above).
        static SpartanRecord WithHistory(SpartanRecord rec, params float[] laeq)
        {
            // One-second period, so row i sits at Start + i seconds.
            rec.ThPeriod = 1;
            rec.TimeHistoryMetricFlags = TimeHistoryMetricFlags.LAeq | TimeHistoryMetricFlags.LAs;
            // MetricListIndex picks the position in X21MetricsList that feeds each column, so
            // element 0 of each row is never read as a metric.
            rec.MetricMetaMapping = new List<X21MetricMeta>
            {
                new X21MetricMeta(4, 2, "LAeq", MetricId.LAeq, true, true, "dB", true) { MetricListIndex = 1 },
                new X21MetricMeta(4, 5, "LASmax", MetricId.LASmax, true, true, "dB", true) { MetricListIndex = 2 },
            };
            for (var i = 0; i < laeq.Length; i++)
            {
                // Element 0 holds the row number, and elements 1 and 2 are the mapped LAeq and
                // LASmax.
                rec.TimeHistory.Add(new TimeHistoryEntry_t { Timestamp = Start + (uint)i, X21MetricsList = { i, laeq[i], laeq[i] + 5 } });
            }
            return rec;
        }

        [Fact]
        public void OverallDataJsonHoldsTheRecordsResults()
        {
            var file = (JObject)NewRecord().GetOverallDataJson()["OverallFile"];

            Assert.Equal("A1234", (string)file["meter"]["SerialNumber"]);
            Assert.Equal("Unit 7", (string)file["settings"]["system"]["UserDefinedName"]);
            var overall = file["overallData"];
            Assert.Equal("80.0", (string)overall["LAeq"]);
            Assert.Equal("90.0", (string)overall["LCeq"]);
            // 80 + 30 dB from Det, timed ten seconds after Start.
            Assert.Equal("110.0 dB", (string)overall["LApk"]);
            Assert.Equal("2023-11-14 22:13:30", (string)overall["TApk"]);
            Assert.Equal("00:01:40", (string)overall["RunTime"]);
            Assert.Equal("10.0 dB", (string)overall["LC-A"]);
            // The SEL of 80 dB over 100 s is 80 + 10·log10(100) = 100 dB, and LC-A is 90 - 80 = 10
            // dB.
            Assert.Equal("100.0 dB", (string)overall["SEL"]);
            // 4 h of 90 dB over 8 h at a 5 dB exchange rate gives 90 - 5 = 85 dB TWA and a 4/8 =
            // 50% dose. PDOSE is that dose scaled from 4 h to the 8 h shift.
            Assert.Equal("85.0 dB", (string)file["dose"]["Dose1TWA"]);
            Assert.Equal("50.00%", (string)file["dose"]["Dose1DOSE"]);
            Assert.Equal("100.00%", (string)file["dose"]["Dose1PDOSE"]);
            Assert.Equal("77.0 dB", (string)file["dose"]["Dose1LEPd_LEX"]);
            // The penalised day, evening and night all sit at 60 dB, so LDN is 60.
            Assert.Equal(60.0, (double)file["Community"]["LDN"]);
        }

        [Fact]
        public void DoseTwaAndLexFollowCriterionExchangeRateAndTime()
        {
            var rec = NewRecord();
            Assert.Equal(50.0, rec.Dose, 3);
            // LAeq 80 over the 4 h TWA time, normalised to the 8 h criterion: 80 + 10·log10(4/8) ≈
            // 76.99.
            Assert.Equal(80 - 10 * Math.Log10(2), rec.Lex, 3);
            // 3 dB exchange rate (q = 10): halving the time lowers the TWA by 3 dB.
            Assert.Equal("87.0 dB", rec.calcTwaX(90, 4 * 3600, 8 * 3600, rec.getQ(ExchangeRateId_t.offset)));
            // 100 dB is 10 dB above the 90 dB criterion at q = 10, so the dose is 10^(10/10) ×
            // 100% = 1000% for a full 8 h.
            Assert.Equal(1000.0, rec.calcDoseFloat(100, 8 * 3600, 8 * 3600, 10, 90), 1);
            // With zero exposure time no TWA can be formed, and the placeholder string is returned
            // instead of a level.
            Assert.Equal("--- dB", rec.calcTwaX(90, 0, 8 * 3600, 10));
        }

        [Fact]
        public void CommunityNoiseWeighsEveningAndNightPenalties()
        {
            var rec = NewRecord();
            // For Ldn, 15 h at 60 dB plus 9 h of night at 50 + 10 penalty gives 60. GetLdnNight
            // returns the unpenalised night level of 50.
            Assert.Equal(60.0, rec.GetLdn(), 3);
            Assert.Equal(50.0, rec.GetLdnNight(), 3);
            // For Lden, 12 h day at 60, 3 h evening at 55 + 5 and 9 h night (32400 s) at 50 + 10
            // all give 60. GetLdenEve returns the plain evening level of 55.
            Assert.Equal(60.0, rec.GetLden(), 3);
            Assert.Equal(55.0, rec.GetLdenEve(), 3);

            // A default DailyNoise has zero times in every period, which yields the invalid marker
            // rather than a level.
            rec.DailyNoise = default;
            Assert.Equal(LDConstants.InvalidVal, rec.GetLdn());
        }

        [Fact]
        public void SettingsKeepOnlyTheFieldsOfTheMetersModel()
        {
            var rec = NewRecord();
            // The 821 settings carry TAG_TIME_HIST_FLAGS_0 and not TAG_TIME_HIST_METRIC; switching
            // MeterType to M730 below flips which of the two is present.
            var settings = rec.GetSettingsFromRecord();
            Assert.Equal(90.0, (double)settings["MeasProps"]["TAG_DOS1_CRIT_LEVEL"]);
            Assert.NotNull(settings["MeasProps"]["TAG_TIME_HIST_FLAGS_0"]);
            Assert.Null(settings["MeasProps"]["TAG_TIME_HIST_METRIC"]);
            Assert.Equal("Unit 7", (string)settings["SysProps"]["TAG_DEVICE_NAME"]);
            Assert.Equal(0xFFFFFFFD, (uint)settings["RptProps"]["CustomReportFlags0"]);

            rec.MeterType = MeterType.M730;
            settings = rec.GetSettingsFromRecord();
            Assert.NotNull(settings["MeasProps"]["TAG_TIME_HIST_METRIC"]);
            Assert.Null(settings["MeasProps"]["TAG_TIME_HIST_FLAGS_0"]);
        }

        [Fact]
        public void TimeHistoryRowsGetUniqueTimestampsAndTheMappedColumns()
        {
            var rec = WithHistory(NewRecord(), 70, 71, 72);
            // Duplicate second: the output moves the second row 1 ms past the first, so timestamps
            // stay unique while the third row keeps Start + 2000 ms.
            rec.TimeHistory[1].Timestamp = Start; // same second as the first row

            var th = rec.GetTimeHistoryRecords();
            Assert.Equal(new[] { "timestamp", "flags", "LAeq", "LASmax" }, th["Metrics"].Select(t => (string)t));
            var rows = (JArray)th["Data"];
            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { Start * 1000L, Start * 1000L + 1, Start * 1000L + 2000 }, rows.Select(r => (long)r[0]));
            // Skip(2) drops the timestamp and flags columns, leaving 72 dB and 72 + 5 = 77 dB.
            Assert.Equal(new[] { 72f, 77f }, rows[2].Skip(2).Select(v => (float)v));
            // Starting from row index 1 yields two of the three rows.
            Assert.Equal(2, ((JArray)rec.GetTimeHistoryRecords(1, 3)["Data"]).Count);

            // Without a column map the headers come from the flagged metrics.
            var flagged = new SpartanRecord { TimeHistoryMetricFlags = TimeHistoryMetricFlags.LAeq | TimeHistoryMetricFlags.Cpk };
            flagged.TimeHistory.Add(new TimeHistoryEntry_t { Timestamp = Start });
            var headers = flagged.GetTimeHistoryRecords();
            Assert.Equal(new[] { "timestamp", "flags", "LAeq", "LCpk" }, headers["Metrics"].Select(t => (string)t));
            Assert.True((bool)headers["Adjustable"]["LCpk"]);
            Assert.Equal(new[] { Start * 1000L }, headers["Data"].Select(r => (long)r[0]));
        }

        [Fact]
        public void MeasurementHistoryRowsLineUpWithTheirHeaders()
        {
            var rec = NewRecord();
            rec.MeasSettings = new MeasSettingsSpartan_t { LNEnable = PropOnOff_t.PROP_ON, LNTimeWeighting = DetectorSelect_t.DETECTOR_SLOW, LNPerc1 = 10, LNPerc2 = 50, LNPerc3 = 90 };
            // Builds the Ln percentile columns from LNPerc1..3; the 50% column then reads the
            // second LnValues entry, 65.
            rec.SetLnPercentiles();
            var interval = new SpartanInterval { StartTime = Start, RunTime = 60, PauseTime = 5, LnValues = new float[] { 71, 65, 60, 0, 0, 0 } };
            interval.Lweq[0] = 68.24f;
            interval.Max[0, 1] = 79.5f;
            interval.Overloads = new OverloadSpartan_t { slm = new OverloadInfo_t { count = 2, duration = 1.5f } };
            rec.Intervals.Add(interval);

            var json = rec.GetMeasHistRecordsAsJson().Result;
            var headers = json["Headers"].Select(t => (string)t).ToList();
            var row = (JArray)json["Data"][0];
            Assert.Equal(headers.Count, row.Count);
            // CellFormat has two fewer entries than the headers, while each data row matches the
            // header count.
            Assert.Equal(headers.Count, json["CellFormat"].Count() + 2);
            Assert.Equal("Record #", headers[0]);
            Assert.Equal("1", (string)row[0]);
            Assert.Equal("2023-11-14", (string)row[1]);
            // The duration column shows RunTime 60 s plus PauseTime 5 s = 65 s.
            Assert.Equal(" 00:01:05.0", (string)row[3]);
            Assert.Equal("68.2", (string)row[headers.IndexOf("L<sub>Aeq</sub>")]);
            Assert.Equal("79.5", (string)row[headers.IndexOf("L<sub>ASmax</sub>")]);
            Assert.Contains("L<sub>Ceq</sub>", headers);
            Assert.Equal("65.00", (string)row[headers.IndexOf("L<sub>AS</sub> <sub>50.0</sub>")]);
            // The SLM overload count, 2, sits in the second-to-last column.
            Assert.Equal(2, (int)row[row.Count - 2]);

            // Ln history comes with firmware "1.200" (1.2.0) and later.
            rec.FwVersion = "1.2.0.1";
            Assert.True(rec.IsMeasHistLnAvailable());
            rec.FwVersion = "1.1.0.5";
            Assert.False(rec.IsMeasHistLnAvailable());
        }

        [Fact]
        public void SessionLogIsReturnedFromTheStartRecord()
        {
            var rec = NewRecord();
            rec.SessionLog.Add(new SessionLogEntry_t { timestamp = Start, type = SpartanSLogType.Run, cause = SpartanSLogCause.Local });
            rec.SessionLog.Add(new SessionLogEntry_t { timestamp = Start + 100, type = SpartanSLogType.Stop, cause = SpartanSLogCause.Timer });

            var log = (JArray)rec.GetSessonLogRecords()["SessionLog"];
            Assert.Equal(2, log.Count);
            Assert.Equal(Start + 100, (uint)log[1]["timestamp"]);
            Assert.Equal((int)SpartanSLogType.Stop, (int)log[1]["type"]);
            // A negative start index gives no SessionLog array, and (1, 1) returns only the second
            // entry.
            Assert.Null(rec.GetSessonLogRecords(-1)["SessionLog"]);
            Assert.Equal(new[] { Start + 100 }, rec.GetSessonLogRecords(1, 1)["SessionLog"].Select(e => (uint)e["timestamp"]));
        }

        [Fact]
        public void EditBandsChangeTheModifiedData()
        {
            // Rows of 70, 70, 90 and 90 dB, each with LASmax 5 dB above; the IH option is set
            // before recalculating.
            var rec = WithHistory(NewRecord(), 70, 70, 90, 90);
            rec.Options[0] = (uint)OptionsBank0Flags.IH;
            var ms = rec.MeasSettings;
            ms.Dos1ThresholdEnable = PropOnOff_t.PROP_ON;
            ms.Dos1ThresholdLevel = 80;
            rec.MeasSettings = ms;

            rec.RecalculateModifiedSectionFromTimes(0, 0);
            var data = rec.GetModifiedDataJson()["OverallFile"];
            // The energy average of two 70 dB and two 90 dB seconds is 10·log10((2·10^7 +
            // 2·10^9)/4) ≈ 87.0, and the max is 90 + 5 = 95.
            Assert.Equal("87.0 dB", (string)data["overallData"]["LAeq"]);
            Assert.Equal("95.0 dB", (string)data["overallData"]["LASmax"]);
            Assert.Equal("00:00:04.00", (string)data["overallData"]["RunTime"]);
            // Rows under the 80 dB threshold count as time only: 2 s of 90 dB in 4 s at 5 dB.
            Assert.Equal("85.0 dB", (string)data["dose"]["Dose1Lavg"]);

            // Once both bands are applied, the last two seconds are gone and one remaining 70 dB
            // second is raised by 10 dB. That gives 10·log10((10^8 + 10^7)/2) ≈ 77.4, a max of 80
            // + 5 = 85, and 2 s of run time.
            rec.ModEditBandInRecord(3, 4, 0, true);
            rec.ModEditBandInRecord(1, 1, 10);
            rec.RecalculateModifiedSectionFromTimes(0, 0);
            data = rec.GetModifiedDataJson()["OverallFile"];
            Assert.Equal("77.4 dB", (string)data["overallData"]["LAeq"]);
            Assert.Equal("85.0 dB", (string)data["overallData"]["LASmax"]);
            Assert.Equal("00:00:02.00", (string)data["overallData"]["RunTime"]);
            // The lookup is by time-history row timestamp, and the row at Start + 2 s is still
            // index 2 after the edits.
            Assert.Equal(2, rec.FindIndexOfTimeHistEntry(Start * 1000L + 2000));

            // Dose channel 2 alone: its LEX runs over its own TWA time.
            ms.Dos1Enable = PropOnOff_t.PROP_OFF;
            ms.Dos2Enable = PropOnOff_t.PROP_ON;
            ms.Dos2CriterionTime = 8;
            rec.MeasSettings = ms;
            rec.RecalculateModifiedSectionFromTimes(0, 0);
            // The 2 s at 77.4 dB are normalised to 8 h: 77.4 + 10·log10(2/28800) ≈ 35.8 dB.
            Assert.Equal("35.8 dB", (string)rec.GetModifiedDataJson()["OverallFile"]["dose"]["Dose2LEPd_LEX"]);
        }

        [Fact]
        public void TwaSumsCarryAndAverageOverTheirOwnTime()
        {
            // Six seconds of 90 dB at 3 dB sum to 6e9, past the low 32 bits of the dose sum.
            var rec = WithHistory(NewRecord(), 90, 90, 90, 90, 90, 90);
            rec.Options[0] = (uint)OptionsBank0Flags.IH;
            var ms = rec.MeasSettings;
            ms.Dos1ExchangeRate = ExchangeRateId_t.offset;
            rec.MeasSettings = ms;
            rec.RecalculateModifiedSectionFromTimes(0, 0);
            // Each 90 dB second adds 10^9 at q = 10, so six reach 6e9, above 2^32; the average
            // still comes back as 90 dB.
            Assert.Equal("90.0 dB", (string)rec.GetModifiedDataJson()["OverallFile"]["dose"]["Dose1Lavg"]);

            // The running form: 90 and 80 dB, then a second under the 85 dB threshold that counts
            // as time only, then the 80 dB second taken out again.
            var twa = new Twa_t();
            // The sample is added to both the energy and the time of the running TWA; the third
            // argument is the threshold, where 0 lets every level count.
            rec.addTwaSample(90, ref twa, 0, 3);
            rec.addTwaSample(80, ref twa, 0, 3);
            // The average of 90 and 80 dB is 10·log10((10^9 + 10^8)/2) ≈ 87.4.
            Assert.Equal(87.4, twa.level.ToDecibels(), 1);
            rec.addTwaSample(60, ref twa, 85, 3);
            // 60 dB is under the 85 dB threshold and adds only a second, giving 10·log10(1.1e9/3)
            // ≈ 85.6.
            Assert.Equal(85.6, twa.level.ToDecibels(), 1);
            rec.removeTwaSample(80, ref twa, 0, 3);
            // Removing the 80 dB sample takes out its energy and one second. This leaves 10^9 over
            // 2 s, or 10·log10(5e8) ≈ 87.0.
            Assert.Equal((87.0, 2f), (Math.Round(twa.level.ToDecibels(), 1), twa.time));
        }

        [Fact]
        public void UserFieldsAreWrittenBackToTheDataFile()
        {
            var path = Path.Combine(Path.GetTempPath(), $"spartan-{Guid.NewGuid():N}.bin");
            // 64 known bytes stand for the meter's data, so the test can check that writing user
            // fields leaves them untouched.
            var meterData = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(path, meterData);
            try
            {
                var rec = NewRecord();
                rec.MetaRec = new SpartanMetaRecord(path);
                rec.UpdateUserFields("Ann", "Survey", "Gate 2", "windy");
                // The second call replaces the fields of the first.
                rec.UpdateUserFields("Ann", "Survey", "Gate 3", "calm");

                var fields = rec.GetUserFields();
                Assert.Equal("Gate 3", (string)fields["Location"]);
                Assert.Equal("calm", (string)fields["Notes"]);
                if (OSHelpers.IsWindows())
                {
                    return; // Windows saves later, not on each change
                }
                // Off Windows the fields are written at once, so nothing is left pending. The
                // first 64 bytes match and the manifest records the meter data ending at 64.
                Assert.False(rec.MetaRec.IsModified);
                Assert.Equal(meterData, File.ReadAllBytes(path).Take(64));

                var read = new SpartanMetaRecord(path);
                Assert.True(read.ReadFromFile());
                Assert.Equal("Ann", read.GeneralBlock.GeneralInfo.User);
                Assert.Equal("Gate 3", read.GeneralBlock.GeneralInfo.Location);
                Assert.Equal(64, read.ManifestBlock.EndOfMeterDataPos);
                // A path with no file reports failure instead of throwing.
                Assert.False(new SpartanMetaRecord(Path.ChangeExtension(path, ".none")).ReadFromFile());
            }
            finally
            {
                // Runs even when an assertion fails, so no temp file is left behind.
                File.Delete(path);
            }
        }
    }
}
