/*
 * Writes measurement reports into ClosedXML worksheets: a System Metrics block of min, max and
 * last rows, one measurement row of up to three weighted dB values with their timestamps, and a
 * full "Measurement History" sheet. The history export builds a DataTable, fills it in chunks of
 * ChunkSize intervals, and writes each chunk below a single header row. After each chunk it
 * applies the under-range conditional formats held in shared list fields. The file-returning
 * overloads create a workbook, hand it to the matching workbook overload, and save it to a
 * temporary .xlsx path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec;
using ClosedXML.Excel;
using System.Data;

namespace BrireTo.SelmeVex.TalmeDex
{
    /// <summary>
    /// Main class to write BrireTo measurement data to ClosedXML capable files.
    /// </summary>
    public sealed partial class SlmExportXlsx : BaseExportXlsx, ISlmExport
    {
        /// <summary>
        /// Adds the System Metrics section to the output report
        /// </summary>
        private int AddSystemMetricsSection(IXLWorksheet ws, SlmRecord rec, int r)
        {
            string label = string.Empty;
            string units = string.Empty;
            string fs = string.Empty;
            int j = 0;

            // Leaves one blank row between the previous content and this section's heading.
            r++;

            label = "System Metrics";
            AddSectionHeadingRow(ws, r, 1, label, DefaultColumnWidth);
            r++;

            // Runs for j = 2, 4 and 6, merging columns 2-3, 4-5 and 6-7 so each Min, Max and Last
            // heading spans the two columns its value row uses.
            for (j = 2; j < 7; j += 2)
            {
                int c1 = j;
                int c2 = c1 + 1;
                ws.Range(r, c1, r, c2).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            ws.Cell(r, 2).SetValue("Min");
            ws.Cell(r, 2).RichText.Bold = true;
            ws.Cell(r, 4).SetValue("Max");
            ws.Cell(r, 4).RichText.Bold = true;
            ws.Cell(r, 6).SetValue("Last");
            ws.Cell(r, 6).RichText.Bold = true;
            r++;

            // Each value starts as InvalidVal and is replaced only when the raw reading lies
            // strictly between 0 and 500; a reading of 0 or 600 stays InvalidVal for
            // AddSummaryRow.
            float fMin = SlmConstants.InvalidVal;
            float fMax = SlmConstants.InvalidVal;
            float fCurrent = SlmConstants.InvalidVal;
            label = "Internal Temperature";
            units = " " + rec.GetPreferredUnits(UnitType.TEMPERATURE);
            fs = SlmCore.GetExcelFormatString(FormatType.STANDARD_2DEC);
            if (rec.SystemMetrics.InternalTemp.min > 0 && rec.SystemMetrics.InternalTemp.min < 500)
            {
                // The 0-500 window is tested on the raw stored temperature, before conversion to
                // the preferred units.
                fMin = rec.ConvertToPreferredUnits(UnitType.TEMPERATURE, rec.SystemMetrics.InternalTemp.min);
            }
            if (rec.SystemMetrics.InternalTemp.max > 0 && rec.SystemMetrics.InternalTemp.max < 500)
            {
                fMax = rec.ConvertToPreferredUnits(UnitType.TEMPERATURE, rec.SystemMetrics.InternalTemp.max);
            }
            if (rec.SystemMetrics.InternalTemp.current > 0 && rec.SystemMetrics.InternalTemp.current < 500)
            {
                fCurrent = rec.ConvertToPreferredUnits(UnitType.TEMPERATURE, rec.SystemMetrics.InternalTemp.current);
            }
            AddSummaryRow(ws, r, 1, label, fMin, fMax, fCurrent, fs, units);
            r++;

            fMin = SlmConstants.InvalidVal;
            fMax = SlmConstants.InvalidVal;
            fCurrent = SlmConstants.InvalidVal;
            label = "External Voltage";
            units = " V";
            fs = SlmCore.GetExcelFormatString(FormatType.STANDARD_2DEC);
            // Voltage uses the same 0-500 window but is written as stored, without unit
            // conversion.
            if (rec.SystemMetrics.ExternalVolts.min > 0 && rec.SystemMetrics.ExternalVolts.min < 500)
            {
                fMin = rec.SystemMetrics.ExternalVolts.min;
            }
            if (rec.SystemMetrics.ExternalVolts.max > 0 && rec.SystemMetrics.ExternalVolts.max < 500)
            {
                fMax = rec.SystemMetrics.ExternalVolts.max;
            }
            if (rec.SystemMetrics.ExternalVolts.current > 0 && rec.SystemMetrics.ExternalVolts.current < 500)
            {
                fCurrent = rec.SystemMetrics.ExternalVolts.current;
            }
            AddSummaryRow(ws, r, 1, label, fMin, fMax, fCurrent, fs, units);

            // r is the row just written (External Voltage), not the next free row, so a caller
            // must advance it before writing more.
            return r;
        }

        /// <summary>
        /// Writes one row of three weighted dB values, each optionally followed by its timestamp,
        /// and advances r through the ref parameter only when it writes.
        /// </summary>
        private static void InsertMeasAndMetric(IXLWorksheet ws, ref int r, string label, float val1, uint? val1Ts, float val2, uint? val2Ts, float val3, uint? val3Ts)
        {
            DateTime epoch = SlmConstants.Epoch;

            List<float> mets = new List<float>();
            mets.Add(SlmConvert.VsqTodB(val1));
            mets.Add(SlmConvert.VsqTodB(val2));
            mets.Add(SlmConvert.VsqTodB(val3));
            // The test runs on the converted dB values, so if all three come back as InvalidVal no
            // row is written and r is left unchanged.
            if (mets[0] == SlmConstants.InvalidVal && mets[1] == SlmConstants.InvalidVal && mets[2] == SlmConstants.InvalidVal)
            {
                return;
            }

            List<DateTime?> mts = new List<DateTime?>();
            // Timestamps are used only when val1Ts is set, and then val2Ts and val3Ts must be set
            // too, since their Value is read unconditionally.
            if (val1Ts != null)
            {
                mts = new List<DateTime?>
                {
                    epoch.AddSeconds(val1Ts.Value),
                    epoch.AddSeconds(val2Ts.Value),
                    epoch.AddSeconds(val3Ts.Value)
                };
            }
            // The row is written one below the incoming r, so r ends on the row just filled.
            r++;
            ws.Cell(r, 1).SetValue(label);
            ws.Cell(r, 1).Style.Font.FontSize = 12;
            // Shrinks every character after the first to size 9, so a label such as "LAeq" shows
            // its first letter at 12 points and the rest smaller.
            CellSubscript(ws.Cell(r, 1), 1, 0);

            int j = 0;
            int k = 2;
            // Each weight takes a value column k and a timestamp column k + 1 starting at column
            // 2, giving pairs 2-3, 4-5 and 6-7; mets and mts hold three entries, so j must stay
            // below three.
            while (j < SlmConstants.NumWeights)
            {
                if (mets[j] != SlmConstants.InvalidVal)
                {
                    ws.Cell(r, k).SetValue(mets[j]);
                    ws.Cell(r, k).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
                if (mts.Count > 0)
                {
                    string ts = string.Format(" {0}", mts[j].Value.ToString("yyyy/MM/dd  H:mm:ss"));
                    // A stored timestamp of 0 seconds equals the epoch and is treated as no time,
                    // leaving the cell blank.
                    if (mts[j] != epoch)
                    {
                        ws.Cell(r, k + 1).SetValue(ts);
                        ws.Cell(r, k + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }
                }
                // The weight's shading covers both cells even when the value or the timestamp was
                // left empty.
                ws.Range(r, k, r, k + 1).Style.Fill.SetBackgroundColor(weightShadings[j]);
                j++;
                k += 2;
            }
        }

        /// <summary>
        /// A len of 0 means from begin to the end of the text; any other len formats exactly that
        /// many characters.
        /// </summary>
        private static void CellSubscript(IXLCell cell, int begin, int len = 0)
        {
            if (len == 0)
            {
                cell.RichText.Substring(begin).FontSize = 9;
            }
            else
            {
                cell.RichText.Substring(begin, len).FontSize = 9;
            }
        }

        /// <summary>
        /// Take the measurement history in an SlmRecord object and create an Excel file output
        /// </summary>
        /// <param name="rec">Class holding all the data of interest</param>
        /// <returns>Output file location if successful</returns>
        public string CreateMeasurementHistoryExport(SlmRecord rec)
        {
            string fileName = SlmCore.GetTempFileName(".xlsx");
            // The caller of this overload receives only the path; the temporary file stays on disk
            // for the caller to use or remove.
            XLWorkbook workbook = new XLWorkbook(XLEventTracking.Disabled);
            CreateMeasurementHistoryExport(rec, workbook);
            workbook.SaveAs(fileName);

            return fileName;
        }

        /// <summary>
        /// Fills a new "Measurement History" sheet in the given workbook without saving it; adding
        /// a second sheet of the same name to one workbook fails in ClosedXML.
        /// </summary>
        public void CreateMeasurementHistoryExport(SlmRecord rec, XLWorkbook wb)
        {
            int intervalCount = rec.Intervals.Count;

            // These lists are read after each chunk is written, so clearing them first keeps
            // formats from an earlier export from being applied to this sheet.
            BroadbandUnderRangeFormat.Clear();
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            DateTimeColumns.Clear();

            var sheet = wb.Worksheets.Add("Measurement History");
            DataTable dt = null;
            IList<string[]> strTable = new List<string[]>();
            IXLRange range = null;

            //  Setup default formatting
            sheet.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.STANDARD_2DEC);                              //  This is the default
            sheet.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;                                   //  Numeric data is right justified
            sheet.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            sheet.Column(1).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.STANDARD_NDEC);    //  Interval number
            sheet.Column(1).Style.Font.Bold = true;
            sheet.SheetView.FreezeRows(1);

            // Rounds up: with a chunk size of 1000, 2500 intervals give 2 full chunks plus 1 for
            // the remaining 500, so 3 chunks.
            int chunkCount = intervalCount / SlmConstants.ChunkSize;
            if (intervalCount % SlmConstants.ChunkSize > 0)
            {
                chunkCount++;
            }

            // With NoTableOutput set, the header goes in as a plain row and every chunk as a plain
            // data range rather than an Excel table.
            NoTableOutput = true;
            if (intervalCount > SlmConstants.ChunkSize)
            {
                NoTableOutput = true;
            }
            dt = BuildMeasurementHistoryDataTable(rec);

            //  Append on HMS heading
            int hmsChanCount = 0;
            // Each octave band adds three channels; the total serves only as a flag for whether
            // OBA headings are added.
            int hmsChanPerType = 3;
            if ((rec.PurOptions & (uint)DeviceCapabilities.OBA_FULL_OCTAVE) > 0 && rec.FullOctaveSpectra.bandWidth > 0)
            {
                hmsChanCount += (hmsChanPerType * SlmConstants.FullOctaveBins);
            }
            if ((rec.PurOptions & (uint)DeviceCapabilities.OBA_THIRD_OCTAVE) > 0 && rec.ThirdOctaveSpectra.bandWidth > 0)
            {
                hmsChanCount += (hmsChanPerType * SlmConstants.ThirdOctaveBins);
            }
            if (hmsChanCount > 0)
            {
                // FULL_AND_THIRD is passed whenever either spectrum is present, whichever of the
                // two triggered it.
                AddObaHeadings(rec, dt, hmsChanPerType, ObaBandwidth.FULL_AND_THIRD);
            }

            // The corrected column is added only when broadband correction and full-octave
            // analysis are both enabled, the full-octave spectrum has a bandwidth, and the OBA
            // weighting is A.
            if ((rec.PurOptions & (uint)DeviceCapabilities.USA_BROADBAND_CORRECTION_ENABLE) > 0 && ((rec.PurOptions & (uint)DeviceCapabilities.OBA_FULL_OCTAVE) > 0) && (rec.FullOctaveSpectra.bandWidth > 0) && (rec.ObaWeightIndex == WeightingNdx.A))
            {
                dt.Columns.Add("Corrected dBA", typeof(float));
            }

            int dataCol = 0;
            int rowIndex = 1;
            int colIndex = 1;
            int lastRow = 0;
            int lastCol = 0;
            int j = 0;

            if (NoTableOutput)
            {
                // The column names become row 1, so data chunks start at row 2.
                strTable.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
                sheet.Cell(rowIndex, colIndex).InsertData(strTable);
            }

            for (int i = 0; i < chunkCount; i++)
            {
                // The table is reused for every chunk, while j is declared outside the loop so
                // interval numbering carries on from the previous chunk.
                dt.Rows.Clear();
                for (int k = 0; j < intervalCount && k < SlmConstants.ChunkSize; j++, k++)
                {
                    IntervalInfo info = rec.Intervals[j];
                    DataRow row = dt.NewRow();
                    dataCol = 0;

                    //  Interval number
                    row[dataCol++] = j + 1;

                    BuildMeasurementHistoryDataRecord(rec, info, row, ref dataCol);

                    dt.Rows.Add(row);
                }

                // Chunk i starts at row 2 + i × ChunkSize, which lines up because every chunk
                // before the last is full.
                rowIndex = 2 + (i * SlmConstants.ChunkSize);
                colIndex = 1;
                if (i == 0)
                {
                    if (NoTableOutput)
                    {
                        range = sheet.Cell(rowIndex, colIndex).InsertData(dt.AsEnumerable());
                    }
                    else
                    {
                        // The table path writes its own header, so it starts at row 1 instead of
                        // 2.
                        rowIndex = 1;
                        IXLTable table = sheet.Cell(rowIndex, colIndex).InsertTable(dt, true);
                        table.ShowAutoFilter = false;
                        range = table;
                    }
                }
                else
                {
                    range = sheet.Cell(rowIndex, colIndex).InsertData(dt.AsEnumerable());
                }
                // lastRow bounds the conditional formats below to the rows of this chunk.
                lastRow = range.LastRow().RowNumber();
                lastCol = range.LastColumn().ColumnNumber();

                foreach (LDConditionalFormat cf in BroadbandUnderRangeFormat)
                {
                    colIndex = cf.ColFirst;
                    lastCol = cf.ColLast;
                    // Cells from -99 up to the entry's ValOne get a light gray fill; broadband
                    // columns also take the entry's number format unless it is the sheet default.
                    sheet.Range(rowIndex, colIndex, lastRow, lastCol).AddConditionalFormat().WhenBetween(-99, cf.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                    if (FormatType.STANDARD_2DEC != cf.fmtId)
                    {
                        sheet.Range(rowIndex, colIndex, lastRow, lastCol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(cf.fmtId);
                    }
                }
                foreach (LDConditionalFormat cf in ObaFullUnderRangeFormat)
                {
                    colIndex = cf.ColFirst;
                    lastCol = cf.ColLast;
                    sheet.Range(rowIndex, colIndex, lastRow, lastCol).AddConditionalFormat().WhenBetween(-99, cf.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                }
                foreach (LDConditionalFormat cf in ObaThirdUnderRangeFormat)
                {
                    colIndex = cf.ColFirst;
                    lastCol = cf.ColLast;
                    sheet.Range(rowIndex, colIndex, lastRow, lastCol).AddConditionalFormat().WhenBetween(-99, cf.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                }
            }

            // From here formatting covers the whole used range, from the first data row to the
            // last written row.
            rowIndex = 2;
            colIndex = 1;
            lastRow = sheet.RangeUsed().LastRow().RowNumber();
            lastCol = sheet.RangeUsed().LastColumn().ColumnNumber();

            //  Do this before modifications below for invalid values
            if (rec.MeasSnapShotEnable)
            {
                // Styled before the invalid-value rule below, which greys values at or below
                // InvalidVal.
                sheet.Range(rowIndex, SoundRecordColumn, lastRow, SoundRecordColumn).Style.Font.SetFontColor(XLColor.FromArgb(255, 41, 70, 127)).Font.SetUnderline(XLFontUnderlineValues.Single).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            }

            // The formula refers to row 2 of the overload column and is applied from row 2 down;
            // Excel shifts the relative reference per row, so each interval number turns dark red
            // when its own row's overload value is above 0.
            string cff = string.Format("={0}2 > 0", LDConvert.GetColumnAlpha(OverloadColumn));
            sheet.Range(rowIndex, colIndex, lastRow, colIndex).AddConditionalFormat().WhenIsTrue(cff).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.STANDARD_NDEC));

            cff = string.Format("={0}2 > 0", LDConvert.GetColumnAlpha(ObaOverloadColumn));
            sheet.Range(rowIndex, colIndex, lastRow, colIndex).AddConditionalFormat().WhenIsTrue(cff).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.STANDARD_NDEC));

            foreach (int col in NoDecimalFormatColumn)
            {
                sheet.RangeUsed().Column(col).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.STANDARD_NDEC);
            }

            // The small tolerance also catches values that differ from InvalidVal only by float
            // rounding.
            sheet.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan(SlmConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);
            
            //  Adjust column output here
            if ((rec.PurOptions & (uint)DeviceCapabilities.NT_GPS_ENABLE) > 0 && rec.GPSControl != GPSControl.DISABLED)
            {
                sheet.Column(5).Style.DateFormat.Format = PreferredDateFormat;
                sheet.Column(6).Style.DateFormat.Format = PreferredTimeFormat;
                sheet.Column(7).Style.DateFormat.Format = PreferredTimeFormatMs;
                sheet.Column(8).Style.DateFormat.Format = PreferredTimeFormatMs;
                sheet.Column(9).Style.DateFormat.Format = PreferredTimeFormatMs;
            }
            else
            {
                sheet.Column(2).Style.DateFormat.Format = PreferredDateFormat;
                sheet.Column(3).Style.DateFormat.Format = PreferredTimeFormat;
                sheet.Column(4).Style.DateFormat.Format = PreferredTimeFormatMs;
                sheet.Column(5).Style.DateFormat.Format = PreferredTimeFormatMs;
                sheet.Column(6).Style.DateFormat.Format = PreferredTimeFormatMs;
            }

            foreach (int ncol in DateTimeColumns)
            {
                sheet.Column(ncol).Style.DateFormat.Format = PreferredTimeFormat;
            }

            sheet.Range(1, 1, 1, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            sheet.Row(1).Style.Font.Bold = true;
            sheet.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Keeps the text headers out of the numeric formats set on the columns.
            sheet.Row(1).Style.NumberFormat.Format = "General";
            try
            {
                // Widths are fitted to rows 1 through 3 only, and any exception is swallowed so a
                // failed autofit does not abort an export whose data is already written.
                sheet.Columns().AdjustToContents(1, 3);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Follows the same pattern as the measurement history overload: fill a fresh workbook,
        /// save it to a temporary .xlsx file and return its path.
        /// </summary>
        public string CreateEventHistoryExport(SlmRecord rec)
        {
            string fileName = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook workbook = new XLWorkbook(XLEventTracking.Disabled);
            CreateEventHistoryExport(rec, workbook);
            workbook.SaveAs(fileName);

            return fileName;
        }
    }
}
