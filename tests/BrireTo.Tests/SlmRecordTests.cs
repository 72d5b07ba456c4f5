/*
 * Exercises SlmRecord and the report definitions built on it, using one record that Filled fills
 * with known levels, times, calibrations, an Ln table and community noise totals stored as mean
 * squares times seconds. Each test traces a derived value back to those inputs: summaries and
 * labels, Ln lookups, SEL and exposure, RT60 slopes and averages, FFT levels, and the metadata
 * blocks written after meter data. The definitions and Get methods read the record as it stands,
 * so changing a field in Filled moves several assertions at once.
 */
using System;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Core.ReportGen;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json;
using Xunit;

namespace BrireTo.Tests
{
    public class SlmRecordTests
    {
        // Mean-square value of a level in dB.
        static float Sq(double db) => (float)Math.Pow(10, db / 10);

        /// <summary>
        /// Shared by the first three tests; RunTime 3600 s lies inside a 3660 s span from StartTime
        /// to EndTime, with 60 s paused.
        /// </summary>
        static SlmRecord Filled()
        {
            var rec = new SlmRecord
            {
                Model = "831C", SerialNumber = "0001234", DataFileName = "831C_0001.ldbin", User = "u",
                StartTime = 1000000, EndTime = 1003660, RunTime = 3600, PauseTime = 60,
                Leq = 80, LAeq = 80, LCeq = 85, Peak = 120, PeakMaxTime = 1000010, LTm5 = 82, TaktMetricEnable = 1,
                RmsWeightIndex = WeightingNdx.A, PeakWeightIndex = WeightingNdx.C, DetectorIndex = DetectorNdx.Slow,
                Integration = IntegrationMethod.Exposure, PurOptions = (uint)(PurchasedOption.FullOba | PurchasedOption.Dose),
                SplTrig1 = 85, Trig1Count = 3, Trig1Duration = 12.5f, PeakTrig2 = 135, Peak2Count = 1,
                OverLoads = new Overload_t { count = 2, duration = 0.5f, OBAcount = 1, OBAduration = 0.25f },
                LnValues = new float[] { 1, 10, 33.3f, 50, 90, 99 },
                DayTime = 7 * 3600, EveningTime = 19 * 3600, NightTime = 22 * 3600, EveningPenalty = 5, NightPenalty = 10,
                DailyNoise = new DailyNoise_t { Ldn_Day = Sq(60) * 54000, T_Ldn_Day = 54000, Ldn_Night = Sq(50) * 32400, T_Ldn_Night = 32400 },
            };
            var d = new slm2();
            // Only the A-weighted slow channel gets levels, so AnyDataDefinition shows LSmax and
            // hides LFmax; max Sq(95) and min time 1000200 return as LASmax 95 and LASminTime.
            d.a.slow = new LevelTs_t { level = Sq(80), max = Sq(95), tmax = 1000100, min = Sq(40), tmin = 1000200 };
            d.c.peak = new LevelTs_t { max = Sq(120), tmax = 1000010 };
            rec.AnyData = d;
            // The spectra and Ln info are read out, changed and assigned back whole, so the change
            // is stored whether or not the getter hands back a copy.
            var fo = rec.FullOctaveSpectra; fo.bandWidth = 1; rec.FullOctaveSpectra = fo;
            // Ln table: 100 samples, 10 at 90.0 dB (bin 900) and 90 at 60.0 dB (bin 600).
            var ln = rec.LnInfo; ln.samples = 100; ln.lnTable[900] = 10; ln.lnTable[600] = 90; rec.LnInfo = ln;
            // Offsets of 0.1 before and 0.3 after give the summary's CalDeviation of 0.2; the two
            // dates become PreCalTime and PostCalTime.
            var cal = new CalData2_t { calibrationDate = 999000, calLevel = 114, offset = 0.1f, preampType = (int)PreampType.PRM831 };
            var post = new CalData2_t { calibrationDate = 1004000, calLevel = 114, offset = 0.3f };
            rec.CalHistory = new CalHistory2_t { data = new[] { cal, post } };
            rec.InitCalHistoryData();
            return rec;
        }

