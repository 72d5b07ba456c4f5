/*
 * Builds meter files with TestFiles (an RT60 record, an FFT record and an HVM200 run), translates
 * each through the manager aliased as ExportManager, exports it to a workbook and reads the sheets
 * back with ClosedXML to check sheet names, labels and values. xUnit makes a new instance per
 * test, so each test gets its own random folder: the constructor points TMPDIR at it and Dispose
 * restores the saved value and deletes the folder. The inputs are written into that folder, and
 * each workbook is opened from the string the export returns.
 */
using System;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TalmeDexStd;
using ClosedXML.Excel;
using Xunit;
using static BrireTo.Tests.TestFiles;
using ExportManager = BrireTo.SelmeVex.TalmeDex.TranslateManager;

namespace BrireTo.Tests
{
    // The exporters write to the temp folder: these tests point it (TMPDIR) at their own folder,
    // so they run alone.
    [CollectionDefinition(nameof(XlsxExportTests), DisableParallelization = true)]
    public class XlsxExportCollection { }

    [Collection(nameof(XlsxExportTests))]
    public class XlsxExportTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder already exists when
        /// TMPDIR is pointed at it.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Saved before the constructor overwrites it; if it was null, Dispose's restore removes
        /// the variable again.
        /// </summary>
        readonly string _tmp = Environment.GetEnvironmentVariable("TMPDIR");
        readonly ExportManager _tm = new ExportManager("tab");

        public XlsxExportTests() => Environment.SetEnvironmentVariable("TMPDIR", _dir);

        /// <summary>
        /// TMPDIR is restored before the recursive delete, which also removes the input files and
        /// anything the exporters wrote there.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("TMPDIR", _tmp); Directory.Delete(_dir, true); }

        /// <summary>
        /// Sets only bins 4 and 5, which the RT60 test reads as the 125 and 250 Hz rows; bin 5 is
        /// half of bin 4, so T2(0.7f, 0.75f) gives a 250 Hz T20 of 0.35.
        /// </summary>
        static Rt60T2_t T2(float t20, float t30)
        {
            var t = Blank<Rt60T2_t>();
            t.includedInAvg = 1;
            t.position = 1;
            t.T20[4] = t20; t.T30[4] = t30; t.T20[5] = t20 / 2; t.T30[5] = t30 / 2;
            return t;
        }

        // The row whose first cell reads label.
        static IXLRow Find(IXLWorksheet ws, string label) => ws.RowsUsed().First(r => r.Cell(1).GetString() == label);

        /// <summary>
        /// Compares to three decimal places, so a float expectation such as 0.8f (0.800000011 as a
        /// double) still matches the cell.
        /// </summary>
        static void Near(double expected, IXLCell cell) => Assert.Equal(expected, cell.GetDouble(), 3);

