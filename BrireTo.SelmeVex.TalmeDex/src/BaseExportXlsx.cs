/*
 * Turns an SlmRecord into Excel worksheets with ClosedXML. Each public export comes in a pair: one
 * overload adds a sheet to a given XLWorkbook, and the other creates a workbook, fills it through
 * that overload, saves it under a temporary .xlsx name from SlmCore and returns the path. The
 * sheet writers share instance state. InitUnderRangeArrays converts the under-range and
 * noise-floor arrays to dB. BuildObaDataTable fills the LDConditionalFormat lists per column, and
 * the writers read and clear them. The calibration table builders fill DateTimeFormattedCells for
 * their section methods to format after insertion. Open XML helpers create a styled empty file,
 * rewrite conditional-format formulas to use '.' decimals, and set the active pane of frozen
 * sheets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.TalmeDex {
    /// <summary>
    /// Abstract base for exporters implementing IBaseExport. Subclasses supply CreateWorkbook and
    /// the summary sheet, and every other sheet builder is virtual so a subclass can replace it.
    /// Several builders clear and refill the same format lists and date-cell list, so the order of
    /// calls within one export matters.
    /// </summary>
    public abstract class BaseExportXlsx : IBaseExport {
        public SlmRecord SlmRecord { get; set; }
        public string RmsWeight { get; set; }
        public string PeakWeight { get; set; }
        public string Detector { get; set; }
        public string DetectorLong { get; set; }
        /// <summary>
        /// Number-format strings for date and time cells. PreferredDateTimeFormat is used for
        /// start, stop and calibration dates. PreferredDateFormat and PreferredTimeFormat are used
        /// for the session-log date and time cells. PreferredTimeFormatMs is the default for
        /// session-log column 3 and the format for durations shorter than a day.
        /// </summary>
        public string PreferredDateTimeFormat { get; set; }
        public string PreferredDateFormat { get; set; }
        public string PreferredTimeFormat { get; set; }
        public string PreferredTimeFormatMs { get; set; }
        public bool NoTableOutput { get; set; }
        public bool IsLocalized { get; set; }
        /// <summary>
        /// Locates the date cells of the most recently built calibration table. The table builders
        /// append one entry per row they add. The section writers clear the list before building,
        /// then add each entry's offsets to the first data cell to apply PreferredDateTimeFormat.
        /// </summary>
        public IList<CellReference> DateTimeFormattedCells { get; set; } = new List<CellReference>();
        /// <summary>
        /// Under-range limits and noise floors in dB, one element per weighting or per octave band.
        /// InitUnderRangeArrays fills them from the record, and the conditional-format helpers and
        /// WriteUnderRangeSpectra read them. Until then they hold the zeros the constructor
        /// allocates.
        /// </summary>
        public float[] BroadbandUnderRangePeak { get; set; }
        public float[] BroadbandUnderRangeRms { get; set; }
        public float[] BroadbandNoiseFloor { get; set; }
        public float[] ObaUnderRangeFullOctave { get; set; }
        public float[] ObaUnderRangeThirdOctave { get; set; }
        public float[] NoiseFloorFullOctave { get; set; }
        public float[] NoiseFloorThirdOctave { get; set; }
        /// <summary>
        /// Conditional-format descriptors collected per table column. Each holds a 1-based column
        /// range and an under-range limit that becomes the upper bound of a grey fill. The OBA
        /// lists are cleared at the start of each OBA table writer and refilled by
        /// BuildObaDataTable or BuildMHSpectralLnDataTable.
        /// </summary>
        public IList<LDConditionalFormat> BroadbandUnderRangeFormat { get; set; }
        public IList<LDConditionalFormat> ObaFullUnderRangeFormat { get; set; }
        public IList<LDConditionalFormat> ObaThirdUnderRangeFormat { get; set; }
        public IList<LDConditionalFormat> ObaLnUnderRangeFormat { get; set; }
        public IList<int> NoDecimalFormatColumn { get; set; }
        public IList<int> TwoDecimalFormatColumn { get; set; }
        public IList<int> OverloadRows { get; set; }
        public int OverloadColumn { get; set; }
        public int ObaOverloadColumn { get; set; }
        public IList<int> THCommandRows = new List<int>();
        /// <summary>
        /// Passed as the last column of the calibration section heading bands, so those bands span
        /// columns 1 through 7.
        /// </summary>
        protected readonly int DefaultColumnWidth = 7;

        /// <summary>
        /// Sets the default date and time format strings. Allocates the under-range and noise-floor
        /// arrays at the sizes SlmConstants gives for weightings, full-octave bands and
        /// third-octave bands. Starts every list empty.
        /// </summary>
        public BaseExportXlsx() {
            SlmRecord = null;
            PreferredDateTimeFormat = "yyyy-MM-dd  HH:mm:ss";
            PreferredDateFormat = "yyyy-MM-dd";
            PreferredTimeFormatMs = "HHH:mm:ss.0";
            PreferredTimeFormat = "HHH:mm:ss";
            BroadbandUnderRangePeak = new float[SlmConstants.NumWeights];
            BroadbandUnderRangeRms = new float[SlmConstants.NumWeights];
            BroadbandNoiseFloor = new float[SlmConstants.NumWeights];
            ObaUnderRangeFullOctave = new float[SlmConstants.FullOctaveBins];
            ObaUnderRangeThirdOctave = new float[SlmConstants.ThirdOctaveBins];
            NoiseFloorFullOctave = new float[SlmConstants.FullOctaveBins];
            NoiseFloorThirdOctave = new float[SlmConstants.ThirdOctaveBins];
            BroadbandUnderRangeFormat = new List<LDConditionalFormat>();
            ObaFullUnderRangeFormat = new List<LDConditionalFormat>();
            ObaThirdUnderRangeFormat = new List<LDConditionalFormat>();
            ObaLnUnderRangeFormat = new List<LDConditionalFormat>();
            NoDecimalFormatColumn = new List<int>();
            TwoDecimalFormatColumn = new List<int>();
            OverloadRows = new List<int>();
            OverloadColumn = 0;
            ObaOverloadColumn = 0;
            // True when the current culture's decimal separator is not the invariant '.', for
            // example under a culture that writes 1,5 for one and a half.
            IsLocalized = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;
        }

        /// <summary>
        /// Subclass entry point that builds the full workbook for a record; saxLock defaults to
        /// null.
        /// </summary>
        public abstract string CreateWorkbook(SlmRecord rec, object saxLock = null);

        /// <summary>
        /// Writes the summary sheet into a new workbook with ClosedXML event tracking disabled,
        /// saves it to a fresh temporary .xlsx path and returns that path. The using block disposes
        /// the workbook once it has been saved.
        /// </summary>
        public virtual string CreateSummaryExport(SlmRecord rec) {
            string temp = SlmCore.GetTempFileName(".xlsx");
            using (XLWorkbook wb = new XLWorkbook(XLEventTracking.Disabled)) {
                CreateSummaryExport(rec, wb);
                wb.SaveAs(temp);
            }
            return temp;
        }

        public abstract void CreateSummaryExport(SlmRecord rec, XLWorkbook wb);

        /// <summary>
        /// Follows the same pattern for the OBA sheet: create a workbook, fill it through the
        /// overload below, save it to a temporary path and return that path.
        /// </summary>
        public virtual string CreateObaExport(SlmRecord rec) {
            string temp = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook wb = new XLWorkbook(XLEventTracking.Disabled);
            CreateObaExport(rec, wb);
            wb.SaveAs(temp);
            return temp;
        }

        /// <summary>
        /// Adds an "OBA" sheet whose sections are stacked down the sheet with the row counter r.
        /// Each writer takes r by reference and leaves it on the row after its table, and this
        /// method adds a blank row after each section. Column c stays 1 throughout, which the
        /// column numbers stored by BuildObaDataTable rely on.
        /// </summary>
        public virtual void CreateObaExport(SlmRecord rec, XLWorkbook wb) {
            // Starts with empty OBA format lists; each table writer below also clears and rebuilds
            // them for its own band.
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            ObaLnUnderRangeFormat.Clear();

            IXLWorksheet ws = wb.Worksheets.Add("OBA");
            // Sheet defaults are right-aligned decimal numbers. Column 1 overrides them with bold,
            // left-aligned General text for the row labels.
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);
            ws.Column(1).Style.NumberFormat.Format = "General";
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(1).Style.Font.Bold = true;

            int r = 1;
            int c = 1;
            string s = string.Empty;

            // Each octave type needs its flag bit in PurOptions and a positive band width in the
            // stored spectra: bit value 2 for 1/1 and 1 for 1/3. For example, PurOptions 3 with
            // both band widths positive writes both, and PurOptions 2 writes only the 1/1
            // sections.
            bool isFullOctDataPresent = (rec.PurOptions & 2u) > 0u && rec.FullOctaveSpectra.bandWidth > 0;
            bool isThirdOctDataPresent = (rec.PurOptions & 1u) > 0u && rec.ThirdOctaveSpectra.bandWidth > 0;

            //////////////////////////////////////////////////////////////////////
            // OBA 1/1 Spectra Data
            //////////////////////////////////////////////////////////////////////
            if (isFullOctDataPresent) {
                s = "1/1 Octave";
                AddSectionHeadingRow(ws, r, 1, s, 1);
                r++;
                WriteSpectraToExcel(ws, rec, ObaBandwidth.FULL_OCT, ref r, ref c);
                r++;
                // Adds the 1/1 statistics table only when the record's own OBA bandwidth is full
                // octave and spectral Ln data exists. The table has no heading row of its own and
                // follows the spectra table after one blank row.
                if (ObaBandwidth.FULL_OCT == rec.ObaBandWidth && rec.IsSpectralLnAvailable()) {
                    WriteSlmOBASpectraLn(ws, rec, ObaBandwidth.FULL_OCT, ref r, ref c);
                    r++;
                }
            }

            //////////////////////////////////////////////////////////////////////
            // OBA 1/3 Spectra Data
            //////////////////////////////////////////////////////////////////////
            if (isThirdOctDataPresent) {
                s = "1/3 Octave";
                AddSectionHeadingRow(ws, r, 1, s, 1);
                r++;
                WriteSpectraToExcel(ws, rec, ObaBandwidth.THIRD_OCT, ref r, ref c);
                r++;
                // Writes the 1/3 statistics table when the record's bandwidth is third octave or
                // combined, again only if spectral Ln data is available.
                if (ObaBandwidth.THIRD_OCT == rec.ObaBandWidth || ObaBandwidth.COMBINED == rec.ObaBandWidth) {
                    if (rec.IsSpectralLnAvailable()) {
                        WriteSlmOBASpectraLn(ws, rec, ObaBandwidth.THIRD_OCT, ref r, ref c);
                        r++;
                    }
                }
            }

            //////////////////////////////////////////////////////////////////////
            // OBA 1/1 Reference Spectra Data
            //////////////////////////////////////////////////////////////////////
            r++;
            // Writes a reference section only when the first reference spectrum of that band has a
            // non-empty name. The other three reference spectra are written whatever their names.
            if (isFullOctDataPresent && 0 < rec.FullOctaveReferenceSpectra1Name.Length) {
                s = "1/1 OBA Ref. Spectra";
                AddSectionHeadingRow(ws, r, 1, s, 1);
                r++;
                WriteReferenceSpectra(ws, rec, ObaBandwidth.FULL_OCT, ref r, ref c);
                r++;
            }

            //////////////////////////////////////////////////////////////////////
            // OBA 1/3 Reference Spectra Data
            //////////////////////////////////////////////////////////////////////
            if (isThirdOctDataPresent && 0 < rec.ThirdOctaveReferenceSpectra1Name.Length) {
                s = "1/3 OBA Ref. Spectra";
                AddSectionHeadingRow(ws, r, 1, s, 1);
                r++;
                WriteReferenceSpectra(ws, rec, ObaBandwidth.THIRD_OCT, ref r, ref c);
                r++;
            }

            //////////////////////////////////////////////////////////////////////
            // OBA 1/1 Under Range Data
            //////////////////////////////////////////////////////////////////////
            r++;
            if (isFullOctDataPresent) {
                s = "1/1 OBA Under Range";
                AddSectionHeadingRow(ws, r, 1, s, 1);
                r++;
                WriteUnderRangeSpectra(ws, rec, ObaBandwidth.FULL_OCT, ref r, ref c);
                r++;
            }

            //////////////////////////////////////////////////////////////////////
            // OBA 1/3 Under Range Data
            //////////////////////////////////////////////////////////////////////
            if (isThirdOctDataPresent) {
                s = "1/3 OBA Under Range";
                AddSectionHeadingRow(ws, r, 1, s, 1);
                r++;
                WriteUnderRangeSpectra(ws, rec, ObaBandwidth.THIRD_OCT, ref r, ref c);
                r++;
            }

            // Fits widths once after all sections, so the widest entry in each column across every
            // section sets its width.
            ws.Columns().AdjustToContents();
        }

        public virtual string CreateSpectralLnExport(SlmRecord rec) {
            string temp = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook wb = new XLWorkbook(XLEventTracking.Disabled);
            CreateSpectralLnExport(rec, wb);
            wb.SaveAs(temp);
            return temp;
        }

        /// <summary>
        /// Adds a "Spectral Statistics" sheet: counts per level bin for each OBA band. If
        /// BuildSpectralLnDataTable returns null (no spectral Ln table, no bands, or a negative
        /// span), no sheet is added.
        /// </summary>
        public virtual void CreateSpectralLnExport(SlmRecord rec, XLWorkbook wb) {
            DataTable dt = BuildSpectralLnDataTable(rec);
            if (dt == null) {
                return;
            }

            IXLWorksheet ws = wb.Worksheets.Add("Spectral Statistics");
            IList<string[]> headings = new List<string[]>();

            // Content column format
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // Counts are integers, so the whole sheet defaults to the integer format. The heading
            // row and the bin-label column use the decimal format instead.
            ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Integer, false);
            ws.Row(1).Style.Font.Bold = true;
            ws.Row(1).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);

            // Row label column format
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Freeze the heading rows
            ws.SheetView.FreezeRows(1);
            
            // Insert the data using client-specified names for the OBA weighting columns
            headings.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            // Row 1 gets the DataTable column names ("dB" plus one frequency label per band) and
            // the data start on row 2, so the "Under" row is always row 2.
            ws.Cell(1, 1).InsertData(headings);
            ws.Cell(2, 1).InsertData(dt.AsEnumerable());

            // Write the weighting column data using integers.  Needed by Matlab, but doesn't affect Excel display
            int begin = 3;
            int end = ws.RangeUsed().LastRow().RowNumber() - 1;
            ws.Range(begin, 1, end, 1).SetDataType(XLDataType.Number);

            AdjustColumnWidths(ws);
        }

        public virtual string CreateMHSpectralLnExport(SlmRecord rec) {
            string temp = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook wb = new XLWorkbook(XLEventTracking.Disabled);
            CreateMHSpectralLnExport(rec, wb);
            wb.SaveAs(temp);
            return temp;
        }

        /// <summary>
        /// Adds an "MH Spectral Ln" sheet: for each interval in the record, one row per Ln
        /// percentile with its level in every OBA band. BuildMHSpectralLnDataTable also refills the
        /// OBA format lists with one entry per band column, and this method turns those entries
        /// into grey fills. A null table adds no sheet.
        /// </summary>
        public virtual void CreateMHSpectralLnExport(SlmRecord rec, XLWorkbook wb) {
            DataTable dt = BuildMHSpectralLnDataTable(rec);
            if (dt == null) {
                return;
            }

            IXLWorksheet ws = wb.Worksheets.Add("MH Spectral Ln");
            IList<string[]> headings = new List<string[]>();

            // Content column format
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);
            ws.Row(1).Style.Font.Bold = true;
            ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Row label column format
            ws.Column(1).Style.Font.Bold = true;
            // Column 1 holds the 1-based measurement number as an integer and column 2 the Ln
            // percentile as a decimal; both are bold labels.
            ws.Column(1).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Integer, false);
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Column(2).Style.Font.Bold = true;
            ws.Column(2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);

            // Freeze the heading rows
            ws.SheetView.FreezeRows(1);

            // Insert the data using client-specified names for the OBA weighting columns
            headings.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            ws.Cell(1, 1).InsertData(headings);
            ws.Cell(2, 1).InsertData(dt.AsEnumerable());

            // Data occupy rows 2 through the last used row, so the grey-fill ranges leave out the
            // heading row.
            int begin = 2;
            int end = ws.RangeUsed().LastRow().RowNumber();

            // Grey out background colors outside data range
            foreach (LDConditionalFormat fmt in ObaFullUnderRangeFormat) {
                int firstColumn = fmt.ColFirst;
                int lastColumn = fmt.ColLast;
                ws.Range(begin, firstColumn, end, lastColumn).AddConditionalFormat().WhenBetween(SlmConstants.InvalidVal, fmt.ValOne)
                    .Fill.SetBackgroundColor(XLColor.LightGray);
            }

            // Grey out background colors outside data range
            foreach (LDConditionalFormat fmt in ObaThirdUnderRangeFormat) {
                int firstColumn = fmt.ColFirst;
                int lastColumn = fmt.ColLast;
                ws.Range(begin, firstColumn, end, lastColumn).AddConditionalFormat().WhenBetween(SlmConstants.InvalidVal, fmt.ValOne)
                    .Fill.SetBackgroundColor(XLColor.LightGray);
            }


            AdjustColumnWidths(ws);
            // Set after the automatic fit, so column 2 keeps a fixed width of 8 whatever its
            // contents.
            ws.Column(2).Width = 8.0;
        }

        public virtual string CreateSessionLogExport(SlmRecord rec) {
            string temp = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook wb = new XLWorkbook(XLEventTracking.Disabled);
            CreateSessionLogExport(rec, wb);
            wb.SaveAs(temp);
            return temp;
        }

        /// <summary>
        /// Adds a "Session Log" sheet with eight headings on row 1 and one row per run record from
        /// row 2. At most SlmConstants.MaxExcelRows records are written; a longer log is capped and
        /// a message goes to standard error. A null record leaves its row empty but still uses a
        /// row, so row n+2 always belongs to record n.
        /// </summary>
        public virtual void CreateSessionLogExport(SlmRecord rec, XLWorkbook wb) {
            IXLWorksheet ws = wb.Worksheets.Add("Session Log");
            string s;
            int n = 0;
            int count = 0;

            // Centres columns 1, 4 and 5. Columns 2 and 3 default to date and millisecond-time
            // formats. The heading cells of columns 2 and 3 are reset to General below, so their
            // text is unaffected.
            ws.Style.NumberFormat.Format = "General";
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Column(4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Column(5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Column(2).Style.DateFormat.Format = PreferredDateFormat;
            ws.Column(3).Style.DateFormat.Format = PreferredTimeFormatMs;

            count = rec.SessionLog.RunRecords.Count();
            n = 0;

            // Column headings
            s = "Record #";
            ws.Cell(1, 1).Value = s;
            s = "Date";
            ws.Cell(1, 2).Value = s;
            ws.Cell(1, 2).Style.NumberFormat.Format = "General";
            s = "Time";
            ws.Cell(1, 3).Value = s;
            ws.Cell(1, 3).Style.NumberFormat.Format = "General";
            s = "Record Type";
            ws.Cell(1, 4).Value = s;
            s = "Cause";
            ws.Cell(1, 5).Value = s;
            s = "#";
            ws.Cell(1, 6).Value = s;
            s = "TH Record";
            ws.Cell(1, 7).Value = s;
            // In measurement-history mode column 7 is headed "Record" instead of "TH Record".
            if (InstrumentMode.MEASUREMENT_HISTORY == rec.Mode) {
                s = "Record";
                ws.Cell(1, 7).Value = s;
            }
            s = "Sound Record";
            ws.Cell(1, 8).Value = s;

            var headingRange = ws.Range(1, 1, 1, 8);
            headingRange.Cells().Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
            headingRange.Cells().Style.Font.FontColor = XLColor.GhostWhite;
            headingRange.Cells().Style.Font.Bold = false;

            if (count > SlmConstants.MaxExcelRows) {
                count = SlmConstants.MaxExcelRows;
                Console.Error.WriteLine("Too Many Session Log Entries");
            }

            RunRecord record;
            int row = 1;
            for (n = 0; n < count; n++) {
                row++;
                record = rec.SessionLog.RunRecords[n];
                if (null != record) {
                    ws.Cell(row, 1).Value = n + 1;

                    // Gives the date and time columns the same value: the record's seconds added
                    // to SlmConstants.Epoch, as an OLE Automation date. Only the display format
                    // differs, so each cell keeps the full date and time.
                    ws.Cell(row, 2).Value = SlmConstants.Epoch.AddSeconds(record.RecordDate).ToOADate();
                    ws.Cell(row, 2).Style.DateFormat.Format = PreferredDateFormat;
                    ws.Cell(row, 3).Value = SlmConstants.Epoch.AddSeconds(record.RecordDate).ToOADate();
                    // This per-cell format replaces the column default, so the time cells written
                    // here show no milliseconds.
                    ws.Cell(row, 3).Style.DateFormat.Format = PreferredTimeFormat;

                    ws.Cell(row, 4).Value = SessionLog.GetLogType(record.Type);
                    ws.Cell(row, 5).Value = SessionLog.GetCause(rec, record.Type, record.Cause, record.Count);

                    double val;
                    // Column 6 scales Count by record type: calibration changes are in tenths of a
                    // dB and calibration checks in hundredths, formatted with the current culture.
                    // For example, Count 15 on CAL_CHANGE gives "1.5 dB" and Count -23 on
                    // CAL_CHECK gives "-0.23 dB". Other types show the raw count.
                    switch (record.Type) {
                    case ActionCause.CAL_CHANGE:
                        val = record.Count / 10.0;
                        s = val.ToString("0.0") + " dB";
                        break;
                    case ActionCause.CAL_CHECK:
                        val = record.Count / 100.0;
                        s = val.ToString("0.00") + " dB";
                        break;
                    default:
                        s = record.Count.ToString();
                        break;
                    }
                    ws.Cell(row, 6).Value = s;

                    // Column 7 shows "0" for voice records and power-on. Sound records, and every
                    // record in measurement-history mode, show THRecord plus one. All other
                    // records show THRecord unchanged. For THRecord 4 that is "5" in the middle
                    // cases and "4" in the last.
                    if (ActionCause.VOICE_RECORD == record.Type || ActionCause.POWER_ON == record.Type) {
                        s = "0";
                    }
                    else if (ActionCause.SOUND_RECORD == record.Type) {
                        s = (record.THRecord + 1).ToString();
                    }
                    else if (InstrumentMode.MEASUREMENT_HISTORY == rec.Mode) {
                        s = (record.THRecord + 1).ToString();
                    }
                    else {
                        s = record.THRecord.ToString();
                    }
                    ws.Cell(row, 7).Value = s;

                    // Sound and voice records get link-style text in column 8, underlined and
                    // coloured like the heading fill, naming the 1-based audio or voice index. The
                    // code sets no hyperlink on the cell.
                    IXLCell cell = ws.Cell(row, 8);
                    if (ActionCause.SOUND_RECORD == record.Type) {
                        cell.Value = "Sound Record " + (record.AudioDataIndex + 1).ToString();
                        cell.Style.Font.Underline = XLFontUnderlineValues.Single;
                        cell.Style.Font.FontColor = XLColor.FromArgb(255, 41, 70, 127);
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }
                    else if (ActionCause.VOICE_RECORD == record.Type) {
                        cell.Value = "Voice Record " + (record.VoiceDataIndex + 1).ToString();
                        cell.Style.Font.Underline = XLFontUnderlineValues.Single;
                        cell.Style.Font.FontColor = XLColor.FromArgb(255, 41, 70, 127);
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    }
                }
            }

            // Bolds column 1 after the data, then sets row 1 back to non-bold, so the shared cell
            // A1 ends up non-bold like the other headings. Swapping these two lines would leave A1
            // bold.
            ws.Column(1).Style.Font.SetBold(true);
            ws.Row(1).Style.Font.SetBold(false);
            ws.SheetView.FreezeRows(1);
            AdjustColumnWidths(ws);
        }

        public virtual string CreateStatisticsExport(SlmRecord rec) {
            string temp = SlmCore.GetTempFileName(".xlsx");
            XLWorkbook wb = new XLWorkbook(XLEventTracking.Disabled);
            CreateStatisticsExport(rec, wb);
            wb.SaveAs(temp);
            return temp;
        }

        /// <summary>
        /// Adds a "Statistics" sheet listing the level histogram. Each bin gets one row with its
        /// count and its share of rec.LnInfo.samples. The rows are bracketed by "Under" and "Over"
        /// rows and closed by a total. When the Ln table is invalid or null the sheet is still
        /// added, but nothing is written to it.
        /// </summary>
        public virtual void CreateStatisticsExport(SlmRecord rec, XLWorkbook wb) {
            IXLWorksheet ws = wb.Worksheets.Add("Statistics");
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Row(1).Style.Font.Bold = true;
            ws.Row(2).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            // Column 1 uses the decimal format for level labels, column 2 the integer format for
            // counts, and column 3 two decimals for percentages.
            ws.Column(1).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);
            ws.Column(2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Integer, false);
            ws.Column(3).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.TwoDecimal, false);

            bool isValid = rec.IsLnTableValid();
            int[] lnTable = rec.LnInfo.lnTable;
            if (isValid && lnTable != null) {
                int samples = rec.LnInfo.samples;
                int begin = 0;
                int end = 0;
                int n = 0;

                // Find the first populated bin, keeping one empty bin below it
                for (n = 0; n < lnTable.Length && lnTable[n] == 0; n++) {
                    begin++;
                }
                if (begin > 0) {
                    begin--;
                }

                // Find the first empty bin after the last populated bin
                for (n = begin; n < SlmConstants.NumStatBins; n++) {
                    if (lnTable[n] == 0 && end == 0) {
                        end = n;
                    }
                    else if (lnTable[n] != 0) {
                        end = 0;
                    }
                }
                if (end == 0) {
                    end = SlmConstants.NumStatBins - 1;
                }

                // For example, begin 4 and end 10 give 7 rows, covering bins 4 through 10.
                int rows = end - begin + 1;
                int r = 1;
                int c = 1;
                int count = 0;
                float percent = 0f;
                string desc = string.Empty;
                string col2 = string.Empty;
                string col3 = string.Empty;

                desc = "Statistics";
                AddSectionHeadingRow(ws, r, 1, desc, 3);
                r++;

                desc = "Level (dB)";
                col2 = "Count";
                col3 = "Percent";
                AddSummaryRow(ws, r, c, desc, col2, col3);
                r++;

                uint total = 0;
                // Labels the first row "Under" and the row for end "Over"; rows between show the
                // bin's level from GetdBFromBin in decimal format. Percent is count divided by
                // samples times 100, so 25 of 200 gives 12.5. With zero samples the float division
                // yields Infinity, or NaN for a zero count. The int and float arguments select the
                // AddSummaryRow overload taking int? and float?.
                for (n = begin; n - begin < rows; n++) {
                    if (n == begin) {
                        desc = "Under";
                    }
                    else if (n == end) {
                        desc = "Over";
                    }
                    else {
                        desc = rec.GetdBFromBin(n).ToString(SlmCore.GetExcelFormatString(FormatType.Decimal, false));
                    }

                    if (isValid) {
                        count = lnTable[n];
                        percent = (float)count / samples * 100f;
                    }
                    else {
                        count = 0;
                        percent = 0f;
                    }
                    AddSummaryRow(ws, r, c, desc, count, percent);
                    total += (uint)count;
                    r++;
                }

                // Writes the total as a number straight into column 2. The empty col2 passed to
                // AddSummaryRow is skipped there, so that call adds only the label.
                desc = "Total Count";
                if (isValid) {
                    col2 = string.Empty;
                    ws.Cell(r, 2).SetValue(total);
                }
                else {
                    col2 = string.Format("{0:F2}", SlmConstants.InvalidVal);
                }
                AddSummaryRow(ws, r, c, desc, col2);
                ws.Range(r, 1, r, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.General;
                // Shows the total in light grey when it is at or below SlmConstants.InvalidVal
                // plus 0.00002, the same threshold the spectra tables use.
                ws.Cell(r, 2).AddConditionalFormat().WhenEqualOrLessThan(SlmConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);

                // Freezes the section heading row and the column-title row.
                ws.SheetView.FreezeRows(2);
                ws.Columns().AdjustToContents();
            }
        }

        /// <summary>
        /// Reopens a saved file with the Open XML SDK. In every worksheet it rewrites the formulas
        /// of "cellIs" conditional-format rules, replacing the current culture's decimal separator
        /// with '.'. Under a ',' culture, "-99,5" becomes "-99.5"; under a '.' culture nothing
        /// changes. Each worksheet part is saved, and the document is written back when the using
        /// block disposes it. Any exception is rethrown unchanged.
        /// </summary>
        internal virtual void UpdateConditionalFormatting(string xlfile) {
            try {
                using (SpreadsheetDocument spreadsheet = SpreadsheetDocument.Open(xlfile, true)) {
                    WorkbookPart workbookpart = spreadsheet.WorkbookPart;
                    IEnumerable<Sheet> sheets = workbookpart.Workbook.Sheets.Cast<Sheet>();
                    foreach (Sheet sheet in sheets) {
                        WorksheetPart worksheetpart = (WorksheetPart)workbookpart.GetPartById(sheet.Id);
                        IEnumerable<ConditionalFormatting> conditionals = worksheetpart.Worksheet.Descendants<ConditionalFormatting>();
                        foreach (var cond in conditionals) {
                            IEnumerable<ConditionalFormattingRule> rules = cond.Descendants<ConditionalFormattingRule>().Where(x => x.Type == "cellIs");
                            foreach (var rule in rules) {
                                var formulas = rule.Descendants<Formula>();
                                foreach (var formula in formulas) {
                                    formula.Text = formula.Text.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                                }
                            }
                        }
                        worksheetpart.Worksheet.Save();
                    }
                }
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Builds one heading row of seven community-noise labels, in the same order as
        /// BuildCommunityNoiseDataList's values: Ldn with its day and night parts, then Lden with
        /// day, evening and night. Each period label shows its own start and the next period's
        /// start as hh:mm. The row is sized by SlmConstants.NumCommunityNoise, which must be at
        /// least seven.
        /// </summary>
        protected IList<string[]> BuildCommunityNoiseHeadings(SlmRecord rec) {
            List<string[]> headings = new List<string[]>();
            string[] row = new string[SlmConstants.NumCommunityNoise];
            int ndx = 0;
            int days = 0;
            int hours = 0;
            int mins = 0;
            float seconds = 0f;
            string dayBegin = string.Empty;
            string eveBegin = string.Empty;
            string nightBegin = string.Empty;

            // Uses only the hours and minutes from each conversion, each padded to two digits, so
            // hours 7 and minutes 0 give "07:00". The same variables are reused for all three
            // times.
            LDConvert.SecondsToDDHHMMSS(rec.DayTime, ref days, ref hours, ref mins, ref seconds);
            dayBegin = string.Format("{0:D2}:{1:D2}", hours, mins);
            LDConvert.SecondsToDDHHMMSS(rec.EveningTime, ref days, ref hours, ref mins, ref seconds);
            eveBegin = string.Format("{0:D2}:{1:D2}", hours, mins);
            LDConvert.SecondsToDDHHMMSS(rec.NightTime, ref days, ref hours, ref mins, ref seconds);
            nightBegin = string.Format("{0:D2}:{1:D2}", hours, mins);

            ndx = 0;
            row[ndx++] = "Ldn";
            row[ndx++] = string.Format("LDay {0}-{1}", dayBegin, nightBegin);
            row[ndx++] = string.Format("LNight {0}-{1}", nightBegin, dayBegin);
            row[ndx++] = "Lden";
            row[ndx++] = string.Format("LDay {0}-{1}", dayBegin, eveBegin);
            row[ndx++] = string.Format("LEvening {0}-{1}", eveBegin, nightBegin);
            row[ndx++] = string.Format("LNight {0}-{1}", nightBegin, dayBegin);
            headings.Add(row);

            return headings;
        }

        /// <summary>
        /// DataTable form of the community-noise table: seven float columns and one row. The Lden
        /// parts use "Le" prefixes, which keeps the Lden night column name different from the Ldn
        /// night column; a DataTable does not accept two columns with the same name.
        /// </summary>
        protected DataTable BuildCommunityNoiseDataTable(SlmRecord rec) {
            DataTable dataTable = new DataTable();
            int days = 0;
            int hours = 0;
            int mins = 0;
            float seconds = 0f;
            string dayBegin = "";
            string eveBegin = "";
            string nightBegin = "";
            string s = "";

            LDConvert.SecondsToDDHHMMSS(rec.DayTime, ref days, ref hours, ref mins, ref seconds);
            dayBegin = string.Format("{0:D2}:{1:D2}", hours, mins);
            LDConvert.SecondsToDDHHMMSS(rec.EveningTime, ref days, ref hours, ref mins, ref seconds);
            eveBegin = string.Format("{0:D2}:{1:D2}", hours, mins);
            LDConvert.SecondsToDDHHMMSS(rec.NightTime, ref days, ref hours, ref mins, ref seconds);
            nightBegin = string.Format("{0:D2}:{1:D2}", hours, mins);

            s = "Ldn";
            dataTable.Columns.Add(s, typeof(float));
            s = string.Format("LDay {0}-{1}", dayBegin, nightBegin);
            dataTable.Columns.Add(s, typeof(float));
            s = string.Format("LNight {0}-{1}", nightBegin, dayBegin);
            dataTable.Columns.Add(s, typeof(float));
            s = "Lden";
            dataTable.Columns.Add(s, typeof(float));
            s = string.Format("LeDay {0}-{1}", dayBegin, eveBegin);
            dataTable.Columns.Add(s, typeof(float));
            s = string.Format("LeEvening {0}-{1}", eveBegin, nightBegin);
            dataTable.Columns.Add(s, typeof(float));
            s = string.Format("LeNight {0}-{1}", nightBegin, dayBegin);
            dataTable.Columns.Add(s, typeof(float));

            // Values are added by position, so their order must match the seven columns above.
            dataTable.Rows.Add(rec.GetLdn(), rec.GetLdnDay(), rec.GetLdnNight(), rec.GetLden(), rec.GetLdenDay(), rec.GetLdenEve(), rec.GetLdenNight());

            return dataTable;
        }

        /// <summary>
        /// Plain array form of the same seven values, one row, in heading order.
        /// </summary>
        protected IList<float[]> BuildCommunityNoiseDataList(SlmRecord rec) {
            List<float[]> dataList = new List<float[]>();
            float[] row = new float[SlmConstants.NumCommunityNoise];
            int n = 0;

            row[n++] = rec.GetLdn();
            row[n++] = rec.GetLdnDay();
            row[n++] = rec.GetLdnNight();
            row[n++] = rec.GetLden();
            row[n++] = rec.GetLdenDay();
            row[n++] = rec.GetLdenEve();
            row[n++] = rec.GetLdenNight();
            dataList.Add(row);
            return dataList;
        }

        /// <summary>
        /// Heading row for the calibration history table: three descriptive labels, a blank spacer
        /// label and one label per third-octave band, filling ThirdOctaveBins + 4 slots.
        /// </summary>
        protected IList<string[]> BuildCalHistoryHeadings(SlmRecord rec) {
            IList<string[]> headings = new List<string[]>();
            string[] row = new string[SlmConstants.ThirdOctaveBins + 4];   // Preamp, Date, dB re. 1V/Pa, Spaces and 1/3 octave bins
            string[] freqs = new string[SlmConstants.ThirdOctaveBins];
            int ndx = 0;

            row[ndx++] = "Preamp";
            row[ndx++] = "Date";
            row[ndx++] = "dB re. 1V/Pa";
            row[ndx++] = " ";

            freqs = rec.GetObaFrequencyLabels(SlmConstants.ThirdOctaveBins, LabelFormat.LONG_UNITS, true);
            for (int n = 0; n < freqs.Length; n++) {
                row[ndx++] = freqs[n];
            }
            headings.Add(row);
            return headings;
        }

        /// <summary>
        /// Builds the calibration history table with the same columns as BuildCalHistoryHeadings.
        /// It walks every calibration type and history slot and adds a row for each entry with a
        /// positive calibration date. Each row's date cell position goes into
        /// DateTimeFormattedCells. The list is not cleared here, so callers clear it first, as
        /// AddCalHistorySection does.
        /// </summary>
        protected DataTable BuildCalHistoryDataTable(SlmRecord rec) {
            DataTable dataTable = new DataTable();
            string s = string.Empty;
            string[] freqs = new string[SlmConstants.ThirdOctaveBins];

            // Create the columns
            s = "Preamp";
            dataTable.Columns.Add(s, typeof(string));
            s = "Date";
            dataTable.Columns.Add(s, typeof(DateTime));
            s = "dB re. 1V/Pa";
            dataTable.Columns.Add(s, typeof(float));
            s = " ";
            dataTable.Columns.Add(s, typeof(string));
            freqs = rec.GetObaFrequencyLabels(SlmConstants.ThirdOctaveBins, LabelFormat.LONG_UNITS, true);
            foreach (string el in freqs) {
                s = el;
                dataTable.Columns.Add(s, typeof(float));
            }

            // Add the cal history rows
            CalData2_t calHist = new CalData2_t();
            // calIndex counts the rows added so far; calIndex - 1 is the new row's zero-based
            // position in the table, used for the date cell reference.
            int calIndex = 0;
            for (int n = 0; n < SlmConstants.CalTypes; n++) {
                for (int ndx = 0; ndx < SlmConstants.CalHists; ndx++) {
                    calHist = rec.CalData[n][ndx];
                    if (calHist.calibrationDate > 0) {
                        DataRow row = dataTable.NewRow();
                        calIndex++;
                        int j = calHist.bins;
                        int o = 0;
                        row[o++] = SlmLegacy.GetPreampName(rec.MeterType, (PreampType)calHist.preampType, false);
                        row[o] = calHist.calibrationDate.GetUnixTimeAsDateTime();
                        // o is 1 here, the Date column; the reference pairs it with this row's
                        // index before o moves on to the next column.
                        CellReference cellref = new CellReference(o++, calIndex - 1);
                        DateTimeFormattedCells.Add(cellref);
                        row[o++] = calHist.GetCalScale();
                        row[o++] = string.Empty;

                        // Writes spectral values only when the entry has exactly the full-octave
                        // or third-octave bin count; otherwise those columns stay empty. Each
                        // full-octave value takes three consecutive columns with the value in the
                        // middle: bin 0 fills columns 4, 5 and 6 with 0, value, 0.
                        if (SlmConstants.FullOctaveBins == j || SlmConstants.ThirdOctaveBins == j) {
                            for (int idx1 = 0; idx1 < j; idx1++) {
                                float val = calHist.spectralData[idx1];

                                if (SlmConstants.FullOctaveBins == j) {
                                    row[o++] = 0;
                                    row[o++] = val;
                                    row[o++] = 0;
                                }
                                else {
                                    row[o++] = val;
                                }
                            }
                        }

                        dataTable.Rows.Add(row);
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Heading row for the calibration check table: preamp, date, deviation in dB, the "+/-"
        /// column and one label per third-octave band.
        /// </summary>
        protected IList<string[]> BuildCalCheckHistoryHeadings(SlmRecord rec) {
            IList<string[]> headings = new List<string[]>();
            string[] row = new string[SlmConstants.ThirdOctaveBins + 4];   // Preamp, Date, Adif, +/-, 1/3 octave bins
            string[] freqs = new string[SlmConstants.ThirdOctaveBins];
            int ndx = 0;

            row[ndx++] = "Preamp";
            row[ndx++] = "Date";
            row[ndx++] = "dB";
            row[ndx++] = "+/-";

            freqs = rec.GetObaFrequencyLabels(SlmConstants.ThirdOctaveBins, LabelFormat.LONG_UNITS, true);
            for (int n = 0; n < freqs.Length; n++) {
                row[ndx++] = freqs[n];
            }
            headings.Add(row);
            return headings;
        }

        // After writing to Excel, format the date cells using cellref data
        // to point back to the original cells and set all attributes
        protected DataTable BuildCalCheckHistoryDataTable(SlmRecord rec) {
            DataTable dataTable = new DataTable();
            string s = "";
            string[] freqs = new string[SlmConstants.ThirdOctaveBins];

            s = "Preamp";
            dataTable.Columns.Add(s, typeof(string));
            s = "Date";
            dataTable.Columns.Add(s, typeof(DateTime));
            s = "dB";
            dataTable.Columns.Add(s, typeof(float));
            s = "+/-";
            dataTable.Columns.Add(s, typeof(float));

            freqs = rec.GetObaFrequencyLabels(SlmConstants.ThirdOctaveBins, LabelFormat.LONG_UNITS, true);
            foreach (string el in freqs) {
                s = el;
                dataTable.Columns.Add(s, typeof(float));
            }

            CalData2_t calHist = new CalData2_t();
            float standardLevel = 0f;
            int calIndex = 0;
            // Walks the check history slots, pairing each entry with its standard level.
            // GetEACalCheck fills the overall deviation and a pass value, which is written as a
            // float into the "+/-" column. Date cells and the full-octave padding follow the same
            // rules as BuildCalHistoryDataTable.
            for (int n = 0; n < SlmConstants.CalHists; n++) {
                calHist = rec.CalCheckHistory.data[n];
                standardLevel = rec.CalCheckHistory.standardLevel[n];
                if (calHist.calibrationDate > 0) {
                    DataRow row = dataTable.NewRow();
                    calIndex++;
                    int j = calHist.bins;
                    int o = 0;
                    float deviation = 0f;
                    float isDevOk = 0f;

                    rec.GetEACalCheck(calHist, standardLevel, ref deviation, ref isDevOk);
                    row[o++] = SlmLegacy.GetPreampName(rec.MeterType, (PreampType)calHist.preampType, false);
                    row[o] = calHist.calibrationDate.GetUnixTimeAsDateTime();
                    CellReference cellref = new CellReference(o++, calIndex - 1);
                    DateTimeFormattedCells.Add(cellref);
                    row[o++] = deviation;
                    row[o++] = isDevOk;

                    if (SlmConstants.FullOctaveBins == j || SlmConstants.ThirdOctaveBins == j) {
                        for (int idx1 = 0; idx1 < j; idx1++) {
                            deviation = calHist.spectralData[idx1];
                            if (SlmConstants.FullOctaveBins == j) {
                                row[o++] = 0;
                                row[o++] = deviation;
                                row[o++] = 0;
                            }
                            else {
                                row[o++] = deviation;
                            }
                        }
                    }
                    dataTable.Rows.Add(row);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Writes desc in the first cell. When lc is positive, columns fc through lc of that row
        /// get the heading fill with ghost-white, non-bold text; with lc 0 only the text is
        /// written. lc is a column number, not a count, so fc 1 and lc 3 style three cells.
        /// </summary>
        protected void AddSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0) {
            if (0 < lc) {
                var range = ws.Range(r, fc, r, lc);
                range.Cells().Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                range.Cells().Style.Font.FontColor = XLColor.GhostWhite;
                range.Cells().Style.Font.Bold = false;
            }
            ws.Cell(r, fc).SetValue(desc);
        }

        /// <summary>
        /// Sub-section variant with the same layout rule: a different fill, and bold text in the
        /// colour used for the section fill.
        /// </summary>
        protected void AddSubSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0) {
            if (0 < lc) {
                var range = ws.Range(r, fc, r, lc);
                range.Cells().Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 189, 210, 229));
                range.Cells().Style.Font.FontColor = XLColor.FromArgb(255, 41, 70, 127);
                range.Cells().Style.Font.Bold = true;
            }
            ws.Cell(r, fc).SetValue(desc);
        }

        /// <summary>
        /// Creates a two col table with string in col 1 and a float in col 2
        /// </summary>
        /// <param name="r">the current row</param>
        /// <param name="desc"></param>
        /// <param name="val"></param>
        /// <param name="cellFormat"></param>
        /// <param name="units"></param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc = null, float? val = null, string units = null, string note = null, string cellFormat = null) {
            // add row heading
            if (!string.IsNullOrEmpty(desc)) {
                // Writes up to four cells from column c: description, value, units, note. A null
                // or empty argument leaves its cell untouched but still uses its column.
                // cellFormat applies only when a value is written.
                ws.Cell(r, c).SetValue(desc);
            }
            c++;

            // add value
            if (val.HasValue) {
                ws.Cell(r, c).SetValue(val);
                if (!string.IsNullOrEmpty(cellFormat)) {
                    ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
                }
            }
            c++;

            // add units
            if (!string.IsNullOrEmpty(units)) {
                ws.Cell(r, c).SetValue(units);
            }
            c++;

            if (!string.IsNullOrEmpty(note)) {
                ws.Cell(r, c).SetValue(note);
            }
        }

        /// <summary>
        /// Same four-column layout, except the fourth cell always receives dateTime with
        /// dateTimeFormat as its date format.
        /// </summary>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? val, string cellFormat, string units, DateTime dateTime, string dateTimeFormat = null) {
            // add row heading
            if (!string.IsNullOrEmpty(desc)) {
                ws.Cell(r, c).SetValue(desc);
            }
            c++;

            // add value
            if (val.HasValue) {
                ws.Cell(r, c).SetValue(val);
                if (!string.IsNullOrEmpty(cellFormat)) {
                    ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
                }
            }
            c++;

            //add units
            if (!string.IsNullOrEmpty(units)) {
                ws.Cell(r, c).SetValue(units);
            }
            c++;

            // add datetime
            ws.Cell(r, c).SetValue(dateTime).Style.DateFormat.Format = dateTimeFormat;
        }

        /// <summary>
        /// Seven-column row: a description, then three value-and-units pairs. All three values are
        /// always written right-aligned. Units, when given, are written left-aligned beside each
        /// value. cellFormat, when given, applies to all three values.
        /// </summary>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float val1, float val2, float val3, string cellFormat, string units) {
            // add row heading
            if (!string.IsNullOrEmpty(desc)) {
                ws.Cell(r, c).SetValue(desc);
            }
            c++;

            // add value 1
            ws.Cell(r, c).SetValue(val1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            if (!string.IsNullOrEmpty(cellFormat)) {
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            }
            c++;

            //add units
            if (!string.IsNullOrEmpty(units)) {
                ws.Cell(r, c).SetValue(units).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }
            c++;

            //add value 2
            ws.Cell(r, c).SetValue(val2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            if (!string.IsNullOrEmpty(cellFormat)) {
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            }
            c++;

            //add units
            if (!string.IsNullOrEmpty(units)) {
                ws.Cell(r, c).SetValue(units).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }
            c++;

            //add value 3
            ws.Cell(r, c).SetValue(val3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            if (!string.IsNullOrEmpty(cellFormat)) {
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            }
            c++;

            //add units
            if (!string.IsNullOrEmpty(units)) {
                ws.Cell(r, c).SetValue(units).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }
        }

        /// <summary>
        /// Writes up to nine strings across consecutive columns from c. A null or empty entry
        /// leaves its cell as it was but keeps its position, so col3 always lands two columns right
        /// of col1.
        /// </summary>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, string col2, string col3 = "", string col4 = "", string col5 = "", string col6 = "", string col7 = "", string col8 = "", string col9 = "") {
            if (!string.IsNullOrEmpty(col1)) {
                ws.Cell(r, c).SetValue(col1);
            }
            c++;

            if (!string.IsNullOrEmpty(col2)) {
                ws.Cell(r, c).SetValue(col2);
            }
            c++;

            if (!string.IsNullOrEmpty(col3)) {
                ws.Cell(r, c).SetValue(col3);
            }
            c++;

            if (!string.IsNullOrEmpty(col4)) {
                ws.Cell(r, c).SetValue(col4);
            }
            c++;

            if (!string.IsNullOrEmpty(col5)) {
                ws.Cell(r, c).SetValue(col5);
            }
            c++;

            if (!string.IsNullOrEmpty(col6)) {
                ws.Cell(r, c).SetValue(col6);
            }
            c++;

            if (!string.IsNullOrEmpty(col7)) {
                ws.Cell(r, c).SetValue(col7);
            }
            c++;

            if (!string.IsNullOrEmpty(col8)) {
                ws.Cell(r, c).SetValue(col8);
            }
            c++;

            if (!string.IsNullOrEmpty(col9)) {
                ws.Cell(r, c).SetValue(col9);
            }
        }

        /// <summary>
        /// Writes a description plus an optional integer and an optional float in the next two
        /// columns; the Statistics sheet uses it for count and percent.
        /// </summary>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, int? col2 = null, float? col3 = null) {
            // add string to first 3 columns
            if (!string.IsNullOrEmpty(col1)) {
                ws.Cell(r, c).SetValue(col1);
            }
            c++;

            if (col2 != null) {
                ws.Cell(r, c).SetValue(col2);
            }
            c++;

            if (col3 != null) {
                ws.Cell(r, c).SetValue(col3);
            }
        }

        /// <summary>
        /// Writes a description, up to four optional values and a units cell: six columns in all. A
        /// value at or above limit is replaced by the alt text, so with limit 140, 141.2 becomes
        /// alt while 139.9 is written. With the default limit of positive infinity every finite
        /// value is written; NaN fails the comparison and is replaced as well.
        /// </summary>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? col2 = null, float? col3 = null, float? col4 = null, float? col5 = null, string units = "", float limit = float.PositiveInfinity, string alt = "") {
            //add parameter description
            if (!string.IsNullOrEmpty(desc)) {
                // Descriptions containing RMS, PEAK, MAX or MIN (case-sensitive) become rich text:
                // the first character at 14 pt and the rest at 6 pt. For "LRMS", the L is large
                // and "RMS" is small.
                if (desc.Contains("RMS") || desc.Contains("PEAK") || desc.Contains("MAX") || desc.Contains("MIN")) {
                    IXLCell cell = ws.Cell(r, c);
                    cell.SetValue(desc);
                    cell.RichText.Substring(0, 1).SetFontSize(14);
                    cell.RichText.Substring(1).SetFontSize(6);
                }
                else {
                    ws.Cell(r, c).SetValue(desc);
                }
            }
            c++;

            //add value 1
            if (col2 != null) {
                if (col2 < limit) {
                    ws.Cell(r, c).SetValue(col2);
                }
                else {
                    ws.Cell(r, c).SetValue(alt);
                }
            }
            c++;

            //add value 2
            if (col3 != null) {
                if (col3 < limit) {
                    ws.Cell(r, c).SetValue(col3);
                }
                else {
                    ws.Cell(r, c).SetValue(alt);
                }
            }
            c++;

            //add value 3
            if (col4 != null) {
                if (col4 < limit) {
                    ws.Cell(r, c).SetValue(col4);
                }
                else {
                    ws.Cell(r, c).SetValue(alt);
                }
            }
            c++;

            //add value 4
            if (col5 != null) {
                if (col5 < limit) {
                    ws.Cell(r, c).SetValue(col5);
                }
                else {
                    ws.Cell(r, c).SetValue(alt);
                }
            }
            c++;

            //add units
            if (!string.IsNullOrEmpty(units)) {
                ws.Cell(r, c).SetValue(units);
            }
        }

        /// <summary>
        /// Writes a description, then the date and time as text from ToShortDateString and
        /// ToShortTimeString in the current culture, not as Excel date values. Four optional values
        /// and units follow: eight columns in all.
        /// </summary>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, DateTime date, DateTime time, float? col4 = null, float? col5 = null, float? col6 = null, float? col7 = null, string units = "") {
            //add parameter description
            if (!string.IsNullOrEmpty(desc)) {
                ws.Cell(r, c).SetValue(desc);
            }
            c++;

            ws.Cell(r, c).SetValue(date.ToShortDateString());
            c++;

            ws.Cell(r, c).SetValue(time.ToShortTimeString());
            c++;

            //add value 1
            if (col4 != null) {
                ws.Cell(r, c).SetValue(col4);
            }
            c++;

            //add value 2
            if (col5 != null) {
                ws.Cell(r, c).SetValue(col5);
            }
            c++;

            //add value 3
            if (col6 != null) {
                ws.Cell(r, c).SetValue(col6);
            }
            c++;

            //add value 4
            if (col7 != null) {
                ws.Cell(r, c).SetValue(col7);
            }
            c++;

            //add units
            if (!string.IsNullOrEmpty(units)) {
                ws.Cell(r, c).SetValue(units);
            }
        }

        /// <summary>
        /// Writes a description and a DateTime cell, applying cellFormat as its date format when
        /// given; without it the cell keeps its existing style.
        /// </summary>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, DateTime val, string cellFormat = null) {
            // add row heading
            if (!string.IsNullOrEmpty(desc)) {
                ws.Cell(r, c).SetValue(desc);
            }
            c++;

            // add value
            ws.Cell(r, c).SetValue(val);
            if (!string.IsNullOrEmpty(cellFormat)) {
                ws.Cell(r, c).Style.DateFormat.Format = cellFormat;
            }
        }

        /// <summary>
        /// Same for a TimeSpan value, used for durations shorter than a day.
        /// </summary>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, TimeSpan val, string cellFormat = null) {
            // add row heading
            if (!string.IsNullOrEmpty(desc)) {
                ws.Cell(r, c).SetValue(desc);
            }
            c++;

            // add value
            ws.Cell(r, c).SetValue(val);
            if (!string.IsNullOrEmpty(cellFormat)) {
                ws.Cell(r, c).Style.DateFormat.Format = cellFormat;
            }
        }

        /// <summary>
        /// Writes five rows from column c and advances r past them: Start, Stop, Duration (run plus
        /// pause), Run Time and Pause. Start and stop are the record's seconds added to
        /// SlmConstants.Epoch.
        /// </summary>
        protected void AddMeasurementTimeSection(SlmRecord rec, IXLWorksheet ws, ref int r, int c) {
            string desc = string.Empty;
            string str = string.Empty;
            DateTime startTime;
            desc = "Start";
            startTime = SlmConstants.Epoch.AddSeconds(rec.StartTime);
            AddSummaryRow(ws, r, c, desc, startTime, PreferredDateTimeFormat);
            r++;

            desc = "Stop";
            startTime = SlmConstants.Epoch.AddSeconds(rec.EndTime);
            AddSummaryRow(ws, r, c, desc, startTime, PreferredDateTimeFormat);
            r++;

            desc = "Duration";
            // Durations below SlmConstants.HoursPerDay are written as TimeSpan cells in
            // PreferredTimeFormatMs; others become text with total hours. In the text branch,
            // 93,784.5 seconds gives truncated total hours 26, minutes 3, seconds 4 and
            // milliseconds 500, so the cell reads "26:03:04.500".
            TimeSpan duration = TimeSpan.FromSeconds(rec.RunTime + rec.PauseTime);
            // Show up to 24 hrs in this format. Use the summary string format for > 24 hrs
            if (duration.TotalHours < SlmConstants.HoursPerDay) {
                AddSummaryRow(ws, r, c, desc, duration, PreferredTimeFormatMs);
            }
            else {
                str = string.Format("{0:00}:{1:00}:{2:00}.{3:0}", Math.Truncate(duration.TotalHours), duration.Minutes, duration.Seconds, duration.Milliseconds);
                AddSummaryRow(ws, r, c, desc, str);
            }
            r++;

            desc = "Run Time";
            duration = TimeSpan.FromSeconds(rec.RunTime);
            // Show up to 24 hrs in this format. Use the summary string format for > 24 hrs
            if (duration.TotalHours < SlmConstants.HoursPerDay) {
                AddSummaryRow(ws, r, c, desc, duration, PreferredTimeFormatMs);
            }
            else {
                str = string.Format("{0:00}:{1:00}:{2:00}.{3:0}", Math.Truncate(duration.TotalHours), duration.Minutes, duration.Seconds, duration.Milliseconds);
                AddSummaryRow(ws, r, c, desc, str);
            }
            r++;

            desc = "Pause";
            duration = TimeSpan.FromSeconds(rec.PauseTime);
            // Show up to 24 hrs in this format. Use the summary string format for > 24 hrs
            if (duration.TotalHours < SlmConstants.HoursPerDay) {
                AddSummaryRow(ws, r, c, desc, duration, PreferredTimeFormatMs);
            }
            else {
                str = string.Format("{0:00}:{1:00}:{2:00}.{3:0}", Math.Truncate(duration.TotalHours), duration.Minutes, duration.Seconds, duration.Milliseconds);
                AddSummaryRow(ws, r, c, desc, str);
            }
            r++;
        }

        /// <summary>
        /// Writes three rows: the pre- and post-calibration dates (or "None"), and the deviation
        /// between them. A calibration counts only if GetPreCalData or GetPostCalData returns it
        /// non-null with a positive date.
        /// </summary>
        protected void AddPrePostCalibrationSection(SlmRecord rec, IXLWorksheet ws, ref int r, int c) {
            float deviation = 0f;
            string desc = string.Empty;
            string str = string.Empty;
            string units = string.Empty;
            string weighting = string.Empty;

            Calibration preCal = null;
            Calibration postCal = null;

            rec.GetPreCalData(out preCal);
            rec.GetPostCalData(out postCal);

            desc = "Pre Calibration";
            if (null != preCal && preCal.CalibrationDate > 0) {
                DateTime dt = preCal.GetCalDateTime();
                AddSummaryRow(ws, r, c, desc, dt, PreferredDateTimeFormat);
            }
            else {
                str = "None";
                AddSummaryRow(ws, r, c, desc, str);
            }
            r++;

            desc = "Post Calibration";
            if (null != postCal && postCal.CalibrationDate > 0) {
                DateTime dt = postCal.GetCalDateTime();
                AddSummaryRow(ws, r, c, desc, dt, PreferredDateTimeFormat);
            }
            else {
                str = "None";
                AddSummaryRow(ws, r, c, desc, str);
            }
            r++;

            desc = "Calibration Deviation";
            deviation = 0;
            str = string.Empty;
            units = "dB";
            weighting = SlmCore.GetExcelFormatString(FormatType.TwoDecimal, false);
            // With both calibrations present there are three cases. If the post calibration has
            // SessionLog set, its offset alone is the deviation. Otherwise, if the pre calibration
            // has it, the result is "Unknown". Otherwise the deviation is post minus pre, so 0.25
            // and 0.10 give 0.15 dB. If either calibration is missing, the result is "---".
            if ((null != preCal && preCal.CalibrationDate > 0) && (null != postCal && postCal.CalibrationDate > 0)) {
                if (postCal.SessionLog) {
                    deviation = postCal.CalibrationOffset;
                }
                else if (preCal.SessionLog) {
                    str = "Unknown";
                }
                else {
                    deviation = postCal.CalibrationOffset - preCal.CalibrationOffset;
                }
            }
            else {
                str = "---";
            }

            // A numeric deviation uses the four-column overload with "dB" as units and the
            // two-decimal format string, held in weighting, as cellFormat. A text result goes
            // through the string overload.
            if (string.IsNullOrEmpty(str)) {
                AddSummaryRow(ws, r, c, desc, deviation, units, null, weighting);
            }
            else {
                AddSummaryRow(ws, r, c, desc, str);
            }
            r++;
        }

        /// <summary>
        /// Writes the calibration history from column c as a heading band, a bold column-title row
        /// and the data rows, leaving r on the row after the last data row. DateTimeFormattedCells
        /// is cleared before the builder refills it, so only this table's date cells get
        /// PreferredDateTimeFormat.
        /// </summary>
        protected void AddCalHistorySection(SlmRecord rec, IXLWorksheet ws, ref int r, int c) {
            IList<string[]> tableHeadings = new List<string[]>();
            IXLRange tableRange;
            DateTimeFormattedCells.Clear();

            // Get the table data
            DataTable dataTable = BuildCalHistoryDataTable(rec);

            //Add Calibration History table
            string s = "Calibration History";
            AddSectionHeadingRow(ws, r, 1, s, DefaultColumnWidth);
            r++;
            tableHeadings.Add(dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            var tableTitleRange = ws.Cell(r, c).InsertData(tableHeadings);
            ws.Row(r).Style.Font.Bold = true;
            // Titles after the first column are right-aligned so they sit over the numeric data.
            ws.Range(r, c + 1, r, tableTitleRange.LastColumn().ColumnNumber()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            r++;
            tableRange = ws.Cell(r, c).InsertData(dataTable.AsEnumerable());
            // Each stored reference is an offset from the first data cell at (r, c), so the date
            // format lands on the cell that received the DateTime.
            foreach (var el in DateTimeFormattedCells) {
                ws.Cell(r + el.NumRow, c + el.NumColumn).Style.DateFormat.Format = PreferredDateTimeFormat;
            }

            // Right-aligns the data from column 3 to the table's last column and gives them the
            // decimal format. Column 3 is absolute, so it matches the table's third column when c
            // is 1.
            c = 3;
            var lastRow = tableRange.LastRow().RowNumber();
            var lastCol = tableRange.LastColumn().ColumnNumber();
            ws.Range(r, c, lastRow, lastCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(r, c, lastRow, lastCol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);
            r = lastRow + 1;
        }

        /// <summary>
        /// Same layout and steps as AddCalHistorySection, for the calibration check table.
        /// </summary>
        protected void AddCalCheckHistorySection(SlmRecord rec, IXLWorksheet ws, ref int r, int c) {
            IList<string[]> tableHeadings = new List<string[]>();
            IXLRange tableRange;
            DateTimeFormattedCells.Clear();

            // Get the table data
            DataTable dataTable = BuildCalCheckHistoryDataTable(rec);

            //Add Calibration Check History table heading
            string s = "Calibration Check History";
            AddSectionHeadingRow(ws, r, 1, s, DefaultColumnWidth);
            r++;
            tableHeadings.Add(dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            var tableTitleRange = ws.Cell(r, c).InsertData(tableHeadings);
            ws.Row(r).Style.Font.Bold = true;
            ws.Range(r, c + 1, r, tableTitleRange.LastColumn().ColumnNumber()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            r++;
            tableRange = ws.Cell(r, c).InsertData(dataTable.AsEnumerable());
            foreach (var el in DateTimeFormattedCells) {
                ws.Cell(r + el.NumRow, c + el.NumColumn).Style.DateFormat.Format = PreferredDateTimeFormat;
            }

            c = 3;
            var lastRow = tableRange.LastRow().RowNumber();
            var lastCol = tableRange.LastColumn().ColumnNumber();
            ws.Range(r, c, lastRow, lastCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(r, c, lastRow, lastCol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);
            r = lastRow + 1;
        }

        /// <summary>
        /// Creates an empty table with a text label column and one float column per band, named by
        /// frequency. For each band column it registers an under-range format whose column number
        /// is the column count after adding, so the first band is column 2. Those numbers match
        /// sheet columns only when the table is written from column 1. A band other than full or
        /// third octave gets third-octave columns but no formats.
        /// </summary>
        protected DataTable BuildObaDataTable(SlmRecord rec, ObaBandwidth band) {
            DataTable dataTable = new DataTable();

            string s = "Frequency (Hz)";
            dataTable.Columns.Add(s, typeof(string));
            int bins = (ObaBandwidth.FULL_OCT == band) ? SlmConstants.FullOctaveBins : SlmConstants.ThirdOctaveBins;
            for (int n = 0; n < bins; n++) {
                s = String.Format("{0}", SlmConstants.GetObaFrequencyLabel(band, n, LabelFormat.LONG_UNITS, true));
                dataTable.Columns.Add(s, typeof(float));
                AddObaConditionalFormat(band, dataTable.Columns.Count, n, FormatType.Decimal);
            }
            return dataTable;
        }

        /// <summary>
        /// Writes the overall, maximum and minimum spectra of one band: a heading row at r and
        /// three data rows below. It then greys values between -99 and each column's under-range
        /// limit. r ends on the row after the data; c is not changed.
        /// </summary>
        protected void WriteSpectraToExcel(IXLWorksheet ws, SlmRecord rec, ObaBandwidth band, ref int r, ref int c) {
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            SpectraInfo_t spectrum;
            IList<string> rowLabels = new List<string>();
            IList<float[]> dataSpectra = new List<float[]>();
            int bins = 0;
            int start = 0;
            int ndxStep = 1;
            DataTable dataTable = BuildObaDataTable(rec, band);

            switch (band) {
            case ObaBandwidth.FULL_OCT:
                spectrum = rec.FullOctaveSpectra;
                bins = SlmConstants.FullOctaveBins;
                rowLabels.Add("Overall 1/1 Spectra");
                rowLabels.Add("Max 1/1 Spectra");
                rowLabels.Add("Min 1/1 Spectra");
                // Reads full-octave values from every third element starting at 1, so band m uses
                // index 3m+1 and bands 0, 1, 2 read elements 1, 4, 7. Third-octave values are read
                // consecutively.
                start = 1;
                ndxStep = 3;
                break;
            case ObaBandwidth.THIRD_OCT:
            default:
                spectrum = rec.ThirdOctaveSpectra;
                bins = SlmConstants.ThirdOctaveBins;
                rowLabels.Add("Overall 1/3 Spectra");
                rowLabels.Add("Max 1/3 Spectra");
                rowLabels.Add("Min 1/3 Spectra");
                start = 0;
                ndxStep = 1;
                break;
            }

            dataSpectra.Add(spectrum.overallSpectra);
            dataSpectra.Add(spectrum.maxSpectra);
            dataSpectra.Add(spectrum.minSpectra);

            for (int n = 0; n < rowLabels.Count && n < dataSpectra.Count; n++) {
                DataRow dataRow = dataTable.NewRow();
                int col = 0;
                int ndx = 0;

                dataRow[col++] = rowLabels[n];
                // Stops at the band count or the array length, whichever is smaller; any remaining
                // columns stay empty.
                for (int m = 0; m < bins && m < dataSpectra[n].Length; m++) {
                    ndx = m * ndxStep + start;
                    dataRow[col++] = dataSpectra[n][ndx];
                }
                dataTable.Rows.Add(dataRow);
            }

            IList<string[]> tableHeadings = new List<string[]>();
            tableHeadings.Add(dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            ws.Cell(r, c).InsertData(tableHeadings);
            ws.Row(r).Style.Font.Bold = true;

            int tableDataBeginRow = r + 1;
            int tableDataBeginCol = c;
            int tableDataEndRow = 0;
            int tableDataEndCol = 0;

            var tableRange = ws.Cell(tableDataBeginRow, tableDataBeginCol).InsertData(dataTable.AsEnumerable());
            tableRange.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);

            tableDataEndRow = tableRange.LastRow().RowNumber();
            tableDataEndCol = tableRange.LastColumn().ColumnNumber();

            // Grey out background colors outside data range
            foreach (LDConditionalFormat fmt in ObaFullUnderRangeFormat) {
                tableDataBeginCol = fmt.ColFirst;
                tableDataEndCol = fmt.ColLast;
                ws.Range(tableDataBeginRow, tableDataBeginCol, tableDataEndRow, tableDataEndCol).AddConditionalFormat().WhenBetween(-99, (double)fmt.ValOne)
                    .Fill.SetBackgroundColor(XLColor.LightGray);
            }

            // Grey out background colors outside data range
            foreach (LDConditionalFormat fmt in ObaThirdUnderRangeFormat) {
                tableDataBeginCol = fmt.ColFirst;
                tableDataEndCol = fmt.ColLast;
                ws.Range(tableDataBeginRow, tableDataBeginCol, tableDataEndRow, tableDataEndCol).AddConditionalFormat().WhenBetween(-99, (double)fmt.ValOne)
                    .Fill.SetBackgroundColor(XLColor.LightGray);
            }
            r = tableDataEndRow + 1;
        }

        /// <summary>
        /// Writes one row per Ln percentile for a band, with no heading row, so the data start at
        /// r. Each label is the detector string followed by the Ln value to two decimals; when
        /// rec.IsFrenchNf30Active() is true and the Ln value is 90, that gives "LNF 90.00". Band
        /// levels come from rec.CalcLn for each bin.
        /// </summary>
        protected void WriteSlmOBASpectraLn(IXLWorksheet ws, SlmRecord rec, ObaBandwidth band, ref int r, ref int c) {
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            IList<string> rowLabels = new List<string>();
            IList<float[]> dataSpectra = new List<float[]>();
            int bins = 0;
            DataTable dataTable = BuildObaDataTable(rec, band);

            // Convert OBA bandwidth list to display list.
            switch (band) {
            case ObaBandwidth.FULL_OCT:
                bins = SlmConstants.FullOctaveBins;
                break;
            case ObaBandwidth.THIRD_OCT:
            default:
                bins = SlmConstants.ThirdOctaveBins;
                break;
            }


            string str = string.Empty;
            string detector = string.Empty;
            for (int n = 0; n < SlmConstants.NumLns; n++) {
                if (rec.IsFrenchNf30Active()) {
                    detector = "LNF ";
                }
                else {
                    detector = SlmLegacy.MakeLWeightDetectorString((int)rec.ObaWeightIndex, (int)rec.DetectorIndex, string.Empty);
                }

                str = string.Format("{0}{1:F2}", detector, rec.LnValues[n]);
                rowLabels.Add(str);

                float[] bandLevels = new float[bins];
                for (int bin = 0; bin < bins; bin++) {
                    bandLevels[bin] = rec.CalcLn(rec.LnValues[n], rec.SpectralLns, bin);
                }
                dataSpectra.Add(bandLevels);
            }

            for (int n = 0; n < rowLabels.Count && n < dataSpectra.Count; n++) {
                DataRow dataRow = dataTable.NewRow();
                int col = 0;
                dataRow[col++] = rowLabels[n];
                for (int m = 0; m < bins && m < dataSpectra[n].Length; m++) {
                    dataRow[col++] = dataSpectra[n][m];
                }
                dataTable.Rows.Add(dataRow);
            }

            // Write the data to the spreadsheet
            int tableDataBeginRow = r;
            int tableDataBeginCol = c;
            int tableDataEndRow = 0;
            int tableDataEndCol = 0;
            var tableRange = ws.Cell(tableDataBeginRow, tableDataBeginCol).InsertData(dataTable.AsEnumerable());
            tableRange.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);
            tableDataEndRow = tableRange.LastRow().RowNumber();
            tableDataEndCol = tableRange.LastColumn().ColumnNumber();

            // Grey out values at or just above the invalid value
            ws.Range(tableDataBeginRow, tableDataBeginCol, tableDataEndRow, tableDataEndCol).AddConditionalFormat().WhenEqualOrLessThan(SlmConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);

            // Grey out background colors outside data range
            foreach (LDConditionalFormat fmt in ObaFullUnderRangeFormat) {
                tableDataBeginCol = fmt.ColFirst;
                tableDataEndCol = fmt.ColLast;
                ws.Range(tableDataBeginRow, tableDataBeginCol, tableDataEndRow, tableDataEndCol).AddConditionalFormat().WhenBetween(-99, fmt.ValOne)
                    .Fill.SetBackgroundColor(XLColor.LightGray);
            }

            // Grey out background colors outside data range
            foreach (LDConditionalFormat fmt in ObaThirdUnderRangeFormat) {
                tableDataBeginCol = fmt.ColFirst;
                tableDataEndCol = fmt.ColLast;
                ws.Range(tableDataBeginRow, tableDataBeginCol, tableDataEndRow, tableDataEndCol).AddConditionalFormat().WhenBetween(-99, fmt.ValOne)
                    .Fill.SetBackgroundColor(XLColor.LightGray);
            }
            r = tableDataEndRow + 1;
        }

        /// <summary>
        /// Writes up to four named reference spectra for a band, with a heading row, leaving r
        /// after the data. Column 1 is right-aligned with the integer format. Values at or below
        /// the invalid threshold are shown in grey text.
        /// </summary>
        protected void WriteReferenceSpectra(IXLWorksheet ws, SlmRecord rec, ObaBandwidth band, ref int r, ref int c) {
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            IList<string> rowLabels = new List<string>();
            IList<float[]> dataSpectra = new List<float[]>();
            int bins = 0;
            DataTable dataTable = BuildObaDataTable(rec, band);

            // Adds no rows for any band other than full or third octave.
            switch (band) {
            case ObaBandwidth.FULL_OCT:
                bins = SlmConstants.FullOctaveBins;
                rowLabels.Add(rec.FullOctaveReferenceSpectra1Name);
                rowLabels.Add(rec.FullOctaveReferenceSpectra2Name);
                rowLabels.Add(rec.FullOctaveReferenceSpectra3Name);
                rowLabels.Add(rec.FullOctaveReferenceSpectra4Name);
                dataSpectra.Add(rec.FullOctaveReferenceSpectra1);
                dataSpectra.Add(rec.FullOctaveReferenceSpectra2);
                dataSpectra.Add(rec.FullOctaveReferenceSpectra3);
                dataSpectra.Add(rec.FullOctaveReferenceSpectra4);
                break;
            case ObaBandwidth.THIRD_OCT:
                bins = SlmConstants.ThirdOctaveBins;
                rowLabels.Add(rec.ThirdOctaveReferenceSpectra1Name);
                rowLabels.Add(rec.ThirdOctaveReferenceSpectra2Name);
                rowLabels.Add(rec.ThirdOctaveReferenceSpectra3Name);
                rowLabels.Add(rec.ThirdOctaveReferenceSpectra4Name);
                dataSpectra.Add(rec.ThirdOctaveReferenceSpectra1);
                dataSpectra.Add(rec.ThirdOctaveReferenceSpectra2);
                dataSpectra.Add(rec.ThirdOctaveReferenceSpectra3);
                dataSpectra.Add(rec.ThirdOctaveReferenceSpectra4);
                break;
            }

            for (int n = 0; n < rowLabels.Count && n < dataSpectra.Count; n++) {
                DataRow dataRow = dataTable.NewRow();
                int col = 0;
                int label = 0;

                if (int.TryParse(rowLabels[n], out label) && label != 0) {
                    dataRow[col++] = label;
                }
                else {
                    dataRow[col++] = rowLabels[n];
                }

                for (int m = 0; m < bins && m < dataSpectra[n].Length; m++) {
                    dataRow[col++] = dataSpectra[n][m];
                }
                dataTable.Rows.Add(dataRow);
            }

            IList<string[]> tableHeadings = new List<string[]>();
            tableHeadings.Add(dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            ws.Cell(r, c).InsertData(tableHeadings);
            ws.Row(r).Style.Font.Bold = true;

            int tableDataBeginRow = r + 1;
            int tableDataBeginCol = c;
            int tableDataEndRow = 0;
            int tableDataEndCol = 0;

            var tableRange = ws.Cell(tableDataBeginRow, tableDataBeginCol).InsertData(dataTable.AsEnumerable());
            tableRange.Column(tableDataBeginCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            tableRange.Column(tableDataBeginCol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Integer, false);
            tableDataEndRow = tableRange.LastRow().RowNumber();
            tableDataEndCol = tableRange.LastColumn().ColumnNumber();

            // Grey out values close to the default invalid value
            ws.Range(tableDataBeginRow, tableDataBeginCol, tableDataEndRow, tableDataEndCol).AddConditionalFormat().WhenEqualOrLessThan(SlmConstants.InvalidVal + .00002).Font.SetFontColor(XLColor.LightGray);
            r = tableDataEndRow + 1;
        }

        /// <summary>
        /// Writes the under-range limits and noise floors for one band as two labelled rows under a
        /// heading row. The values come from this instance's arrays, not from rec.
        /// BuildObaDataTable refills the format lists for this band, and they still hold those
        /// entries when the method returns.
        /// </summary>
        protected void WriteUnderRangeSpectra(IXLWorksheet ws, SlmRecord rec, ObaBandwidth band, ref int r, ref int c) {
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            IList<string> rowLabels = new List<string>();
            IList<float[]> dataSpectra = new List<float[]>();
            int bins = 0;
            DataTable dataTable = BuildObaDataTable(rec, band);
            rowLabels.Add("Under Range Limit");
            rowLabels.Add("Noise Floor");
            switch (band) {
            case ObaBandwidth.FULL_OCT:
                bins = SlmConstants.FullOctaveBins;
                dataSpectra.Add(ObaUnderRangeFullOctave);
                dataSpectra.Add(NoiseFloorFullOctave);
                break;
            case ObaBandwidth.THIRD_OCT:
            default:
                bins = SlmConstants.ThirdOctaveBins;
                dataSpectra.Add(ObaUnderRangeThirdOctave);
                dataSpectra.Add(NoiseFloorThirdOctave);
                break;
            }

            for (int n = 0; n < rowLabels.Count && n < dataSpectra.Count; n++) {
                DataRow dataRow = dataTable.NewRow();
                int col = 0;
                dataRow[col++] = rowLabels[n];
                for (int m = 0; m < bins && m < dataSpectra[n].Length; m++) {
                    dataRow[col++] = dataSpectra[n][m];
                }
                dataTable.Rows.Add(dataRow);
            }

            IList<string[]> tableHeadings = new List<string[]>();
            tableHeadings.Add(dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            ws.Cell(r, c).InsertData(tableHeadings);
            ws.Row(r).Style.Font.Bold = true;

            int tableDataBeginRow = r + 1;
            int tableDataBeginCol = c;
            int tableDataEndRow = 0;
            int tableDataEndCol = 0;

            var tableRange = ws.Cell(tableDataBeginRow, tableDataBeginCol).InsertData(dataTable.AsEnumerable());
            tableRange.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Decimal, false);
            tableDataEndRow = tableRange.LastRow().RowNumber();
            tableDataEndCol = tableRange.LastColumn().ColumnNumber();
            r = tableDataEndRow + 1;
        }

        /// <summary>
        /// Builds the spectral statistics table: a "dB" label column and one integer count column
        /// per OBA band, with rows for the bins that hold data in any band. Returns null when there
        /// is no spectral Ln table or no bands.
        /// </summary>
        private DataTable BuildSpectralLnDataTable(SlmRecord rec) {
            DataTable dataTable = new DataTable();
            string s = string.Empty;

            // Create the columns
            if (null == rec.SpectralLns || 0 == rec.NumOBA) {
                return null;
            }

            int begin = 0;
            int end = 0;
            int minBegin = SlmConstants.NumStatBins;
            int maxEnd = 0;
            int rows = 0;
            // The row range is the union over all bands: the lowest begin and the highest end from
            // GetTableLimits. For bands spanning bins 4 to 6 and 5 to 9, minBegin is 4 and maxEnd
            // is 9.
            for (int n = 0; n < rec.NumOBA; n++) {
                begin = 0;
                end = 0;
                GetTableLimits(rec.SpectralLns, n, ref begin, ref end);
                maxEnd = end > maxEnd ? end : maxEnd;
                minBegin = begin < minBegin ? begin : minBegin;
            }

            // rows is used here only to reject a negative span.
            rows = maxEnd - minBegin + 1;
            if (rows < 0) {
                return null;
            }
            if (minBegin > 1) {
                rows++;
            }
            if (maxEnd < SlmConstants.NumStatBins - 1) {
                rows++;
            }

            // First add the title for the row, i.e. "dB"
            s = "dB";
            dataTable.Columns.Add(s, typeof(string));

            // Add columns for the various OBA bands
            foreach (string el in rec.GetObaFrequencyLabels(rec.NumOBA, LabelFormat.LONG_UNITS, true)) {
                s = el;
                dataTable.Columns.Add(s, typeof(int));
            }

            // Add the statistics rows
            DataRow row = null;
            int col = 0;
            int loopEnd = 0;
            // Bin 1 is always the "Under" row; when minBegin is 1, loopEnd starts at 1 so numeric
            // rows begin at bin 2. Once n reaches minBegin + loopEnd, each numeric row increments
            // loopEnd, so val equals n and the label is the bin divided by 10 to one decimal. With
            // minBegin 4 and maxEnd 6 the rows are Under (bin 1), 0.4, 0.5, 0.6 and Over; bins 0,
            // 2 and 3 give none.
            if (1 == minBegin) {
                loopEnd = 1;
            }
            for (int n = 1; n < SlmConstants.NumStatBins; n++) {
                row = null;
                col = 0;
                if (1 == n) {
                    row = dataTable.NewRow();
                    s = "Under";
                    row[col++] = s;
                    col = AddObaSpectralLns(rec, row, col, n);
                }
                else if (n >= minBegin + loopEnd && n <= maxEnd) {
                    row = dataTable.NewRow();
                    int val = minBegin + loopEnd;
                    float f = (float)val / 10;
                    s = string.Format(CultureInfo.InvariantCulture, "{0:F1}", f);
                    row[col++] = s;
                    col = AddObaSpectralLns(rec, row, col, val);
                    loopEnd++;
                }
                else if (n == SlmConstants.NumStatBins - 1) {
                    row = dataTable.NewRow();
                    s = "Over";
                    row[col++] = s;
                    col = AddObaSpectralLns(rec, row, col, n);
                }

                if (null != row) {
                    dataTable.Rows.Add(row);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Copies the count of the given bin for every band into consecutive row cells from col and
        /// returns the next free column.
        /// </summary>
        private int AddObaSpectralLns(SlmRecord rec, DataRow row, int col, int bin) {
            for (int n = 0; n < rec.NumOBA; n++) {
                row[col++] = rec.SpectralLns[n, bin];
            }
            return col;
        }

        // Update the histogram limits for the data for this column
        protected void GetTableLimits(int[,] lnTable, int ndx, ref int begin, ref int end) {
            // Scans one band's column of a [band, bin] table. begin becomes the first non-empty
            // bin from 1 upward, stepped back one when it is above 1; end becomes the last
            // non-empty bin at or above begin. Counts in bins 5 to 9 give begin 4 and end 9. If
            // bins 1 onward are all empty, begin keeps the caller's value. Length counts all
            // elements, so tables of two or fewer elements are not scanned.
            int n = 0;

            if (lnTable.Length > 2) {
                for (n = 1; n < SlmConstants.NumStatBins; n++) {
                    if (lnTable[ndx, n] != 0) {
                        begin = n;
                        break;
                    }
                }
                // capture a zero count under bin near each column
                if (begin > 1) {
                    begin--;
                }

                for (n = SlmConstants.NumStatBins - 1; n >= begin; n--) {
                    if (lnTable[ndx, n] != 0) {
                        end = n;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the measurement-history statistics table. Column names come from the first
        /// interval, so rec.Intervals needs at least one entry, and its band count is used for
        /// every interval. Columns are the measurement number, the Ln percentile and one float per
        /// band. The band type for the under-range formats is third octave when that count equals
        /// ThirdOctaveBins, otherwise full octave.
        /// </summary>
        private DataTable BuildMHSpectralLnDataTable(SlmRecord rec) {
            DataTable dataTable = new DataTable();
            string s = string.Empty;
            IntervalInfo interval = rec.Intervals[0];      // Used for generating headers, all headers are the same
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();

            // Create the columns
            s = "Measurement";
            dataTable.Columns.Add(s, typeof(int));
            s = "Ln";
            dataTable.Columns.Add(s, typeof(float));

            // Add columns for the various OBA bands
            string[] obacolnames = rec.GetObaFrequencyLabels(interval.NumOba, LabelFormat.LONG_UNITS, true);
            ObaBandwidth band = (SlmConstants.ThirdOctaveBins == interval.NumOba) ? ObaBandwidth.THIRD_OCT : ObaBandwidth.FULL_OCT;
            for (int n = 0; n < obacolnames.Length; n++) {
                s = obacolnames[n];
                dataTable.Columns.Add(s, typeof(float));
                AddObaConditionalFormat(band, dataTable.Columns.Count, n, FormatType.Decimal);
            }

            // Write the data
            for (int n = 0; n < rec.Intervals.Count; n++) {
                interval = rec.Intervals[n];
                for (int m = 0; m < SlmConstants.NumLns; m++) {
                    DataRow row = dataTable.NewRow();
                    int col = 0;
                    if (m == 0) {
                        // Measure col
                        row[col] = n + 1;
                    }
                    col++;

                    // Ln col
                    float val = rec.LnValues[m];
                    row[col++] = val;

                    for (int nn = 0; nn < interval.NumOba; nn++) {
                        val = interval.SpectralLn[m, nn];
                        // Missing data in ObaLn SPL is displayed as the invalid value floor
                        val = val < SlmConstants.InvalidVal ? SlmConstants.InvalidVal : val;

                        row[col++] = val;
                    }
                    dataTable.Rows.Add(row);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Creates an empty .xlsx at the given path, or at a temporary path when none is given. It
        /// replaces the stylesheet with the XML from the Resources folder beside the executing
        /// assembly: HvmSpreadsheetStyles.xml when hvm is true, otherwise SpreadsheetStyles.xml.
        /// The document is closed in the finally block and the path is returned; an empty string is
        /// returned if no document was created.
        /// </summary>
        public string CreateEmptySpreadsheetWithCustomStyles(string filePathAndName = "", bool hvm = false) {
            SpreadsheetDocument myWorkbook = null;
            if (string.IsNullOrEmpty(filePathAndName)) {
                filePathAndName = SlmCore.GetTempFileName(".xlsx");
            }

            try {
                myWorkbook = CreateWorkbook(filePathAndName);
                if (myWorkbook == null) return string.Empty;

                var resourceLocation = string.Empty;
                if (hvm) {
                    resourceLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "HvmSpreadsheetStyles.xml");
                }
                else {
                    resourceLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "SpreadsheetStyles.xml");
                }
                using (var r = new StreamReader(resourceLocation)) {
                    var stylesdata = r.ReadToEnd();
                    // Setting InnerXml replaces the stylesheet's content with the file text, which
                    // is then saved into the styles part.
                    myWorkbook.WorkbookPart.WorkbookStylesPart.Stylesheet.InnerXml = stylesdata;
                    myWorkbook.WorkbookPart.WorkbookStylesPart.Stylesheet.Save();
                }

            } catch (Exception) {
                throw;
            } finally {
                myWorkbook.Close();
            }

            return filePathAndName;
        }
        
        /// <summary>
        /// Creates a spreadsheet package at fileName with a workbook, a shared string table, an
        /// empty sheet list and an empty stylesheet, saving each part explicitly. The returned
        /// document is still open, and the caller must close it, as
        /// CreateEmptySpreadsheetWithCustomStyles does. This static overload takes only a file name
        /// and is separate from the abstract CreateWorkbook.
        /// </summary>
        public static SpreadsheetDocument CreateWorkbook(string fileName) {
            SpreadsheetDocument myWorkbook = null;
            try {
                // Create a spreadsheet document by supplying the filepath, with AutoSave off.
                myWorkbook = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook, false);

                // Add a WorkbookPart to the document.
                myWorkbook.AddWorkbookPart();
                myWorkbook.WorkbookPart.Workbook = new Workbook();
                myWorkbook.WorkbookPart.Workbook.Save();

                // Add a SharedStringTablePart
                SharedStringTablePart shareStringPart = myWorkbook.WorkbookPart.AddNewPart<SharedStringTablePart>();
                shareStringPart.SharedStringTable = new SharedStringTable();
                shareStringPart.SharedStringTable.Save();

                myWorkbook.WorkbookPart.Workbook.Sheets = new Sheets();
                myWorkbook.WorkbookPart.Workbook.Save();

                WorkbookStylesPart workbookStylesPart = myWorkbook.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                workbookStylesPart.Stylesheet = new Stylesheet();
                workbookStylesPart.Stylesheet.Save();
                
            } catch (Exception) {
                throw;
            }

            return myWorkbook;
        }

        /// <summary>
        /// Shortcut that registers an entry using the RMS under-range limit.
        /// </summary>
        protected void AddBroadbandConditionalFormat(SlmRecord rec, int col, int ndx, FormatType fmt = FormatType.Decimal) {
            AddBroadbandConditionalFormat(rec, col, ndx, true, fmt);
        }

        /// <summary>
        /// Adds one single-column entry to BroadbandUnderRangeFormat, using the RMS or peak
        /// under-range limit of weighting ndx as its value. The list is not cleared here, so
        /// entries build up until a caller clears it. ndx must be below SlmConstants.NumWeights.
        /// </summary>
        protected void AddBroadbandConditionalFormat(SlmRecord rec, int col, int ndx, bool isRms, FormatType fmt = FormatType.Decimal) {
            LDConditionalFormat condFormat = new LDConditionalFormat {
                ColFirst = col,
                ColLast = col,
                ValOne = isRms ? BroadbandUnderRangeRms[ndx] : BroadbandUnderRangePeak[ndx],
                fmtId = fmt
            };
            BroadbandUnderRangeFormat.Add(condFormat);
        }

        /// <summary>
        /// Adds one single-column entry with that band's under-range limit to the matching OBA
        /// list; any band other than full or third octave adds nothing. ndx must be within that
        /// band's array.
        /// </summary>
        protected void AddObaConditionalFormat(ObaBandwidth band, int col, int ndx, FormatType fmt = FormatType.Decimal) {
            LDConditionalFormat condFormat = new LDConditionalFormat {
                ColFirst = col,
                ColLast = col,
                fmtId = fmt
            };

            switch (band) {
            case ObaBandwidth.FULL_OCT:
                condFormat.ValOne = ObaUnderRangeFullOctave[ndx];
                ObaFullUnderRangeFormat.Add(condFormat);
                break;
            case ObaBandwidth.THIRD_OCT:
                condFormat.ValOne = ObaUnderRangeThirdOctave[ndx];
                ObaThirdUnderRangeFormat.Add(condFormat);
                break;
            }
        }

        /// <summary>
        /// Converts the record's under-range limits and noise floors with SlmConvert.VsqTodB into
        /// this instance's arrays, for every weighting and octave band. It must run before any
        /// writer that reads them, or those arrays still hold zeros. The record's arrays must be at
        /// least as long as these loops.
        /// </summary>
        protected void InitUnderRangeArrays(SlmRecord rec) {
            // Init the under range data
            for (int n = 0; n < SlmConstants.NumWeights; n++) {
                BroadbandUnderRangePeak[n] = SlmConvert.VsqTodB(rec.NFUnderRangeLimitsPeak[n]);
                BroadbandUnderRangeRms[n] = SlmConvert.VsqTodB(rec.NFUnderRangeLimitsRms[n]);
                BroadbandNoiseFloor[n] = SlmConvert.VsqTodB(rec.NFUnderNoiseFloor[n]);
            }

            for (int n = 0; n < SlmConstants.FullOctaveBins; n++) {
                ObaUnderRangeFullOctave[n] = SlmConvert.VsqTodB(rec.UnderRangeLimitsOctave[n]);
                NoiseFloorFullOctave[n] = SlmConvert.VsqTodB(rec.NoiseFloorOctave[n]);
            }

            for (int n = 0; n < SlmConstants.ThirdOctaveBins; n++) {
                ObaUnderRangeThirdOctave[n] = SlmConvert.VsqTodB(rec.UnderRangeLimitsThirdOctave[n]);
                NoiseFloorThirdOctave[n] = SlmConvert.VsqTodB(rec.NoiseFloorThirdOctave[n]);
            }
        }

        /// <summary>
        /// Fits every used column's width to the contents of rows 1 through the used row count. Any
        /// exception raised while doing so is swallowed, and the widths stay as they were.
        /// </summary>
        public void AdjustColumnWidths(IXLWorksheet ws) {
            var rng = ws.RangeUsed();
            try {
                ws.Columns(1, rng.ColumnCount()).AdjustToContents(1, rng.RowCount());
            }
            catch {
                // ignored
            }
        }

        /// <summary>
        /// Keeps values whose magnitude is below 1000 and turns anything else into
        /// SlmConstants.InvalidVal: 23.5 and -40 pass, 1013.2 does not. NaN fails the comparison
        /// and also becomes InvalidVal.
        /// </summary>
        protected float ValidateWeatherValue(float val) {
            float result = SlmConstants.InvalidVal;
            if (Math.Abs(val) < 1000.0) {
                result = val;
            }
            return result;
        }

        /// <summary>
        /// Reopens a saved file and, on each worksheet whose first sheet view has a frozen or
        /// frozen-split pane, makes the bottom-left pane active. The workbook is saved and the
        /// document closed inside the try. Any exception, such as one from a sheet without a
        /// SheetViews element, is caught there, and the remaining sheets are not visited.
        /// </summary>
        protected void SetPaneForSheetsWithFrozenRows(string fileName) {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, true)) {
                try {
                    WorkbookPart wbPart = document.WorkbookPart;
                    foreach (var worksheetPart in wbPart.WorksheetParts) {
                        var worksheetPane =
                            worksheetPart.Worksheet
                                .GetFirstChild<SheetViews>()
                                .GetFirstChild<SheetView>();

                        if (null != worksheetPane.Pane) {
                            if (PaneStateValues.Frozen == worksheetPane.Pane.State ||
                                PaneStateValues.FrozenSplit == worksheetPane.Pane.State) {
                                worksheetPane.Pane.ActivePane = PaneValues.BottomLeft;
                            }
                        }
                    }
                    wbPart.Workbook.Save();
                    document.Close();
                } catch (Exception e) {
                    string.Format("Exception occurred in SetPaneForSheetsWithFrozenRows().  Exc: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Returns the sensitivity units with a leading space: " pC/(m/s²)" for SensorType.CHARGE
        /// and " mV/(m/s²)" for any other sensor type.
        /// </summary>
        public string GetSensitivityUnits(HvmRecord rec) {
            string str = string.Empty;
            if (SensorType.CHARGE == rec.Accelerometer) {
                str = " pC/(m/s²)";
            }
            else {
                str = " mV/(m/s²)";

            }

            return str;
        }

        /// <summary>
        /// Maps BW20, BW40 and BW60 to "20", "40" and "60"; any other value gives "0".
        /// </summary>
        public string GetGain(AxisGain gain) {
            string str = string.Empty;
            switch (gain) {
            case AxisGain.BW20:
                str = "20";
                break;
            case AxisGain.BW40:
                str = "40";
                break;
            case AxisGain.BW60:
                str = "60";
                break;
            default:
                str = "0";
                break;
            }

            return str;
        }

        /// <summary>
        /// Event data carrying one integer progress value.
        /// </summary>
        public class ProgressBarValue : EventArgs {
            int _progressValue;

            public int ProgressValue {
                get { return _progressValue; }
                set { _progressValue = value; }
            }
        }
    }
}
