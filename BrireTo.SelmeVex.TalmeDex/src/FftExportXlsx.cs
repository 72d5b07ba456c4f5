/*
 * Builds an Excel report of one sound level meter record with ClosedXML. CreateWorkbook fills a
 * pre-styled temporary file with a Summary sheet, a Session Log sheet and an FFT Overall sheet. It
 * adds average and maximum FFT history sheets and an FFT Tonality sheet only when the record has
 * that data. Each sheet builder advances a running row counter `r` through shared helpers such as
 * AddFftSumarySection. Frequency bins below 3 Hz and poor-quality tone cells are first collected
 * as format markers in instance lists while the data rows are built, and the sheet is coloured
 * from those lists after the data is inserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using ClosedXML.Excel;

using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.TalmeDex
{
    /// <summary>
    /// Sheet layout is done by hand. Row and column numbers are 1-based worksheet positions, except
    /// `col` counters into DataRow objects, which are 0-based.
    /// </summary>
    public sealed class FftExportXlsx : BaseExportXlsx, IFftExport
    {
        public IList<LDConditionalFormat> FftFrequencyUnderRange { get; set; }
        /// <summary>
        /// Markers for frequency bins below 3 Hz, refilled by each FFT sheet builder. On the FFT
        /// Overall sheet RowFirst/RowLast are 1-based data-table row numbers and ColLast is a
        /// worksheet column. On history sheets ColFirst/ColLast are worksheet column numbers.
        /// </summary>
        public IList<LDConditionalFormat> FftLowFreqFormat { get; set; }
        /// <summary>
        /// The three Qi lists hold single-cell markers (worksheet row, 1-based column) added by
        /// AddQualityFormat while tonality rows are built. CreateFftTonalityExport paints them
        /// after the data is inserted.
        /// </summary>
        public IList<LDConditionalFormat> QiTimeFormat { get; set; }
        public IList<LDConditionalFormat> QiBtoneFormat { get; set; }
        public IList<LDConditionalFormat> QiBeffFormat { get; set; }
        /// <summary>
        /// Worksheet column numbers set by BuildFftTonalityDataTable. They stay 0 until that method
        /// has run, so the tonality sheet must build its table before it uses them.
        /// </summary>
        public int CritCol { get; set; }
        public int BtoneCol { get; set; }
        public int BeffCol { get; set; }


        #region Members
        // for conditional formatting
        public static IList<String> QualityIndicatorLegend
        = new List<String>()
        { "Quality Indicator Legend"
        , "% = Tone Bandwidth > 10% of Critical Bandwidth (red alert)"
        , "E = Effective Bandwidth > 5% of Critical Bandwidth (red alert)"
        , "R = Insufficient Regression Data (red alert)"
        , "C = Using C Weighting (recommend A)"
        , "Z = Using Z Weighting (recommend A)"
        , "W = Window not Hanning"
        , "T = Run Time < 60 secs (yellow alert)"
        };
        private List<int> formatAsNumber = new List<int>();
        private List<int> formatNoDecimal = new List<int>();
        private List<int> formatGrayText = new List<int>();
        private List<int> formatRowBold = new List<int>();
        private List<int> formatColorYellow = new List<int>();
        #endregion Members

        #region Constructors
        /// <summary>
        /// All format-marker lists start empty so that the sheet builders can Clear or Add without
        /// null checks.
        /// </summary>
        public FftExportXlsx()
        {
            FftFrequencyUnderRange = new List<LDConditionalFormat>();
            FftLowFreqFormat = new List<LDConditionalFormat>();
            QiTimeFormat = new List<LDConditionalFormat>();
            QiBtoneFormat = new List<LDConditionalFormat>();
            QiBeffFormat = new List<LDConditionalFormat>();
        }
        #endregion  Constructors

        #region Methods
        /// <summary>
        /// The returned path is the temporary file that holds the finished workbook. Sheets appear
        /// in the order they are added here: Summary, Session Log, FFT Overall, then the optional
        /// history and tonality sheets.
        /// </summary>
        public override string CreateWorkbook(SlmRecord rec, object saxLock = null)
        {
            // The base class creates an empty workbook file with custom styles, and the workbook
            // is opened on that file so those styles carry over to every sheet added below.
            string tmpFile = CreateEmptySpreadsheetWithCustomStyles("", false);

            using (XLWorkbook wb = new XLWorkbook(tmpFile, XLEventTracking.Disabled))
            {
                InitUnderRangeArrays(rec);

                // Summary Tab
                CreateSummaryExport(rec, wb);

                // Session Log Tab
                CreateSessionLogExport(rec, wb);

                // FFT Overall Tab
                CreateFftOverallExport(rec, wb);

                // FFT History Tab
                if (rec.IsFftHistoryAvailable())
                {
                    // Each call adds its own worksheet, named by level, so both calls can share
                    // one workbook. The average sheet comes first.
                    CreateFftHistoryExport(rec, FftLevel.FFT_AVG, wb);
                    CreateFftHistoryExport(rec, FftLevel.FFT_MAX, wb);
                }

                // FFT Tonality Tab
                if (rec.IsFftTonalityAvailable())
                {
                    CreateFftTonalityExport(rec, wb);
                }

                // Saving back to the same temporary path keeps the custom-style file as the single
                // output.
                wb.SaveAs(tmpFile);
            }

            // These steps take the file path rather than the workbook object, so they run only
            // after the using block has saved and released the workbook.
            SetPaneForSheetsWithFrozenRows(tmpFile);
            if (IsLocalized)
            {
                UpdateConditionalFormatting(tmpFile);
            }

            return tmpFile;
        }

        /// <summary>
        /// Fills the "Summary" sheet with label/value rows through AddSummaryRow. The whole sheet
        /// defaults to a time number format, right alignment and bold header row. Column 1 (labels)
        /// is bold, left aligned and General, and column 4 is General.
        /// </summary>
        public override void CreateSummaryExport(SlmRecord rec, XLWorkbook wb)
        {
            IXLWorksheet ws = wb.Worksheets.Add("Summary");
            // row/cols indexed to (Row, Col)
            ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.TimeMS, false);
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Row(1).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(1).Style.NumberFormat.Format = "General";
            ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(4).Style.NumberFormat.Format = "General";

            // The heading is written at ++r, so content starts on row 2 and row 1 stays empty.
            // After each row `r` is advanced to the next free row.
            int r = 1;
            int c = 1;
            float val = 0;
            string str = string.Empty;
            string src = string.Empty;
            string uom = string.Empty;
            string note = string.Empty;
            string fmt = string.Empty;


            str = "Summary";
            AddSectionHeadingRow(ws, ++r, 1, str, DefaultColumnWidth);
            r++;

            str = "File Name";
            src = rec.DataFileName;
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            str = "Serial Number";
            val = (float)rec.SerialNum;
            fmt = "0000000";
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;

            str = "Model";
            src = rec.GetFullModelString();
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            str = "Firmware Version";
            src = rec.FirmwareRev;
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            str = "User";
            // The row number is stored on the record before the row is written, so the record
            // knows which worksheet row holds the User value. Location, Job Description and Note
            // do the same below.
            rec.UserRow = r;
            src = rec.User;
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;
                    
            str = "Location";
            rec.LocationRow = r;
            src = rec.Location;
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            str = "Job Description";
            rec.JobDescriptionRow = r;
            src = rec.JobDescription;
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            str = "Note";
            rec.NoteRow = r;
            src = rec.Note;
            // The note text can be long, so columns 2 to 6 of this row are merged with wrap turned
            // on. Left and centre alignment apply across the merged area.
            ws.Range(r, 1, r, 6).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            ws.Range(r, 2, r, 6).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            // An extra increment leaves one blank row between blocks. The same pattern appears
            // before each section heading below.
            r++;
            str = "Measurement Description";
            src = rec.OverallTitle;
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            AddMeasurementTimeSection(rec, ws, ref r, c);
            r++;

            AddPrePostCalibrationSection(rec, ws, ref r, c);
            r++;

            str = "FFT Settings";
            AddSectionHeadingRow(ws, ++r, 1, str, DefaultColumnWidth);
            r++;

            str = "Preamp";
            src = rec.PreampName;
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            AddFftSumarySection(rec, ws, ref r, c, FftExportSheet.SUM);
            r++;

            str = "Overall Broadband Data";
            AddSectionHeadingRow(ws, ++r, 1, str, DefaultColumnWidth);
            r++;

            WeightingNdx ndx = rec.ObaWeightIndex;
            int rmsDetIndex = -1; // eq value
            str = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, "eq");
            val = rec.Leq;
            uom = "dB";
            AddSummaryRow(ws, r, c, str, val, uom, null, null);
            r++;

            str = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, "max");
            val = rec.Max;
            uom = "dB";
            // Record times are seconds counted from SlmConstants.Epoch and are converted to
            // DateTime here so the cell can use PreferredDateTimeFormat.
            DateTime tmp = SlmConstants.Epoch.AddSeconds(rec.MaxTime);
            AddSummaryRow(ws, r, c, str, val, null, uom, tmp, PreferredDateTimeFormat);
            r++;

            str = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, "min");
            val = rec.Min;
            tmp = SlmConstants.Epoch.AddSeconds(rec.MinTime);
            AddSummaryRow(ws, r, c, str, val, null, uom, tmp, PreferredDateTimeFormat);
            r++;

            str = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, "peak (max)");
            val = rec.Peak;
            tmp = SlmConstants.Epoch.AddSeconds(rec.PeakMaxTime);
            AddSummaryRow(ws, r, c, str, val, null, uom, tmp, PreferredDateTimeFormat);
            r++;

            r++;

            str = "Overload";
            val = SlmConvert.VsqTodB(rec.NFOverload);
            AddSummaryRow(ws, r, c, str, val, uom, null, null);
            r++;

            str = "# Overloads";
            val = rec.OverLoads.count;
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;

            str = "Overload Duration";
            val = rec.OverLoads.duration;
            uom = "s";
            AddSummaryRow(ws, r, c, str, val, uom, null, null);
            r++;

            str = "FFT Overload";
            val = SlmConvert.VsqTodB(rec.NFOverload);
            // When the range is not Normal, the FFT overload level is 33 dB below the meter
            // overload. For example, 140 dB from VsqTodB becomes 107 dB.
            val -= rec.ObaRange == ObaRange.Normal ? 0 : 33;
            uom = "dB";
            AddSummaryRow(ws, r, c, str, val, uom, null, null);
            r++;

            str = "# FFT Overloads";
            val = rec.GetFftOverloadCount();
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;

            str = "FFT Overloads Duration";
            val = rec.GetFftOverloadDuration();
            uom = "s";
            AddSummaryRow(ws, r, c, str, val, uom, null, null);
            r++;

            r++;
            // light gray out all invalid (-999) numbers
            ws.RangeUsed().AddConditionalFormat().
                WhenEqualOrLessThan( SlmConstants.InvalidVal + 2e-05f ).
                Font.SetFontColor(XLColor.LightGray);

            if (rec.IsValidCalHistoryAvailable())
            {
                AddCalHistorySection(rec, ws, ref r, c);
                r++;
            }
            if (rec.IsValidCalCheckHistoryAvailable())
            {
                AddCalCheckHistorySection(rec, ws, ref r, c);
                r++;
            }

            // autofit column widths equal to max content width
            ws.Columns().AdjustToContents(); 
        }
        #endregion

        #region FFT Worksheets

        /// <summary>
        /// Stand-alone variant: builds only the FFT Overall sheet in a new, unstyled workbook and
        /// saves it to a new temporary .xlsx path, which it returns.
        /// </summary>
        public string CreateFftOverallExport(SlmRecord rec)
        {
            String outFile = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook wbx = new XLWorkbook(XLEventTracking.Disabled);

            CreateFftOverallExport(rec, wbx);
            wbx.SaveAs(outFile);

            return outFile;
        }

        /// <summary>
        /// Lays out the FFT settings block, a broadband Leq/Lpeak pair, then one row per frequency
        /// bin with its average and maximum levels.
        /// </summary>
        public void CreateFftOverallExport(SlmRecord rec, XLWorkbook wb)
        {
            // BuildFftOverallDataTable appends to this list, so markers left by an earlier sheet
            // must be removed first.
            FftLowFreqFormat.Clear();
            string sheetName = "FFT Overall";
            IXLWorksheet ws = wb.Worksheets.Add(sheetName);
            // row/cols indexed to (Row, Col)
            ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.TimeMS, false);
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Row(1).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            int r = 1;
            int c = 1;
            float val = 0;
            string str = string.Empty;
            string src = string.Empty;
            string uom = string.Empty;
            string fmt = string.Empty;

            str = sheetName;
            AddSectionHeadingRow(ws, ++r, 1, str, DefaultColumnWidth);

            r++;
            AddFftSumarySection(rec, ws, ref r, c, FftExportSheet.OVERALL);

            str = "FFT Overall Count";
            val = rec.GetFftCount();
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;

            r++;
            WeightingNdx ndx = rec.ObaWeightIndex;
            int rmsDetIndex = -1; // eq value
            str = "eq (dB)";
            string leqStr = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, str);
            str = "peak (max) (dB)";
            string lpkStr = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, str);
            str = string.Empty;
            // This row serves as column headings for the broadband values on the next row. The
            // empty first label leaves column 1 blank.
            AddSummaryRow(ws, r, c, str, leqStr, lpkStr, "", "", "", "", "", "");
            ws.Row(r).Style.Font.Bold = true;
            ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            r++;

            str = "Broadband";
            float leq = rec.GetFftLeq(VsqConvert.Dbx10);
            float lpk = rec.GetFftLpeak(VsqConvert.Dbx10);
            AddSummaryRow(ws, r, c, str, leq, lpk, null, null, "", Single.PositiveInfinity, "");
            ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            r++;

            // The table's column names become a one-row header list, which is inserted above the
            // data so that headings and values share the same columns.
            DataTable dt = BuildFftOverallDataTable(rec);
            IList<string[]> rows = new List<String[]>();
            rows.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

            // ++r leaves one blank row after the broadband row.
            IXLRange rh = ws.Cell(++r, 1).InsertData(rows);
            rh.Style.Font.Bold = true;
            rh.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Data starts on the row after the header, one worksheet row per DataRow. Column 1
            // holds the frequency.
            IXLRange rd = ws.Cell(++r, 1).InsertData(dt.AsEnumerable());
            rd.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(rd.FirstRow().RowNumber(), 1, rd.LastRow().RowNumber(), 1).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.T18defaultS, false);

            // apply to all grayed out freq less than 3Hz
            foreach (LDConditionalFormat x in FftLowFreqFormat)
            {
                // RowFirst is the 1-based row within the data table, so adding r - 1 gives the
                // worksheet row. For example, with data starting at row 30, table row 1 maps to
                // row 30. Columns 1 through ColLast are greyed, so the frequency cell is greyed
                // along with the levels.
                ws.Range(x.RowFirst + r - 1, 1, x.RowLast + r - 1, x.ColLast).Style.Font.SetFontColor(XLColor.DarkGray);
            }

            // light gray out all invalid (-999) numbers
            ws.RangeUsed().AddConditionalFormat().
                WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05f).
                Font.SetFontColor(XLColor.LightGray);

            // autofit column widths equal to max content width
            ws.Columns().AdjustToContents();
        }

        public string CreateFftHistoryExport(SlmRecord rec, FftLevel level)
        {
            String outFile = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook wbx = new XLWorkbook(XLEventTracking.Disabled);

            CreateFftHistoryExport(rec, level, wbx);
            wbx.SaveAs(outFile);

            return outFile;
        }

        /// <summary>
        /// Builds one history sheet for the given level: FFT settings, counts, a header row, then
        /// one row per stored measurement. Each row holds its time fields, overloads, broadband
        /// level and the full spectrum across the columns.
        /// </summary>
        public void CreateFftHistoryExport(SlmRecord rec, FftLevel level, XLWorkbook wb)
        {
            // The list is cleared again just before the table is built. The second clear is the
            // one that guarantees only this sheet's low-frequency columns are present.
            FftLowFreqFormat.Clear();
            // Add new worksheet
            string sheetName = level == FftLevel.FFT_AVG ? 
                "FFT Measurement History (Avg)" : 
                "FFT Measurement History (Max)";
            IXLWorksheet ws = wb.Worksheets.Add(sheetName);
            // row/cols indexed to (Row, Col)
            ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.TimeMS, false);
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Row(1).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            int r = 1;
            int c = 1;
            float val = 0;
            string str = string.Empty;
            string src = string.Empty;
            string uom = string.Empty;
            string fmt = string.Empty;

            str = sheetName;
            AddSectionHeadingRow(ws, ++r, 1, str, DefaultColumnWidth);

            r++;
            AddFftSumarySection(rec, ws, ref r, c, FftExportSheet.OVERALL);

            str = "FFT Record Count";
            val = rec.FftHistory.Count;
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;
            str = "FFT Overall Count";
            val = rec.GetFftCount();
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;

            r++;
            if (level == FftLevel.FFT_AVG)
            {
                str = "FFT Average Spectrum";
            }
            else
            {
                str = "FFT Max Spectrum";
            }
            AddSectionHeadingRow(ws, ++r, 1, str, DefaultColumnWidth);

            // Build column columns
            FftLowFreqFormat.Clear();
            int ovldCol = 0;
            int cntCol = 0;
            // ovldCol and cntCol come back as 1-based column numbers, which match worksheet
            // columns because the data is inserted at column 1.
            DataTable dt = BuildFftHistoryDataTable(rec, level, out ovldCol, out cntCol);
            IList<string[]> rows = new List<String[]>();
            rows.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

            ws.Cell(++r, 1).InsertData(rows);
            ws.Row(r).Style.Font.Bold = true;
            ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // This number format is applied to the header row, which holds the column names,
            // including the per-bin frequency labels.
            ws.Row(r).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.T18defaultS, false);

            // Add all rows/columns of data
            for (int i = 0; i < rec.FftHistory.Count; i++)
            {
                MeasureFft mr = rec.FftHistory[i];
                DataRow row = dt.NewRow();
                int col = 0; // NOTE: col type and value vary

                // Record numbers are 1-based. BuildFftHistoryDataRecord then continues from column
                // index 1 and must write exactly as many values as the table has columns.
                row[col++] = i + 1;
                BuildFftHistoryDataRecord(rec, mr, row, ref col, level);
                dt.Rows.Add(row);
            }
            IXLRange range = ws.Cell(++r, 1).InsertData(dt.AsEnumerable());

            // first_row is the first data row. The header sits at first_row - 1, which is why
            // several ranges below start one row higher.
            int first_row = r;
            int first_col = 1;
            int last_row = range.LastRow().RowNumber();
            int last_col = range.LastColumn().ColumnNumber();

            // standard formatting -- ws.Range(row_start, col_start, row_end, col_end)
            // format numeric cells - right align
            ws.Range(first_row - 1, first_col, last_row, last_col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(first_row, first_col, last_row, first_col).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Count, false);
            // The overload-count and measurement-count columns are integers, so they get the count
            // format instead of the sheet's default time format.
            ws.Range(first_row, ovldCol, last_row, ovldCol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Count, false);
            ws.Range(first_row, cntCol, last_row, cntCol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Count, false);

            // apply to all grayed out freq less than 3Hz
            foreach (LDConditionalFormat x in FftLowFreqFormat)
            {
                // Each low-frequency marker is one worksheet column. The grey covers the header
                // cell and every data cell in that column. For example, at 1 Hz resolution, bins
                // 0, 1 and 2 Hz grey columns 10, 11 and 12.
                first_col = x.ColFirst;
                last_col = x.ColLast;
                ws.Range(first_row - 1, first_col, last_row, last_col).Style.Font.SetFontColor(XLColor.DarkGray);
            }

            // light gray out all invalid (-999) numbers
            ws.RangeUsed().AddConditionalFormat().
                WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05f).
                Font.SetFontColor(XLColor.LightGray);

            // date, time and duration columns
            ws.Range(first_row, 2, last_row, 2).Style.DateFormat.Format = PreferredDateFormat;
            // Column 2 (Date) and column 3 (Time) hold the same DateTime value and differ only in
            // format. Columns 4 and 6 hold TimeSpan durations shown with milliseconds.
            ws.Range(first_row, 3, last_row, 3).Style.DateFormat.Format = PreferredTimeFormat;
            ws.Range(first_row, 4, last_row, 4).Style.DateFormat.Format = PreferredTimeFormatMs;
            ws.Range(first_row, 6, last_row, 6).Style.DateFormat.Format = PreferredTimeFormatMs;

            // autofit column widths equal to max content width
            ws.Columns().AdjustToContents(); 
        }

        public string CreateFftTonalityExport(SlmRecord rec)
        {
            String outFile = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook wbx = new XLWorkbook(XLEventTracking.Disabled);

            CreateFftTonalityExport(rec, wbx);
            wbx.SaveAs(outFile);

            return outFile;
        }

        /// <summary>
        /// Builds the tonality sheet: FFT settings with quality highlights, tonality settings, then
        /// one row per detected tone. Overall tones come first, followed by each history
        /// measurement's tones. A Quality Indicator legend is placed beside the settings block.
        /// </summary>
        public void CreateFftTonalityExport(SlmRecord rec, XLWorkbook wb)
        {
            // Add new worksheet
            string sheetName = "FFT Tonality";
            IXLWorksheet ws = wb.Worksheets.Add(sheetName);
            // row/cols indexed to (Row, Col)
            ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.TimeMS, false);
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Row(1).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            int r = 1;
            int c = 1;
            float val = 0;
            string str = string.Empty;
            string src = string.Empty;
            string uom = string.Empty;
            string fmt = string.Empty;

            str = "FFT Tonality";
            AddSectionHeadingRow(ws, ++r, 1, str, DefaultColumnWidth);

            r++;
            AddFftSumarySection(rec, ws, ref r, c, FftExportSheet.TONALITY);

            str = "FFT Record Count";
            val = rec.FftHistory.Count;
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;
            str = "FFT Overall Count";
            val = rec.GetFftCount();
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;

            r++;
            str = "FFT Tonality";
            AddSectionHeadingRow(ws, ++r, 1, str, DefaultColumnWidth);

            r++;
            str = "Tone Seek Delta";
            val = rec.GetFftToneSeekDelta();
            uom = "dB";
            AddSummaryRow(ws, r, c, str, val, uom, null, null);
            r++;
            str = "Regression Range";
            string regStr = string.Format("±{0}", rec.GetFftRegressionRange());
            uom = "x Bcrit";
            fmt = SlmCore.GetExcelFormatString(FormatType.Time2, false);
            AddSummaryRow(ws, r, c, str, regStr, uom, null, fmt, "", "", "", "");
            // The legend has one line per row and ends on this Regression Range row. With 8 legend
            // entries it starts 8 rows above r and ends at r.
            int qi_start_row = r - QualityIndicatorLegend.Count;
            r++;

            // Build spreadsheet row -> column list
            DataTable dt = BuildFftTonalityDataTable();
            IList<string[]> rows = new List<String[]>();
            rows.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

            // Add FFT Tone column headings at specific columns
            ws.Cell(++r, 1).InsertData(rows);
            ws.Row(r).Style.Font.Bold = true;
            ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // CritCol through CritCol + 2 hold band start, a " - " separator and band end. Merging
            // their headings lets "Critical Band (Hz)" span all three, and it also hides the
            // default names the two unnamed columns receive.
            ws.Range(r, CritCol, r, CritCol + 2).Merge();

            // Add all rows/columns of overall / measurement FFT Tone data
            IList<ToneInfo> ti = rec.FftOverall.ToneInfo;
            // `row` tracks the worksheet row of the DataRow being built. It is pre-incremented
            // from the header row, so each value equals the final worksheet row of that tone,
            // which is what the quality markers need.
            int row = r;
            bool first = true;
            foreach(ToneInfo tone in ti)
            {
                string overallStrMeasStr = string.Empty;
                float duration = rec.GetFftDuration();
                // Quality flags depend on window, weighting and duration, so they are recomputed
                // here before the tone's row is written. The overall spectrum uses the record's
                // total FFT duration.
                tone.SetQualityIndicators(rec.FftWindow, rec.ObaWeightIndex, duration);

                if (first)
                {
                    // Only the first tone of a spectrum gets the label with its duration. Later
                    // tones of the same spectrum get an empty description cell.
                    string timeData = duration.SecondsToFormatedString();
                    str = "Overall";
                    overallStrMeasStr = str + Environment.NewLine + timeData;
                    first = false;
                }

                DataRow datarow = dt.NewRow();
                int col = 0; // NOTE: col type and value vary
                row++;

                datarow[col++] = overallStrMeasStr; // Row Description
                if (!tone.GoodTime && !string.IsNullOrEmpty(overallStrMeasStr))
                {
                    // After col++ the index is 1, which is the 1-based worksheet column of the
                    // description cell. A short run time is flagged only on labelled rows.
                    AddQualityFormat(QiTimeFormat, row, col);
                }

                BuildFftTonalityDataRecord(rec, tone, datarow, row, ref col);
                dt.Rows.Add(datarow);
            }

            // meas_count numbers the history measurements from 1 in list order, and each
            // measurement uses its own duration for the quality checks.
            int meas_count = 0;
            foreach (MeasureFft mf in rec.FftHistory)
            {
                IList<ToneInfo> ti2 = mf.ToneInfo;
                first = true;
                meas_count++;

                foreach (ToneInfo tone in ti2)
                {
                    string measStrMeasStr = string.Empty;
                    float duration = mf.Duration;
                    tone.SetQualityIndicators(rec.FftWindow, rec.ObaWeightIndex, duration);

                    if (first)
                    {
                        string timeData = duration.SecondsToFormatedString();
                        str = string.Format("Measurement {0}", meas_count);
                        measStrMeasStr = str + Environment.NewLine + timeData;
                        first = false;
                    }

                    DataRow datarow = dt.NewRow();
                    int col = 0; // NOTE: col type and value vary
                    row++;

                    datarow[col++] = measStrMeasStr; // Row Description
                    if (!tone.GoodTime && !string.IsNullOrEmpty(measStrMeasStr))
                    {
                        AddQualityFormat(QiTimeFormat, row, col);
                    }

                    BuildFftTonalityDataRecord(rec, tone, datarow, row, ref col);
                    dt.Rows.Add(datarow);
                }
            }

            // Data is inserted directly below the header row. The Qi markers already point at
            // these rows because `row` was counted from the same header row.
            int first_row = r + 1;
            int first_col = 1;
            int last_row = first_row + dt.Rows.Count;
            int last_col = dt.Columns.Count;
            IXLRange range = ws.Cell(first_row, first_col).InsertData(dt.AsEnumerable());
            range.Style.Font.Bold = false; // data not bold
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // The start frequency is right aligned and the end frequency (CritCol + 2) is left
            // aligned, so together with the centred " - " cell the band reads as "start - end".
            ws.Range(first_row, CritCol, last_row, CritCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; // numeric tone values
            ws.Range(first_row, CritCol + 2, last_row, CritCol + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left; // breaktone (merge center)
            // format quality cells
            ws.Range(first_row, BtoneCol, last_row, BtoneCol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Time2, false); // 2 decimal places
            ws.Range(first_row, BeffCol, last_row, BeffCol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Time2, false); // 2 decimal places

            // add cell color formats for poor quality settings
            
            // go back through finished range and set background color for those marked
            foreach (LDConditionalFormat fmt_ in QiTimeFormat)
            {
                // bg yellow, red font
                ws.Cell(fmt_.RowFirst, fmt_.ColFirst).Style.Fill.SetBackgroundColor(XLColor.Khaki);
                ws.Cell(fmt_.RowFirst, fmt_.ColFirst).Style.Font.SetFontColor(XLColor.Red);
            }
            foreach (LDConditionalFormat fmt_ in QiBtoneFormat)
            {
                // bg red, font
                ws.Cell(fmt_.RowFirst, fmt_.ColFirst).Style.Fill.SetBackgroundColor(XLColor.Pink);
            }
            foreach (LDConditionalFormat fmt_ in QiBeffFormat)
            {
                // bg red, font
                ws.Cell(fmt_.RowFirst, fmt_.ColFirst).Style.Fill.SetBackgroundColor(XLColor.Pink);
            }

            // light gray out all invalid (-999) numbers
            ws.Range(first_row, first_col, last_row, last_col).AddConditionalFormat().
                WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05f).
                Font.SetFontColor(XLColor.LightGray);

            // autofit column widths equal to max content width
            ws.Columns().AdjustToContents();
            
            // add and format Quality Indicator legend separetly just to the right of the section heading
            first_row = qi_start_row;
            // The legend starts two columns right of CritCol (the band-end column) and its border
            // spans five columns. It sits in rows of the settings block, which hold values only in
            // the first columns.
            first_col = CritCol + 2;
            last_row = qi_start_row + QualityIndicatorLegend.Count -1;
            last_col = first_col + 4;
            var rangeQi = ws.Cell(first_row, first_col).InsertData(QualityIndicatorLegend);
            ws.Cell(first_row, first_col).Style.Font.Bold = true;
            ws.Range(first_row, first_col, last_row, last_col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Range(first_row, first_col, last_row, last_col).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
        #endregion

        #region FFT Helpers
        /// <summary>
        /// Writes the shared FFT settings rows starting at `r` and leaves `r` on the next free row.
        /// For sheets other than SUM it also adds FFT overload figures and the measurement time
        /// section. On TONALITY it highlights settings that raise quality indicators.
        /// </summary>
        private void AddFftSumarySection(SlmRecord rec, IXLWorksheet ws, ref int r, int c, FftExportSheet sheet)
        {
            // FFT SUMMARY SETTINGS
            float val = 0;
            string str = string.Empty;
            string src = string.Empty;
            string uom = string.Empty;
            string fmt = string.Empty;

            str = "FFT Frequency Span";
            val = rec.GetFftFrequencySpan();
            uom = "Hz";
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, uom, null, fmt);
            r++;

            str = "FFT Lines";
            val = rec.GetFftNumLines();
            AddSummaryRow(ws, r, c, str, val, null, null, fmt);
            r++;

            str = "FFT Resolution";
            // The unit is still "Hz" from the span row above. Only the number format changes, to
            // the T18defaultS format.
            val = rec.FftOverall.GetResolution();
            fmt = SlmCore.GetExcelFormatString(FormatType.T18defaultS, false);
            AddSummaryRow(ws, r, c, str, val, uom, null, fmt);
            r++;

            str = "FFT Window";
            src = rec.FftOverall.GetWindowAsString();
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            // window type highlight 
            if (FftExportSheet.TONALITY == sheet &&
                FftWindow.FFT_WINDOW_HANNING != rec.FftWindow)
            {
                ws.Cell(r, 2).Style.Fill.SetBackgroundColor(XLColor.Khaki);
            }
            r++;

            str = "FFT Frequency Weighting";
            src = String.Format("{0} Weighting", rec.FrequencyWeighting.ToString());
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            // weighting type highlight 
            if (FftExportSheet.TONALITY == sheet &&
                RmsWeightId.Cal != rec.FrequencyWeighting)
            {
                ws.Cell(r, 2).Style.Fill.SetBackgroundColor(XLColor.Khaki);
            }
            r++;

            str = "FFT Run Mode";
            src = rec.FftOverall.GetRunModeAsString(rec.FftRunMode);
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            str = "FFT Count";
            // only valid in COUNT mode
            if (FftRunMode.COUNT == rec.FftRunMode || FftRunMode.TIMED == rec.FftRunMode)
            {
                src = String.Format("{0}", rec.MeasCounts);
                AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            }
            else
            {
                src = String.Format("{0}", "n/a");
                AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
                ws.Cell(r, 2).Style.Font.SetFontColor(XLColor.DarkGray);
            }
            r++;

            str = "FFT Time";
            // only valid in TIMED mode
            if (FftRunMode.TIMED == rec.FftRunMode)
            {
                src = String.Format("{0}", rec.RunTimer);
                AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            }
            else
            {
                src = String.Format("{0}", "n/a");
                AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
                ws.Cell(r, 2).Style.Font.SetFontColor(XLColor.DarkGray);
            }
            r++;
            
            str = "FFT Measurement History";
            src = (rec.MeasHistEnabled > 0) ? "On" : "Off";
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            r++;
            // range settings
            str = "FFT Range";
            // The same ObaRange value is labelled differently by meter type. On the 2270C, Normal
            // reads "High" and anything else reads "Normal". Other meters show "Normal" or "Low".
            if (rec.MeterType == MeterType.SLM2270C)
            {
                // For the 2270, the obaRange values are reversed.
                src = rec.ObaRange == ObaRange.Normal ?
                    "High" :
                    "Normal";
            }
            else
            {
                src = rec.ObaRange == ObaRange.Normal ?
                    "Normal" :
                    "Low";
            }
            AddSummaryRow(ws, r, c, str, src, "", "", "", "", "", "", "");
            r++;

            str = "Gain";
            // Gain is shown as a step: 0 dB when SlmGain is 0, otherwise 20 dB.
            val = rec.SlmGain == 0 ? 0 : 20;
            uom = "dB";
            fmt = SlmCore.GetExcelFormatString(FormatType.Count, false);
            AddSummaryRow(ws, r, c, str, val, uom, null, fmt);
            r++;

            // FFT MEASUREMENTS
            if (FftExportSheet.SUM != sheet)
            {
                r++;
                str = "FFT Overload";
                val = SlmConvert.VsqTodB(rec.NFOverload);
                val -= rec.ObaRange == ObaRange.Normal ? 0 : 33;
                uom = "dB";
                AddSummaryRow(ws, r, c, str, val, uom, null, null);
                r++;

                str = "# FFT Overloads";
                val = rec.GetFftOverloadCount();
                AddSummaryRow(ws, r, c, str, val, null, null, fmt);
                r++;

                str = "FFT Overloads Duration";
                val = rec.GetFftOverloadDuration();
                uom = "s";
                AddSummaryRow(ws, r, c, str, val, uom, null, null);
                r++;

                r++;
                AddMeasurementTimeSection(rec, ws, ref r, c);
                r++;
            }

        }

        /// <summary>
        /// Produces one row per FFT bin: frequency (bin index times resolution), average level and
        /// maximum level. It also records a grey marker for every bin below 3 Hz.
        /// </summary>
        private DataTable BuildFftOverallDataTable(SlmRecord rec)
        {
            DataTable dt = new DataTable();

            // Create Columns
            string str = "Frequency (Hz)";
            // first col
            dt.Columns.Add(str, typeof(Double));

            WeightingNdx ndx = rec.ObaWeightIndex;
            int rmsDetIndex = -1; // eq value
            str = "avg";
            string leqStr = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, str);
            str = String.Format("{0} (dB)", leqStr);
            dt.Columns.Add(str, typeof(float));
            str = "max";
            string lpkStr = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, str);
            str = String.Format("{0} (dB)", lpkStr);
            dt.Columns.Add(str, typeof(float));

            double resolution = rec.GetFftResolution();
            double freq = 0; 
            float leq = 0;
            float lpk = 0;
            for (int i = 0; i < rec.GetFftArraySize(); i++)
            {
                DataRow row = dt.NewRow();
                int col = 0;

                // Example: at resolution 0.5, bin 5 is 2.5 Hz and is greyed, while bin 6 is 3.0 Hz
                // and is not. The value is rounded through float before it is stored in the double
                // column.
                freq = (float)((float)i * resolution);
                leq = rec.GetFftData(FftLevel.FFT_AVG, i, VsqConvert.Dbx10);
                lpk = rec.GetFftData(FftLevel.FFT_MAX, i, VsqConvert.Dbx10);
                row[col++] = freq;
                row[col++] = leq;
                row[col++] = lpk;

                dt.Rows.Add(row);

                // gray out cells
                if (freq < 3)
                {
                    LDConditionalFormat qiFormat = new LDConditionalFormat();
                    // dt.Rows.Count right after Add is the 1-based index of this row.
                    // CreateFftOverallExport converts it to a worksheet row.
                    qiFormat.RowFirst = dt.Rows.Count;
                    qiFormat.RowLast = dt.Rows.Count;
                    qiFormat.ColFirst = 2;
                    qiFormat.ColLast = 3;
                    FftLowFreqFormat.Add(qiFormat);
                }
            }

            return dt;
        }

        /// <summary>
        /// Defines the history columns in the order BuildFftHistoryDataRecord fills them. Columns 1
        /// to 7 are fixed, column 8 is the level, column 9 is a frequency label, then one float
        /// column per bin. Both out values are 1-based column numbers.
        /// </summary>
        private DataTable BuildFftHistoryDataTable(SlmRecord rec, FftLevel level, out int ovldCol, out int cntCol)
        {
            DataTable dt = new DataTable();

            // Create Columns
            string str = "Record #";
            dt.Columns.Add(str, typeof(int));
            str = "Date";
            dt.Columns.Add(str, typeof(DateTime));
            str = "Time";
            dt.Columns.Add(str, typeof(DateTime));
            str = "Run Duration";
            dt.Columns.Add(str, typeof(TimeSpan));
            str = "# Overloads";
            dt.Columns.Add(str, typeof(int));
            // Columns.Count right after Add is the 1-based position of the column just added, here
            // 5 for "# Overloads". cntCol becomes 7 the same way.
            ovldCol = dt.Columns.Count; // idx of first overload col
            str = "Overloads Duration";
            dt.Columns.Add(str, typeof(TimeSpan));
            str = "Count";
            dt.Columns.Add(str, typeof(int));
            cntCol = dt.Columns.Count; // idx of first count col
            WeightingNdx ndx = rec.ObaWeightIndex;
            int rmsDetIndex = -1; // eq value
            if (FftLevel.FFT_AVG == level)
            {
                str = "eq";
            }
            else
            {
                str = "peak (max)";
            }
            string son = SlmLegacy.MakeLWeightDetectorString((int)ndx, rmsDetIndex, str);
            str = String.Format("{0} (dB)", son);
            dt.Columns.Add(str, typeof(float));
            str = "Frequency (Hz)";
            // This string column labels the frequency columns that follow. Data rows leave it
            // empty.
            dt.Columns.Add(str, typeof(String));

            double resolution = rec.GetFftResolution();
            UInt32 arraySize = rec.GetFftArraySize();
            for (int i = 0; i < arraySize; i++) 
            {
                double freq = (double)i * resolution;
                str = String.Format("{0:F5}", freq);
                // Each bin column is named by its frequency to five decimals, for example
                // "0.50000", which keeps the names distinct for any nonzero resolution.
                dt.Columns.Add(str, typeof(float));

                if (freq < 3)
                {
                    LDConditionalFormat qiFormat = new LDConditionalFormat();
                    // As with ovldCol, the count right after Add is this bin's 1-based worksheet
                    // column.
                    qiFormat.ColFirst = dt.Columns.Count;
                    qiFormat.ColLast = dt.Columns.Count;
                    FftLowFreqFormat.Add(qiFormat);
                }
            }

            return dt;
        }

        /// <summary>
        /// Appends one measurement's values at `col` in the exact order of the history table's
        /// columns. The loop writes one value per bin of the record's array size, so the
        /// measurement's spectrum must be readable at every bin index up to that size.
        /// </summary>
        private void BuildFftHistoryDataRecord(SlmRecord rec, MeasureFft fft, DataRow row, ref int col, FftLevel level)
        {
            // NOTE: variant col type and values

            // start and end time of the measurement
            // for the Fft Export, unlike the Report, these will both be 
            // the same, just the fft start time
            DateTime baseTime = SlmConstants.Epoch;
            DateTime startTime = baseTime.AddSeconds(fft.StartTimeSeconds);
            row[col++] = startTime;
            // The same start time fills both the Date and Time columns. The sheet formats them
            // differently.
            row[col++] = startTime;

            // run duration
            row[col++] = TimeSpan.FromSeconds(fft.Duration);

            // overload count
            row[col++] = fft.OverloadCount;
            // overload duration
            row[col++] = TimeSpan.FromSeconds(fft.OverloadDuration);

            // fft count
            row[col++] = fft.FftCount;

            float leq = 0;
            // Leq or Lpeak
            if (FftLevel.FFT_AVG == level)
            {
                leq = fft.GetLeq(VsqConvert.Dbx10);
            }
            else
            {
                leq = fft.GetLpeak(VsqConvert.Dbx10);
            }
            row[col++] = leq;

            // Keeps the frequency-label column aligned. Without this value every spectrum value
            // would shift one column left.
            row[col++] = string.Empty; // freq col is a label

            UInt32 arraySize = rec.GetFftArraySize();
            for (int j = 0; j < arraySize; j++)
            {
                leq = fft.GetData(level, j, VsqConvert.Dbx10);
                row[col++] = leq;
            }
        }

        /// <summary>
        /// Defines the tonality columns in the order BuildFftTonalityDataRecord fills them. It
        /// records CritCol (7), BtoneCol (11) and BeffCol (12) as 1-based positions, each read
        /// right after its column is added.
        /// </summary>
        private DataTable BuildFftTonalityDataTable()
        {
            DataTable dt = new DataTable();

            // Create Columns
            string str = "Measurement";
            dt.Columns.Add(str, typeof(string));
            str = "Tone (Hz)";
            dt.Columns.Add(str, typeof(float));
            str = "Lpt (dB)";
            dt.Columns.Add(str, typeof(float));
            str = "Lpn (dB)";
            dt.Columns.Add(str, typeof(float));
            str = "Lta (dB)";
            dt.Columns.Add(str, typeof(float));
            str = "Kt (dB)";
            dt.Columns.Add(str, typeof(float));
            str = "Critical Band (Hz)";
            dt.Columns.Add(str, typeof(float));
            CritCol = dt.Columns.Count;
            // The band separator and band-end columns have no heading. DataTable gives empty names
            // default names, and the heading merge covers them.
            str = string.Empty;
            dt.Columns.Add(str, typeof(string));
            str = string.Empty;
            dt.Columns.Add(str, typeof(float));
            str = "Bcrit (Hz)";
            dt.Columns.Add(str, typeof(float));
            str = "Btone/Bcrit (%)";
            dt.Columns.Add(str, typeof(float));
            BtoneCol = dt.Columns.Count;
            str = "Beff/Bcrit (E)";
            dt.Columns.Add(str, typeof(float));
            BeffCol = dt.Columns.Count;
            str = "Qual Ind";
            dt.Columns.Add(str, typeof(string));

            return dt;
        }

        /// <summary>
        /// Writes one tone at `col` in the tonality table's column order. `cr` is the worksheet row
        /// the tone will occupy and is used only to place quality markers.
        /// </summary>
        private void BuildFftTonalityDataRecord(SlmRecord rec, ToneInfo tone, DataRow row, int cr, ref int col)
        {
            // NOTE: col type and value vary
            float val = 0;


            row[col++] = tone.ToneFreq; // Tone Hz;
            row[col++] = tone.ToneLevel; // Lpt;

            // NOTE: override the lta & kt to show Invalid values if the Regression range is invalid
            val = tone.MaskingNoise; // Lpn
            // When only the regression check fails, Lpn, Lta and Kt are replaced by the invalid
            // marker so the sheet's grey rule shows them as unusable. This is the same condition
            // that produces the "R" indicator.
            if (!tone.GoodRegLine && 
                tone.GoodToneBw && 
                tone.GoodBEffBw)
            {
                val = SlmConstants.InvalidVal;
            }
            row[col++] = val;
                    
            val = tone.Audibility; // Lta
            if (!tone.GoodRegLine &&
                tone.GoodToneBw &&
                tone.GoodBEffBw)
            {
                val = SlmConstants.InvalidVal;
            }
            row[col++] = val;

            val = tone.Adjustment; // Kt
            if (!tone.GoodRegLine &&
                tone.GoodToneBw &&
                tone.GoodBEffBw)
            {
                val = SlmConstants.InvalidVal;
            }
            row[col++] = val;

            // convert the lines to frequency based on resolution
            val = rec.GetFrequencyFromLine(tone.CritBandStart);
            row[col++] = val; 
            row[col++] = " - ";
            val = rec.GetFrequencyFromLine(tone.CritBandEnd);
            row[col++] = val; 

            row[col++] = tone.CriticalBw;

            // (Btone / Bcrit * 100)
            val = 0;
            if (tone.CriticalBw > 0) 
            {
                // Example: a 3 dB bandwidth of 5 Hz in a 100 Hz critical band gives 5 (%). A zero
                // critical bandwidth leaves the value at 0 to avoid dividing by zero.
                val = (tone.Bw3dB / tone.CriticalBw) * 100;
            }
            row[col++] = val; 
            if (!tone.GoodToneBw)
            {
                // After the increment `col` is the 1-based worksheet column of the value just
                // written, which equals BtoneCol. The Beff marker below lands on BeffCol the same
                // way.
                AddQualityFormat(QiBtoneFormat, cr, col);
            }

            // (Beff / Bcrit * 100)
            val = 0;
            if (tone.CriticalBw > 0)
            {
                val = (tone.BwEff / tone.CriticalBw) * 100;
            }
            row[col++] = val; 
            if (!tone.GoodBEffBw)
            {
                AddQualityFormat(QiBeffFormat, cr, col);
            }
                    
            // Quality Indicators
            StringBuilder qi = new StringBuilder();
            // Each failed check adds its legend code followed by a space, for example "% T ". A
            // tone with AllGood set gets an empty string.
            if (!tone.AllGood)
            {
                if (!tone.GoodToneBw)
                    qi.Append("% ");
                if (!tone.GoodBEffBw)
                    qi.Append("E ");
                if (!tone.GoodRegLine && tone.GoodToneBw && tone.GoodBEffBw)
                    qi.Append("R ");
                // The weighting code is the name of the record's weighting index rather than a
                // fixed letter.
                if (!tone.GoodWeight)
                    qi.AppendFormat("{0} ", rec.ObaWeightIndex.ToString());
                if (!tone.GoodWindow)
                    qi.Append("W ");
                if (!tone.GoodTime)
                    qi.Append("T ");
            }
            row[col++] = qi.ToString();
        }

        /// <summary>
        /// Records a one-cell marker: RowFirst equals RowLast and ColFirst equals ColLast.
        /// </summary>
        private void AddQualityFormat(IList<LDConditionalFormat> qiFormat, int cr, int col)
        {
            LDConditionalFormat fmt_ = new LDConditionalFormat();
            fmt_.RowFirst = cr;
            fmt_.RowLast = cr;
            fmt_.ColFirst = col;
            fmt_.ColLast = col;
            qiFormat.Add(fmt_);
        }
        #endregion Fft Helpers

    }
}