        [Fact]
        public void Rt60RecordExports()
        {
            var meas = Meas();
            meas.InstrumentMode.data = (int)InstrumentMode.RT60;
            meas.RT60_Bandwidth.data = (int)Rt60Bandwidth.FullOctave;
            meas.LowestFrequency.data = (int)Frequency.BAND_125;
            meas.HighestFrequency.data = (int)Frequency.BAND_250;
            meas.ExceedanceTimeHistoryPeriod.data = (int)TimeHistoryPeriod.Ms100;
            var avg = new Rt60_AverageT2_t { com = new Rt60Common_t { totalCount = 1, averageCount = 1, positions = 1, numFreqBands = SlmConstants.FullOctaveBins }, T2 = T2(0.8f, 0.9f), decaysPerPosition = new int[SlmConstants.MaxDecaysPerPosition] };
            var decay = Blank<Rt60_SampleT2WithLimits_t>();
            decay.T2 = T2(0.7f, 0.75f);
            // One decay of a pre-trigger and one sample of the level and the 12 octave bands: 125 Hz at 60 then 40 dB.
            var ex = new Exceedance_t { timestamp = Start + 60, ExTHcount = 1, ExTHpretrigger = 1 };
            // Two samples of 13 floats each (the level 1f, then 12 bins with only bin 4 set: 1e3,
            // then 1e2), 26 floats or 104 bytes in all.
            var eth = new[] { 1e3f, 1e2f }.SelectMany(v => new[] { 1f }.Concat(Enumerable.Range(0, SlmConstants.FullOctaveBins).Select(b => b == 4 ? v : 0f))).SelectMany(BitConverter.GetBytes).ToArray();
            var byTime = Blank<ByTimeSpectraLevel_t>();
            byTime.numFreqBands = SlmConstants.FullOctaveBins;
            // Carries the same two bin-4 values as the event time history above, so both sources
            // agree.
            byTime.sampleCount = 2;
            byTime.freq[4].sample[0] = 1e3f;
            byTime.freq[4].sample[1] = 1e2f;
            // A length excess of 0 makes each record length in the container exactly its byte
            // count; the four RT60 blocks go after the session log.
            var file = LdBin(_dir, "rt60.ldbin", 0, Record("1234567", meas,
                Block(BlockTag.RaT2, 1, Bytes(avg)),
                Block(BlockTag.RaRT60, 1, Bytes(ex), Bytes(decay)),
                Block(BlockTag.EventTimeHist, 1, eth),
                Block(BlockTag.RaABTSLeq, 1, Bytes(byTime))));

            // Item2 holds the translated records; Single also asserts that the file yields exactly
            // one.
            var rec = _tm.TranslateSlmBinaryData(file).Item2.Single();
            using var wb = new XLWorkbook(_tm.SlmExportToXlsx(rec));

            Assert.Equal(new[] { "Summary", "Session Log", "RT60 Detail", "Ensemble RT60 Time Series", "RT60 Detail Time Series" }, wb.Worksheets.Select(w => w.Name));
            var summary = wb.Worksheet("Summary");
            Assert.Equal(("1234567", 10d), (Find(summary, "Serial Number").Cell(2).GetString(), Find(summary, "Sample Period").Cell(2).GetDouble()));
            Near(0.8f, Find(summary, "125").Cell(3)); // the ensemble's T20
            Assert.Equal("Run", wb.Worksheet("Session Log").Cell(2, 4).GetString());
            var detail = wb.Worksheet("RT60 Detail");
            Assert.Equal(("T20 (By Time) (s)", 1, 1), (detail.Cell(1, 9).GetString(), detail.Cell(2, 1).GetValue<int>(), detail.Cell(2, 5).GetValue<int>()));
            Near(0.7f, detail.Cell(2, 9));
            // Row 3 is bin 5, whose T20 was halved by T2: 0.7 / 2 = 0.35.
            Near(0.35f, detail.Cell(3, 9));
            var ensemble = wb.Worksheet("Ensemble RT60 Time Series");
            Assert.Equal(("125", "250"), (ensemble.Cell(1, 2).GetString(), ensemble.Cell(1, 3).GetString()));
            Near(-0.99, ensemble.Cell(2, 1));
            Near(60, ensemble.Cell(2, 2));
            Near(40, ensemble.Cell(3, 2));
            var series = wb.Worksheet("RT60 Detail Time Series");
            // Only a decay's first row carries its label; the following row of the same decay is
            // blank.
            Assert.Equal(("Decay 1", ""), (series.Cell(2, 1).GetString(), series.Cell(3, 1).GetString()));
            Near(-0.1, series.Cell(2, 3));
            Near(60, series.Cell(2, 4));
            Near(40, series.Cell(3, 4));
        }

        // An FFT block: its head (two FFT overloads), then the averages and the maxima of each line.
        static byte[] Fft(uint start, float duration, float leq, float[] avg) =>
            Bytes(new FftInfo_t { arrSize = (uint)avg.Length, startTime = start, duration = duration, count = 3, leq = leq, lpeak = leq * 10, overloadCount = 2 })
                .Concat(avg.Concat(avg.Select(v => v * 2)).SelectMany(BitConverter.GetBytes)).ToArray();

