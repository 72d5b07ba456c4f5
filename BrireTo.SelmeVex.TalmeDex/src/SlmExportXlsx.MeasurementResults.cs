using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using ClosedXML.Excel;

namespace BrireTo.SelmeVex.TalmeDex
{
    public sealed partial class SlmExportXlsx : BaseExportXlsx, ISlmExport
    {
        /// <summary>
        /// Adds the Measurement Results section to the Summary sheet: the overall levels of the A,
        /// C and Z weightings (Leq, the slow, fast and impulse max and min, the peak), each max and
        /// min with its time, then the sound exposure level and the overloads. Returns the row of
        /// the last line written, like AddSystemMetricsSection. The section always starts in
        /// column A, whatever column c the caller last wrote.
        /// </summary>
        private int AddMeasurementResultsSection(IXLWorksheet ws, SlmRecord rec, int r, int c, string units)
        {
            AddSectionHeadingRow(ws, ++r, 1, "Measurement Results", DefaultColumnWidth);
            r++;

            // One value/time column pair a weighting, as InsertMeasAndMetric writes them; the
            // units head the label column.
            ws.Cell(r, 1).SetValue(units);
            for (int j = 0; j < SlmConstants.NumWeights; j++)
            {
                int c1 = 2 + 2 * j;
                ws.Range(r, c1, r, c1 + 1).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(r, c1).SetValue(SlmConstants.Weights[j]);
                ws.Cell(r, c1).Style.Font.Bold = true;
            }

            // The overall block holds mean squares; InsertMeasAndMetric turns them into dB and
            // leaves out a row none of the weightings has.
            slm2 d = rec.AnyData;
            InsertMeasAndMetric(ws, ref r, "Leq", d.a.linear.level, null, d.c.linear.level, null, d.z.linear.level, null);
            InsertMeasAndMetric(ws, ref r, "LSmax", d.a.slow.max, d.a.slow.tmax, d.c.slow.max, d.c.slow.tmax, d.z.slow.max, d.z.slow.tmax);
            InsertMeasAndMetric(ws, ref r, "LFmax", d.a.fast.max, d.a.fast.tmax, d.c.fast.max, d.c.fast.tmax, d.z.fast.max, d.z.fast.tmax);
            InsertMeasAndMetric(ws, ref r, "LImax", d.a.impulse.max, d.a.impulse.tmax, d.c.impulse.max, d.c.impulse.tmax, d.z.impulse.max, d.z.impulse.tmax);
            InsertMeasAndMetric(ws, ref r, "LSmin", d.a.slow.min, d.a.slow.tmin, d.c.slow.min, d.c.slow.tmin, d.z.slow.min, d.z.slow.tmin);
            InsertMeasAndMetric(ws, ref r, "LFmin", d.a.fast.min, d.a.fast.tmin, d.c.fast.min, d.c.fast.tmin, d.z.fast.min, d.z.fast.tmin);
            InsertMeasAndMetric(ws, ref r, "LImin", d.a.impulse.min, d.a.impulse.tmin, d.c.impulse.min, d.c.impulse.tmin, d.z.impulse.min, d.z.impulse.tmin);
            InsertMeasAndMetric(ws, ref r, "Lpeak", d.a.peak.max, d.a.peak.tmax, d.c.peak.max, d.c.peak.tmax, d.z.peak.max, d.z.peak.tmax);

            // The exposure level of the run under the record's RMS weighting.
            r++;
            AddSummaryRow(ws, r, 1, SlmLegacy.MakeLWeightDetectorString((int)rec.RmsWeightIndex, -1, "E"), rec.GetSEL(), units, null,
                SlmCore.GetExcelFormatString(FormatType.Decimal, false));

            string countFormat = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, ++r, 1, "# Overloads", rec.OverLoads.count, null, null, countFormat);
            AddSummaryRow(ws, ++r, 1, "Overload Duration", rec.OverLoads.duration, "s", null, null);
            if (rec.IsObaAvailable())
            {
                AddSummaryRow(ws, ++r, 1, "# OBA Overloads", rec.OverLoads.OBAcount, null, null, countFormat);
                AddSummaryRow(ws, ++r, 1, "OBA Overload Duration", rec.OverLoads.OBAduration, "s", null, null);
            }
            return r;
        }
    }
}