        [Fact]
        public void ReportDefinitionsShowTheRecordsValues()
        {
            var rec = Filled();
            var sum = new SummaryDefinition(rec);
            // Duration follows the clock span, 1003660 − 1000000 = 3660, not RunTime's 3600.
            Assert.Equal(3660f, sum.Duration);
            Assert.Equal(999000, sum.PreCalTime);
            Assert.Equal(1004000, sum.PostCalTime);
            Assert.Equal(0.2, sum.CalDeviation, 3);

            var met = new MetricsDefinition(rec);
            Assert.Equal(95, met.LASmax, 3);
            Assert.Equal(1000200u, (uint)met.LASminTime);
            // Labels come from the weighting and detector indexes: A and Slow give LA and LAS, and
            // PeakWeightIndex C with the same detector letter gives LCS.
            Assert.Equal("LA", met.LeqLbl);
            Assert.Equal("LAS", met.SPLLbl);
            Assert.Equal("LCS", met.PeakLbl);
            // Filled sets TaktMetricEnable to 1 and includes PurchasedOption.Dose in PurOptions,
            // and both flags read true.
            Assert.True(met.ShowLAFTM5 && met.HasDose);
            // LAE is Leq plus 10·log10 of the 3600 s RunTime: 80 + 35.563 = 115.563 dB.
            Assert.Equal(80 + 10 * Math.Log10(3600), met.LAE, 3);

            var exc = new ExceedancesDefinition(rec);
            Assert.Equal((85.0, 3.0, 12.5, 135.0, 1.0), (exc.SPLTrig1Lvl, exc.SPLTrig1Count, exc.SPLTrig1Duration, exc.Peak2Lvl, exc.Peak2Count));
            Assert.Equal("LAS > ", exc.SPLLbl);

            var ovl = new OverloadsDefinition(rec);
            Assert.Equal((2, 0.5, 1, 0.25, true), (ovl.Count, ovl.Duration, ovl.OBACount, ovl.OBADuration, ovl.HasOBA));

            var st = new StatisticsDefinition(rec);
            // Labels[1] joins the LAS label with LnValues[1], 10, shown to one decimal.
            Assert.Equal("LAS 10.0", st.Labels[1]);
            // With 10 of 100 samples at 90 dB, percentiles 1 and 10 give 90, while 33.3 and above
            // fall into the 90 samples at 60.
            Assert.Equal(new double[] { 90, 90, 60, 60, 60, 60 }, st.Values.ConvertAll(v => Math.Round(v, 3)));

            var any = new AnyDataDefinition(rec);
            Assert.True(any.LSmax.Visible && !any.LFmax.Visible);
            Assert.Equal(120, any.Lpeak.CLevel, 3);

            var cn = new CommunityNoiseDefinition(rec);
            // Each period level is 10·log10 of its energy over its seconds: Sq(60)·54000 / 54000
            // gives 60 dB.
            Assert.Equal(60, cn.LDNDay, 3);
            Assert.Equal(50, cn.LDNNight, 3);
            // Day 15 h at 60 dB, night 9 h at 50 + 10 dB: Ldn = 60 dB.
            Assert.Equal(60, cn.LDN, 3);
            // Filled sets no Lden totals, and LDEN comes back as LDConstants.InvalidVal.
            Assert.Equal(LDConstants.InvalidVal, cn.LDEN);
        }

        [Fact]
        public void LnIsTheLevelExceededForThePercentOfSamples()
        {
            var rec = Filled();
            // GetLn takes an index into LnValues: index 1 is L10, reached by the 10 samples in bin
            // 900; index 2 is L33.3, inside the 90 samples at 60 dB.
            Assert.Equal(90f, rec.GetLn(1));
            Assert.Equal(60f, rec.GetLn(2));
            // A newer table starts at LnLowerdB instead of the table's base.
            Assert.Equal(80f, rec.GetLn(2, false));
            // A default record's Ln info carries none of the samples set in Filled, and the lookup
            // returns InvalidVal.
            rec.LnInfo = new SlmRecord().LnInfo;
            Assert.Equal(LDConstants.InvalidVal, rec.GetLn(1));
        }

        [Fact]
        public void SelAndExposureFollowLeqAndRunTime()
        {
            var rec = Filled();
            Assert.Equal(80 + 10 * Math.Log10(3600), rec.GetSEL(), 3);
            // 80 dB(A) for one hour is 4e-10 * 1e8 = 0.04 Pa²h; 8 h give 0.32 Pa²h.
            Assert.Equal(0.04, rec.GetSE(0), 5);
            // GetSE(0) matched the one-hour RunTime and GetSE(8) eight times it, so a nonzero
            // argument gives the hours the exposure covers.
            Assert.Equal(0.32, rec.GetSE(8), 5);
            rec.RunTime = 0;
            Assert.Equal(LDConstants.InvalidVal, rec.GetSEL());
        }