        [Fact]
        public void FftRecordExports()
        {
            var meas = Meas();
            meas.InstrumentMode.data = (int)InstrumentMode.FFT;
            meas.FFT_FreqSpan.data = (int)FftFrequencySpan.Span1k;
            meas.FFT_WindowType.data = (int)FftWindow.FFT_WINDOW_HANNING;
            meas.Tonality_1996_2.data = (int)FftTonalityStandard.R2007;
            meas.RegressionSpan.data = (int)FftRegressionRange.R2;
            // 100 lines of 10 Hz at 30 dB; a tone of 60 dB at 800 Hz.
            var spectrum = Enumerable.Range(0, 100).Select(i => i == 80 ? 1e6f : 1e3f).ToArray();
            // One overall block of 120 s, then two 60 s history blocks starting at Start and Start
            // + 60, each with leq ten times the next.
            var file = LdBin(_dir, "fft.ldbin", 0, Record("1234567", meas,
                Block(BlockTag.Fft_OverallData, 1, Fft(Start, 120, 1e7f, spectrum)),
                Block(BlockTag.Fft_MeasurementHistory, 1, Fft(Start, 60, 1e6f, spectrum)),
                Block(BlockTag.Fft_MeasurementHistory, 1, Fft(Start + 60, 60, 1e5f, spectrum))));

            var rec = _tm.TranslateSlmBinaryData(file).Item2.Single();
            using var wb = new XLWorkbook(_tm.SlmExportToXlsx(rec));

            Assert.Equal(new[] { "Summary", "Session Log", "FFT Overall", "FFT Measurement History (Avg)", "FFT Measurement History (Max)", "FFT Tonality" }, wb.Worksheets.Select(w => w.Name));
            Assert.Equal("1234567", Find(wb.Worksheet("Summary"), "Serial Number").Cell(2).GetString());
            Assert.Equal("Run", wb.Worksheet("Session Log").Cell(2, 4).GetString());
            var overall = wb.Worksheet("FFT Overall");
            Near(70, Find(overall, "Broadband").Cell(2));
            Near(60, Find(overall, "800").Cell(2));
            // The maxima are twice the averages, so the 800 Hz maximum is 60 + 10·log10(2) ≈ 63.01
            // dB.
            Near(60 + 10 * Math.Log10(2), Find(overall, "800").Cell(3));
            // Fft writes overloadCount = 2 into every head.
            Assert.Equal(2, Find(overall, "# FFT Overloads").Cell(2).GetDouble());
            // Record 1's Leq then, from column J, its lines: the tone at line 80.
            var history = wb.Worksheet("FFT Measurement History (Avg)");
            // The first interval's leq of 1e6 reads as 60 dB, just as the overall's 1e7 reads as
            // the 70 dB broadband.
            Near(60, Find(history, "1").Cell(8));
            Near(60, Find(history, "1").Cell(10 + 80));
            // The second interval's leq is 1e5, but its lpeak is leq · 10 = 1e6, which matches the
            // 60 read here.
            Near(60, Find(wb.Worksheet("FFT Measurement History (Max)"), "2").Cell(8));
            // One tone in the overall and in each measurement; the window's bandwidth is too wide (E).
            var tonality = wb.Worksheet("FFT Tonality");
            // Single also asserts that the translator found exactly one tone in the overall
            // spectrum.
            var tone = rec.FftOverall.ToneInfo.Single();
            var row = tonality.RowsUsed().First(r => r.Cell(1).GetString().StartsWith("Overall"));
            Assert.Equal((800d, 6d, "E A "), (row.Cell(2).GetDouble(), row.Cell(6).GetDouble(), row.Cell(13).GetString()));
            Near(tone.ToneLevel, row.Cell(3));
            Near(tone.MaskingNoise, row.Cell(4));
            // One 800 Hz row each for the overall and the two measurement-history intervals.
            Assert.Equal(3, tonality.Column(2).CellsUsed().Count(c => c.GetString() == "800"));
        }

        [Fact]
        public void HvmRecordExports()
        {
            // With the summary present, the file translates to exactly one record.
            var rec = _tm.TranslateHvm200BinaryData(Hvm2(_dir, true)).Single();
            using var wb = new XLWorkbook(_tm.HvmExportToXlsx(rec));

            Assert.Equal(new[] { "Summary", "Time History" }, wb.Worksheets.Select(w => w.Name));
            var summary = wb.Worksheet("Summary");
            Assert.Equal("2001", Find(summary, "Serial Number").Cell(2).GetString());
            Near(rec.OvAeqX, Find(summary, "aRMS").Cell(2));
            var th = wb.Worksheet("Time History");
            // Row 1 holds headers, so row 3 is the second sample: its flags of 9 give the X
            // overload, and the note "bump" is at Start + 5.
            Assert.Equal(("x RMS", "X", "bump"), (th.Cell(1, 3).GetString(), th.Cell(3, 11).GetString(), th.Cell(3, 13).GetString()));
            // Sample index 1 sits two rows down, in row 3.
            Near(rec.HVMSampleData[1].RmsX, th.Cell(3, 3));

            // Without its time history (the overall only) there is no workbook.
            rec = (HvmRecord)new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, Hvm2(_dir, true), overallOnly: true).Item2.Single();
            // This translates the same file again, now overall only through the other manager
            // type; the export then returns an empty string instead of a path.
            Assert.Equal("", _tm.HvmExportToXlsx(rec));
        }
    }
}
