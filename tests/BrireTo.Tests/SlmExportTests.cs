/*
 * Builds binary sound-level-meter records in memory with the TestFiles helpers and translates them
 * with the translate manager from SlmTranslatorTests. It then exports them to xlsx workbooks and
 * reads those back with ClosedXML to check sheets, labels, number formats and computed values.
 * Survey() builds the richest record, with header options, measurement settings, overall octave
 * levels, and Ln-table, event and time-history blocks. Each test deletes the file it exported in a
 * finally block.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using ClosedXML.Excel;
using Xunit;
using static BrireTo.Tests.TestFiles;

namespace BrireTo.Tests
{
    public class SlmExportTests
    {
        /// <summary>
        /// Start time in seconds after SlmConstants.Epoch; event and time-history timestamps are
        /// offsets from it.
        /// </summary>
        const uint Start = 1700000000;
        /// <summary>
        /// Converts dB to the power ratio stored as a linear level, e.g. Sq(70) = 10^7.
        /// </summary>
        static float Sq(double db) => (float)Math.Pow(10, db / 10);

        // A survey record of an 831 with full-octave spectra and an LAeq time history: the overall
        // block's bands at 60..71 dB, an Ln table, one event and three time-history samples.
        static byte[] Survey()
        {
            // Bins are tenths of a dB: ln[600] is the count at 60.0 dB, which the Statistics sheet
            // shows as 90.
            var ln = new int[SlmConstants.NumStatBins];
            ln[0] = 100; ln[600] = 90; ln[900] = 10;
            var ev = Blank<EventRecord_t>();
            (ev.timestamp, ev.duration, ev.level, ev.max, ev.tmax) = (Start + 100, 5, (float)Math.Pow(10, 88 / 20.0), (float)Math.Pow(10, 93 / 20.0), Start + 102);
            // Three samples one second apart, at 70, 71 and 72 dB.
            var th = Enumerable.Range(0, 3).Select(n => Bytes(new TimeHistory_t { timestamp = Start + (uint)n, level = Sq(70 + n) })).ToArray();
            return Record("1234567", s =>
            {
                // Marks full-octave and logging options as purchased; time history is enabled for
                // LAeq only.
                s.Header.options = (uint)(PurchasedOption.FullOba | PurchasedOption.Log);
                s.Meas.ObaBandwidth.data = (int)ObaBandwidth.FullOctave;
                s.Meas.TimeHistoryEnable.data = 1;
                s.Meas.TimeHistoryOptions1.data = 1u << (int)THOptionId.LAEQ_ID;
                // The summary's LNF 10.00 row is expected to use the 10 in this list.
                s.Meas.Percentiles.data = new float[] { 5, 10, 50, 90, 95, 99 };
                // Overall bands at 60 to 71 dB, read back from the OBA sheet's third row.
                for (var i = 0; i < SlmConstants.FullOctaveBins; i++) s.Overall.octave[i].linear.level = Sq(60 + i);
            },
            Block(BlockTag.LnTable, 1, ln.SelectMany(BitConverter.GetBytes).ToArray()),
            Block(BlockTag.EventRecord, 1, Bytes(ev), new byte[2 * 4 * SlmConstants.FullOctaveBins]),
            Block(BlockTag.TimeHistory, 3, th));
        }

        /// <summary>
        /// Reads a cell's text whether it is stored as rich text or as a plain string.
        /// </summary>
        static string Text(IXLCell c) => c.HasRichText ? c.RichText.Text : c.GetString();
        /// <summary>
        /// Returns the first used row whose first cell holds the label; First throws when none
        /// matches, which fails the test.
        /// </summary>
        static IXLRow Row(IXLWorksheet ws, string label) => ws.RowsUsed().First(r => Text(r.Cell(1)) == label);
        /// <summary>
        /// Reads count numeric cells from one row, starting at column col.
        /// </summary>
        static double[] Values(IXLWorksheet ws, int row, int col, int count) => Enumerable.Range(col, count).Select(c => ws.Cell(row, c).GetDouble()).ToArray();

        // Translated through BrireTo.SDK.TalmeDexStd's TranslateManager, written through BrireTo.SelmeVex.TalmeDex's, read back with ClosedXML.
        [Fact]
        public void SurveyFileBecomesAWorkbook()
        {
            // Culture is saved so that the finally block can restore it; labels such as "LNF
            // 10.00" and the number text depend on it.
            var (saved, savedUi) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
            using var t = new SlmTranslatorTests();
            string file = null;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                // Item2 holds the translated records, and Single requires exactly one.
                var rec = (SlmRecord)t._tm.TranslateBinaryData(TranslateType.Slm, t.LdBin("survey.ldbin", Survey())).Item2.Single();
                file = new SelmeVex.TalmeDex.TranslateManager("Tab").SlmExportToXlsx(rec);
                using var wb = new XLWorkbook(file);
                Assert.Equal(new[] { "Summary", "OBA", "Session Log", "Statistics", "Measurement History", "Event History", "Time History" }, wb.Worksheets.Select(w => w.Name));

                var sum = wb.Worksheet("Summary");
                var serial = Row(sum, "Serial Number").Cell(2);
                // The serial shows as seven zero-padded digits with the format 0000000, and
                // overload counts use the format 0.
                Assert.Equal((1234567.0, "0000000", "0"), (serial.GetDouble(), serial.Style.NumberFormat.Format, Row(sum, "# Overloads").Cell(2).Style.NumberFormat.Format));
                var leq = Row(sum, "Leq");
                Assert.Equal((70.0, 80.0), (leq.Cell(2).GetDouble(), leq.Cell(4).GetDouble()));
                // 80 + 10·log10(3600) = 80 + 35.563 = 115.563 dB.
                Assert.Equal(80 + 10 * Math.Log10(3600), Row(sum, "LCE").Cell(2).GetDouble(), 3);
                // The label formats the percentile 10 with two decimals, giving "LNF 10.00" in
                // en-US.
                Assert.Equal(90, Row(sum, string.Format(CultureInfo.CurrentCulture, "LNF {0:F2}", 10f)).Cell(2).GetDouble());

                // Columns 2 to 13 of the OBA sheet's row 3 hold the twelve overall band levels.
                Assert.Equal(Enumerable.Range(60, 12).Select(v => (double)v), Values(wb.Worksheet("OBA"), 3, 2, 12));
                // Rows 2 and 3 of the Session Log show Run, then Stop, in column 4.
                Assert.Equal(new[] { "Run", "Stop" }, new[] { 2, 3 }.Select(r => wb.Worksheet("Session Log").Cell(r, 4).GetString()));
                Assert.Equal(90, Row(wb.Worksheet("Statistics"), string.Format(CultureInfo.CurrentCulture, "{0:F1}", 60f)).Cell(2).GetDouble());

                var mh = wb.Worksheet("Measurement History");
                // The interval row holds 80, 70 and 60 dB in columns 7, 33 and 42.
                Assert.Equal((80.0, 70.0, 60.0), (mh.Cell(2, 7).GetDouble(), mh.Cell(2, 33).GetDouble(), mh.Cell(2, 42).GetDouble()));
                // The interval's LCE is its LCeq 80 dB plus 10·log10(3600 s).
                Assert.Equal("LCE", Text(mh.Cell(1, 8)));
                Assert.Equal(80 + 10 * Math.Log10(3600), mh.Cell(2, 8).GetDouble(), 3);
                var eh = wb.Worksheet("Event History");
                // The event's level and maximum come back in dB from the stored amplitude ratios.
                Assert.Equal(new[] { 88.0, 93 }, Values(eh, 2, 5, 2));
                // The event's 88 dB over 5 s: LCE 88 + 10·log10(5) and EC = 10^8.8 · (20 µPa)² · 5 s in Pa²s.
                Assert.Equal(("LCE", "EC (Pa²s)"), (Text(eh.Cell(1, 12)), Text(eh.Cell(1, 13))));
                Assert.Equal(88 + 10 * Math.Log10(5), eh.Cell(2, 12).GetDouble(), 3);
                // 10^8.8 × 4e-10 × 5 ≈ 1.262 Pa²s, where 4e-10 is (20 µPa)² in Pa².
                Assert.Equal(Math.Pow(10, 8.8) * 4e-10 * 5, eh.Cell(2, 13).GetDouble(), 4);

                // The streamed rows: levels, and the date in the style the SAX writer names.
                var th = wb.Worksheet("Time History");
                // Column 5 of rows 2 to 4 holds the three samples' levels.
                Assert.Equal(new[] { 70.0, 71, 72 }, Enumerable.Range(2, 3).Select(r => th.Cell(r, 5).GetDouble()));
                // Row 4 holds the third sample, stored as a real date Start + 2 seconds after
                // Epoch.
                Assert.Equal(SlmConstants.Epoch.AddSeconds(Start + 2), th.Cell(4, 3).GetDateTime());
                Assert.Equal("yyyy/mm/dd hh:mm:ss", th.Cell(4, 3).Style.NumberFormat.Format);
            }
            finally
            {
                (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (saved, savedUi);
                // file stays null when translation or export threw, so there is nothing to delete.
                if (file != null) File.Delete(file);
            }
        }

        // The summary sheet on its own, through the one-record export.
        [Fact]
        public void SummaryExportsAlone()
        {
            using var t = new SlmTranslatorTests();
            // A record built from the serial number alone, with no extra blocks.
            var rec = (SlmRecord)t._tm.TranslateBinaryData(TranslateType.Slm, t.LdBin("run.ldbin", Record("1234567"))).Item2.Single();
            // The one-record export writes its own workbook file, which the test deletes in
            // finally.
            var file = new SelmeVex.TalmeDex.SlmExportXlsx("Tab").CreateSummaryExport(rec);
            try
            {
                using var wb = new XLWorkbook(file);
                Assert.Equal(1234567.0, Row(wb.Worksheet("Summary"), "Serial Number").Cell(2).GetDouble());
            }
            finally { File.Delete(file); }
        }

        // A version 4 event adds columns of every weighting; the exposure columns still name the
        // record's own (C).
        [Fact]
        public void EventExposureTakesTheRecordsWeighting()
        {
            using var t = new SlmTranslatorTests();
            // An event block in which every field is zero.
            var ev = Block(BlockTag.EventRecord, 1, Bytes(Blank<EventRecord_t>()));
            // Sets the block header's ver to 4 by writing one byte at that field's marshalled
            // offset.
            ev[(int)Marshal.OffsetOf<BlockHeader_t>(nameof(BlockHeader_t.ver))] = 4;
            var rec = (SlmRecord)t._tm.TranslateBinaryData(TranslateType.Slm, t.LdBin("v4.ldbin", Record("1234567", ev))).Item2.Single();
            // Builds only the event-history table, without writing a file, so the column names can
            // be read.
            var names = new SelmeVex.TalmeDex.SlmExportXlsx("Tab").BuildEventHistoryDataTable(rec).Columns.Cast<DataColumn>().Select(c => c.ColumnName);
            // Even with the added weighting columns, the last two columns stay LCE and EC (Pa²s).
            Assert.Equal(new[] { "LCE", "EC (Pa²s)" }, names.TakeLast(2));
        }

        // A logged wind speed of 10 m/s, shown in English units: 22.37 mph.
        [Fact]
        public void WindSpeedTakesWindUnits()
        {
            using var t = new SlmTranslatorTests();
            // One 70 dB sample followed by a float 10, the value of the single extra channel
            // enabled below.
            var th = Block(BlockTag.TimeHistory, 1, Bytes(new TimeHistory_t { timestamp = Start, level = Sq(70) }), BitConverter.GetBytes(10f));
            var rec = (SlmRecord)t._tm.TranslateBinaryData(TranslateType.Slm, t.LdBin("wind.ldbin", Record("1234567", s =>
            {
                s.Header.options = (uint)PurchasedOption.Log;
                s.Meas.TimeHistoryEnable.data = 1;
                s.Meas.TimeHistoryOptions1.data = 1u << (int)THOptionId.LAEQ_ID;
                // Options2 holds the option ids from 32 up, so the wind-speed bit is shifted by
                // its id minus 32.
                s.Meas.TimeHistoryOptions2.data = 1u << ((int)THOptionId.WEATHER_WIND_SPEED - 32);
                s.Meas.Percentiles.data = new float[] { 5, 10, 50, 90, 95, 99 };
            }, th))).Item2.Single();
            // English units make the export show the logged 10 m/s in mph.
            rec.Units = UnitConversion.English;
            var file = new SelmeVex.TalmeDex.TranslateManager("Tab").SlmExportToXlsx(rec);
            try
            {
                using var wb = new XLWorkbook(file);
                var ws = wb.Worksheet("Time History");
                // The header is found by its prefix because its unit suffix depends on the
                // record's units.
                var head = ws.Row(1).CellsUsed().Single(c => c.GetString().StartsWith("WEATHER_WIND_SPEED"));
                Assert.Equal("WEATHER_WIND_SPEED (mph)", head.GetString());
                // 10 m/s ÷ 0.44704 m/s per mph ≈ 22.369 mph.
                Assert.Equal(22.369, ws.Cell(2, head.Address.ColumnNumber).GetDouble(), 3);
            }
            finally { File.Delete(file); }
        }
    }
}