        [Fact]
        public void Rt60DecayTimesComeFromTheSchroederSlopeAndAverageOverIncludedDecays()
        {
            var rec = new SlmRecord { Rt60SamplePeriod = Rt60SamplePeriod.Ms10, Rt60Bandwidth = Rt60Bandwidth.ThirdOctave };
            // -0.6 dB a 10 ms sample is 60 dB a second: T20, T30 and EDT are all 1 s.
            var curve = new float[100];
            for (var n = 0; n < curve.Length; n++) curve[n] = -0.6f * n;
            // Point 8 sits at −4.8 dB, 42 at −25.2, 58 at −34.8 and 90 at −54: roughly 20 and 30
            // dB below a −5 dB start.
            var lims = new Rt60DataLimits_t { startPoint = 8, twentydBPoint = 42, thirtydBPoint = 58, stopPoint = 90 };
            DataLimitsEDT_t edt = default;
            Rt60Data_t rt = default;
            rec.rt60_calc_slopes(curve, lims, ref edt, 0, ref rt);
            Assert.Equal((-0.6, 1.0, 1.0, 1.0), (Math.Round(rt.slopeT20, 4), Math.Round(rt.T20, 4), Math.Round(rt.T30, 4), Math.Round(rt.EDT, 4)));
            // The EDT end point is the first sample 10 dB under the start: −0.6 × 25 = −15 dB,
            // while sample 24 is only −14.4.
            Assert.Equal(25, edt.tendBPoint);

            // Three decays: position 0 at 1.0 s, then two at position 1, one of 1.2 s included and
            // one of 9 s left out.
            foreach (var (pos, t20, inc) in new[] { (0, 1.0f, true), (1, 1.2f, true), (1, 9f, false) })
            {
                var e = new EventInfo();
                e.T2.Position = pos;
                e.T2.IncludeInAvg = inc;
                e.T2.Rt60.stSpl.stSam.data[(int)Rt60RecType.T20].sample[22] = t20;
                rec.Events.Add(e);
            }
            // The metadata flags override IncludeInAvg by event index: event 2 (9 s) is brought in
            // and event 1 (1.2 s) dropped.
            rec.MetaRec.Rt60DecayBlock.Decays[2] = true;
            rec.MetaRec.Rt60DecayBlock.Decays[1] = false;
            rec.UpdateDecaysWithMetaData();
            // Events 0 and 2 are counted, and their T20 at band 22 averages (1 + 9) / 2 = 5 s.
            Assert.Equal(2, rec.Rt60CalcData(rec));
            Assert.Equal(5f, rec.GetRT60Data(rec.P1.Rx.T2, Rt60RecType.T20, 22, rec.Rt60TriggerMethod));
            // With no record type the call names band 22, which in the ThirdOctave list set above
            // is 1k.
            Assert.Equal("1k", rec.GetRT60DataAsString(Rt60RecType.RT60_NORECORD, 22, rec.Rt60TriggerMethod));
            // Position 1 keeps one decay, event 2, once event 1 is dropped.
            Assert.Equal(1, rec.GetRT60DecaysPerPosition(1));
        }

        [Fact]
        public void FftLevelsAndLinesComeFromTheOverallSpectrum()
        {
            var rec = new SlmRecord();
            rec.FftOverall.FrequencySpan = FftFrequencySpan.Span1k;
            rec.FftOverall.NumLines = FftLines.Lines400;
            rec.FftOverall.Fft = new FftRecord_t { stInfo = new FftInfo_t { arrSize = 4, leq = 1e8f, count = 3 } };
            rec.FftOverall.InitLevelArrays(4);
            rec.FftOverall.Fft.stLevels.levelAvg[2] = 1e6f;
            Assert.Equal(80f, rec.GetFftLeq(VsqConvert.Dbx10), 3);
            Assert.Equal(60f, rec.GetFftData(FftLevel.FFT_AVG, 2, VsqConvert.Dbx10), 3);
            Assert.Equal(LDConstants.InvalidVal, rec.GetFftData(FftLevel.FFT_MAX, 9, VsqConvert.Dbx10));
            // 1000 Hz over 400 lines: 2.5 Hz a line.
            Assert.Equal(10.0, rec.GetFrequencyFromLine(4), 6);
        }

        [Fact]
        public void MetadataIsAppendedAfterTheMeterDataWithAManifestTrailer()
        {
            var meta = new MetaDataRecord();
            meta.GeneralBlock.GeneralInfo.User = "u1";
            meta.ManifestBlock.NextMetaBlockPos = 100;
            var ms = new MemoryStream();
            // The 120 zero bytes stand for meter data; NextMetaBlockPos 100 places the first block
            // inside them, at byte 100, not after byte 120.
            ms.Write(new byte[120]);
            meta.AppendMetaBlocks(ms);

            // The last 8 bytes: the manifest token, then the manifest's offset from the end.
            var br = new BinaryReader(ms);
            ms.Seek(-8, SeekOrigin.End);
            Assert.Equal((int)BlockToken.Manifest, br.ReadInt32());
            ms.Seek(br.ReadInt32(), SeekOrigin.End);
            // Each block opens with five uint32 values: word 0 the tag, word 1 the block length
            // including these 20 bytes, word 4 the token; the JSON body follows.
            var hdr = new[] { br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32() };
            Assert.Equal(((uint)BlockTag.Manifest, (uint)BlockToken.Manifest), (hdr[0], hdr[4]));
            var mf = JsonConvert.DeserializeObject<ManifestMetaBlock>(Encoding.UTF8.GetString(br.ReadBytes((int)hdr[1] - 20)));
            Assert.Equal(6, mf.BlockList.Count);
            Assert.Equal((BlockTag.GeneralInfo, 100L), (mf.BlockList[0].BlockTag, mf.BlockList[0].Offset));

            // The offset the manifest gave leads to the general block's header and JSON, holding
            // the user set at the start.
            ms.Position = 100;
            var gh = new[] { br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32() };
            var gi = JsonConvert.DeserializeObject<GeneralMetaBlock>(Encoding.UTF8.GetString(br.ReadBytes((int)gh[1] - 20)));
            Assert.Equal(("u1", (uint)BlockTag.BLOCK_GENERAL), (gi.GeneralInfo.User, gh[0]));
        }
    }
}
