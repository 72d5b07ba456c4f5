/*
 * Builds the time history and measurement history exports of a sound level meter record into Excel
 * workbooks. CreateTimeHistoryExport runs first: it lays out the time history DataTable, adds one
 * worksheet per block of up to MaxExcelRows records holding only the header row, and attaches
 * conditional formats sized to that block. WriteTimeHistoryViaSax then opens a file that holds
 * those sheets and streams the data rows into them chunk by chunk, reusing the same DataTable
 * columns and the shared GustVals and AwdVals lists. BuildMeasurementHistoryDataTable lays out the
 * measurement history columns and stores 1-based column numbers in shared fields that the
 * formatting code reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using ClosedXML.Excel;

namespace BrireTo.SelmeVex.TalmeDex {
    public sealed partial class SlmExportXlsx : BaseExportXlsx, ISlmExport {
        #region Export Time History
        /// <summary>
        /// Creates sheets whose only row is the header, and returns dt so the row writer can fill
        /// it with the same columns. WriteTimeHistoryViaSax looks these sheets up by the names
        /// built here, so both methods must name them the same way.
        /// </summary>
        public void CreateTimeHistoryExport(SlmRecord rec, XLWorkbook wb, out DataTable dt) {
            // The format lists, overload rows, gust and AWD values and date-time columns are
            // shared fields. Clearing them keeps entries from an earlier export out of this
            // workbook. They are read below only after BuildTimeHistoryDataTable has run.
            BroadbandUnderRangeFormat.Clear();
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            OverloadRows.Clear();
            GustVals.Clear();
            AwdVals.Clear();
            DateTimeColumns.Clear();
            IList<string[]> sheet = new List<string[]>();
            IList<stTHItemInfo_t> spectraList = TimeHistoryOptions.BuildTHItemInfoList(rec, true);
            int gust_col = 0;
            int awd_col = 0;
            // Items with ids 42 through 49 decide whether the OBA overload rule is added further
            // down, and any one of them is enough.
            var spectra = spectraList.Where(x => (int)x.id >= 42 && (int)x.id <= 49);
            ShowTimeHistoryObaOverloadColumn = spectra == null ? false : spectra.Count<stTHItemInfo_t>() > 0;

            // gust_col and awd_col are filled by the table builder through ref and then copied
            // into the shared GustCol and AwdCol fields.
            dt = BuildTimeHistoryDataTable(rec, spectraList, ref gust_col, ref awd_col);
            GustCol = gust_col;
            AwdCol = awd_col;

            int maxRows = SlmConstants.MaxExcelRows;
            int recs = rec.THMngr.NumTHRecords;
            // The sheet count is the record count divided by the per-sheet row limit, rounded up.
            // With 2,500 records and a limit of 1,000, parts is 3 and the sheets get 1,000, 1,000
            // and 500 rows.
            int parts = (int)Math.Ceiling((double)recs / (double)maxRows);
            for (int i = 0; i < parts; i++) {
                // nn is this sheet's row count: a full block, or whatever remains for the last
                // sheet.
                int nn = recs < maxRows ? recs : maxRows;
                recs -= nn;
                string name = string.Empty;
                // A single sheet gets no number. WriteTimeHistoryViaSax builds the names the same
                // way to find these sheets again.
                if (parts > 1) {
                    name = string.Format("Time History {0}", i + 1);
                }
                else {
                    name = "Time History";
                }
                sheet.Clear();
                var ws = wb.Worksheets.Add(name);
                // Only the header row is inserted. sheet is cleared for each part so it holds just
                // this one row, and the data rows are written later by streaming.
                sheet.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
                var rgn = ws.Cell(1, 1).InsertData(sheet);
                ws.Columns().AdjustToContents(1, 1);
                int row = 2;
                int col = 5;
                // Data starts in row 2 under the header, so a sheet of nn records ends at row nn +
                // 1. Every format range below stops at that row.
                int last_row = nn + 1;
                int last_col = rgn.LastColumn().ColumnNumber();
                // The relative $B2 reference moves down with each row of the range, so each cell
                // in column B is tested against its own row.
                string notLen = "=LEN($B2)>0";
                ws.Range(row, 2, last_row, 2).AddConditionalFormat().WhenIsTrue(notLen).Fill.SetBackgroundColor(XLColor.AliceBlue).Border.SetOutsideBorder(XLBorderStyleValues.Hair).Border.SetOutsideBorderColor(XLColor.LightGray);
                // Invalid
                ws.Range(row, col, last_row, last_col).AddConditionalFormat().WhenEqualOrLessThan(SlmConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);
                // Each entry gives a 1-based column span and a threshold ValOne, and cells from
                // -99 up to that threshold get a gray fill. col and last_col are overwritten here,
                // which is why the overload block below resets them.
                foreach (LDConditionalFormat cf in BroadbandUnderRangeFormat) {
                    col = cf.ColFirst;
                    last_col = cf.ColLast;
                    ws.Range(row, col, last_row, last_col).AddConditionalFormat().WhenBetween(-99.0, cf.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                    // Float1 spans keep their current number format. Any other format id puts an
                    // explicit Excel format string on the span.
                    if (FormatType.Float1 != cf.fmtId) {
                        ws.Range(row, col, last_row, last_col).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(cf.fmtId, false);
                    }
                }
                // Full-octave and third-octave spans get the same gray fill but keep their number
                // format.
                foreach (LDConditionalFormat cf in ObaFullUnderRangeFormat) {
                    col = cf.ColFirst;
                    last_col = cf.ColLast;
                    ws.Range(row, col, last_row, last_col).AddConditionalFormat().WhenBetween(-99.0, cf.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                }
                foreach (LDConditionalFormat cf in ObaThirdUnderRangeFormat) {
                    col = cf.ColFirst;
                    last_col = cf.ColLast;
                    ws.Range(row, col, last_row, last_col).AddConditionalFormat().WhenBetween(-99.0, cf.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                }
                // Overload
                row = 2;
                col = 1;
                // GetColumnAlpha turns the overload column number into a letter. The formula
                // compares that column's cell in the same row with "Yes", because the row-2
                // reference is relative and shifts down the range.
                string overload_check = string.Format("={0}2 = \"Yes\"", LDConvert.GetColumnAlpha(OverloadColumn));
                // The rule only covers column A, so an overloaded record shows up as its
                // record-number cell turning dark red with white text.
                ws.Range(row, col, last_row, col).AddConditionalFormat().WhenIsTrue(overload_check).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Integer, false);

                // The OBA rule is a second rule on the same column A range. It is added only when
                // an item with id 42 to 49 was found.
                if (ShowTimeHistoryObaOverloadColumn) {
                    overload_check = string.Format("={0}2 = \"Yes\"", LDConvert.GetColumnAlpha(ObaOverloadColumn));
                    ws.Range(row, col, last_row, col).AddConditionalFormat().WhenIsTrue(overload_check).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Integer, false);
                }
                // Header row styling comes first, then the column width pass. Columns 3 and 4 are
                // set to fixed widths after AdjustColumnWidths, so these values win over the
                // adjusted ones.
                ws.Row(1).Style.NumberFormat.Format = "General";
                ws.Row(1).Style.Font.Bold = true;
                ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.SheetView.FreezeRows(1);
                AdjustColumnWidths(ws);
                ws.Column(3).Width = 12;
                ws.Column(4).Width = 10;
            }
        }

        #region Experimental
        /// <summary>
        /// Streams the time history rows into the sheets CreateTimeHistoryExport created in an
        /// existing file. For each sheet it copies the old worksheet part element by element into a
        /// new part, inserting the data rows after the header. It then points the workbook's Sheet
        /// entry at the new part and deletes the old one. dt must carry the column layout built for
        /// this record, because its rows are replaced chunk by chunk.
        /// </summary>
        public void WriteTimeHistoryViaSax(SlmRecord rec, DataTable dt, string filename) {
            try {
                IList<stTHItemInfo_t> spectraList = TimeHistoryOptions.BuildTHItemInfoList(rec, true);
                string culture = string.Empty;
                // When localized, the current language code is saved and the default culture is
                // switched to English while writing. The saved culture is restored after all
                // parts.
                if (IsLocalized) {
                    culture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                    SlmCore.SetDefaultCulture(new CultureInfo("en"));
                }
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(filename, true)) {
                    int maxRowCount = SlmConstants.MaxExcelRows;
                    int recs = rec.THMngr.NumTHRecords;
                    int parts = (int)Math.Ceiling((double)recs / (double)maxRowCount);
                    int t = 0;
                    // StartTime is a shared field, set from the record's start seconds counted
                    // from Epoch before any row is built.
                    StartTime = SlmConstants.Epoch.AddSeconds(rec.StartTime);
                    for (int part = 0; part < parts; part++) {
                        int nn = recs < maxRowCount ? recs : maxRowCount;
                        // offset is the index of this sheet's first record. t is not reset between
                        // parts, so it already equals offset when a new part starts.
                        int offset = part == 0 ? 0 : maxRowCount * part;
                        recs -= nn;
                        // batches is nn divided by ChunkSize, rounded up. With nn 25,000 and
                        // ChunkSize 10,000 the division gives 2, the remainder adds 1, and batches
                        // is 3.
                        int batches = Convert.ToInt32(nn / SlmConstants.ChunkSize);
                        if (nn % SlmConstants.ChunkSize > 0) { batches++; }
                        int col = 0;
                        // historyCount is passed by ref to the row builders. It carries over
                        // between rows and chunks of this sheet and restarts at zero for each
                        // sheet.
                        float historyCount = 0;
                        string name = string.Empty;
                        if (parts > 1) {
                            name = string.Format("Time History {0}", part + 1);
                        }
                        else {
                            name = "Time History";
                        }
                        WorkbookPart wbPart = document.WorkbookPart;
                        // Finds the header-only sheet by the name CreateTimeHistoryExport gave it.
                        // A new empty part receives the rewritten content.
                        WorksheetPart thWsPart = GetWorksheetPart(wbPart, name);
                        WorksheetPart newWorksheetPart = wbPart.AddNewPart<WorksheetPart>();
                        // Both relationship ids are taken before copying, so the Sheet entry can
                        // be switched to the new part afterwards.
                        string originalSheetId = wbPart.GetIdOfPart(thWsPart);
                        string newRelationshipId = wbPart.GetIdOfPart(newWorksheetPart);
                        // The reader walks the old part's XML forward and the writer emits the new
                        // part as it goes, so the sheet is rebuilt without loading it as a whole.
                        OpenXmlReader thReader = OpenXmlReader.Create(thWsPart);
                        OpenXmlWriter thWriter = OpenXmlWriter.Create(newWorksheetPart);
                        while (thReader.Read()) {
                            // Find the sheetData element
                            if (thReader.ElementType == typeof(SheetData)) {
                                // The old SheetData end tag is skipped because the new SheetData
                                // is closed right after the data rows. This holds only while the
                                // old sheet data contains nothing but the header row, as
                                // CreateTimeHistoryExport leaves it.
                                if (thReader.IsEndElement) {
                                    continue;
                                }
                                // Write your sheetdata element.
                                thWriter.WriteStartElement(new SheetData());
                                // Read the next child element, this is the first row.
                                thReader.Read();
                                // Copies the header row. The Read above moved onto the Row start
                                // tag, and this loop copies the row and its cells until the reader
                                // sits on the Row end tag, which the loop itself does not write.
                                do {
                                    // Copy the header row.
                                    if (thReader.IsStartElement) {
                                        thWriter.WriteStartElement(thReader);
                                        // Write the elements that are Leaf Text.
                                        if (thReader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement))) {
                                            // The text of leaf text elements, such as cell values,
                                            // is written separately after their start tag.
                                            thWriter.WriteString(thReader.GetText());
                                        }
                                    }
                                    else if (thReader.IsEndElement) {
                                        thWriter.WriteEndElement();
                                    }
                                    thReader.Read();
                                } while (!(thReader.ElementType == typeof(Row) && thReader.IsEndElement));

                                // Write the end element for the header row.
                                thWriter.WriteEndElement();
                                // Write your new cells.
                                for (int i = 0; i < batches; i++) {
                                    // Reset the Rows in the DataTable.
                                    dt.Rows.Clear();
                                    // Each chunk starts from an empty table and empty gust and AWD
                                    // lists, so WriteRowsBySAX sees only this chunk's rows. The
                                    // forced collections release the previous chunk before the
                                    // next one is built.
                                    GustVals.Clear();
                                    AwdVals.Clear();
                                    System.GC.Collect();
                                    System.GC.WaitForPendingFinalizers();
                                    System.GC.Collect();
                                    
                                    // Fills at most ChunkSize rows and stops at the last record of
                                    // this sheet. t advances with each row and keeps its value for
                                    // the next chunk and part.
                                    for (int batchRowCount = 0; t < nn + offset && batchRowCount < SlmConstants.ChunkSize; t++, batchRowCount++) {
                                        TimeHistoryRecord thr = rec.THMngr.THRecs[t];
                                        DataRow drow = dt.NewRow();
                                        col = 0;
                                        // The first column is the 1-based record number across all
                                        // sheets, so the first row of a second sheet holds
                                        // MaxExcelRows + 1.
                                        drow[col++] = t + 1;
                                        // Records with the top flag bit set are session logs and
                                        // use their own row builder. They have no gust or AWD
                                        // value, so empty strings are added to those lists in
                                        // their place.
                                        if ((thr.Flag & 0x80000000) > 0) { // If this is a session log...
                                            BuildTimeHistorySessionLog(rec, thr, drow, ref col, ref historyCount);
                                            GustVals.Add(string.Empty);
                                            AwdVals.Add(string.Empty);
                                        }
                                        else {
                                            BuildTimeHistoryDataRecord(rec, thr, spectraList, drow, ref col, ref historyCount, GustVals, AwdVals);
                                        }
                                        dt.Rows.Add(drow);
                                    }
                                    // This is the sheet row of the chunk's first row. Row 1 is the
                                    // header, so chunk 0 starts at row 2, and chunk 2 with
                                    // ChunkSize 10,000 starts at row 20,002. It restarts for each
                                    // sheet because i does.
                                    int rowId = 2 + (i * SlmConstants.ChunkSize);
                                    Console.WriteLine(string.Format("Calling TimeHistory WriteRowsBySAX(): {0}", SpreadsheetName));
                                    WriteRowsBySAX(thWriter, dt, rowId, ExportType.TimeHistory);
                                }
                                // Closes the new SheetData once all chunks are written.
                                thWriter.WriteEndElement();
                            }
                            else {
                                // Copy everything outside the sheetData element.
                                if (thReader.IsStartElement) {
                                    // Outside SheetData every element is copied unchanged, which
                                    // keeps the frozen pane, widths and conditional formats set by
                                    // CreateTimeHistoryExport.
                                    thWriter.WriteStartElement(thReader);
                                    // Write the elements that are Leaf Text.
                                    if (thReader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement))) {
                                        thWriter.WriteString(thReader.GetText());
                                    }
                                }
                                else if (thReader.IsEndElement) {
                                    thWriter.WriteEndElement();
                                }
                            }
                        }
                        // Both streams are closed before the Sheet entry is switched and the old
                        // part deleted, so the new part is complete when it replaces the old one.
                        thReader.Close();
                        thWriter.Close();
                        // Get the sheet that refers to the original part
                        var sheet = wbPart.Workbook.Descendants<Sheet>().Where(s => s.Id.Value.Equals(originalSheetId)).First();
                        // Set the new sheet id.
                        sheet.Id.Value = newRelationshipId;
                        // Delete the original worksheet part.
                        wbPart.DeletePart(thWsPart);
                    }
                    // The saved culture is restored only after every part has been written.
                    if (IsLocalized) {
                        SlmCore.SetDefaultCulture(new CultureInfo(culture));
                    }
                }
                Console.WriteLine(string.Format("End of WriteTimeHistoryViaSax(): {0}", SpreadsheetName));
            }
            catch (Exception) {
                throw;
            }
        }
        #endregion
        #endregion // Export Time History

        // Build MeasurementHistory DataTable
        public DataTable BuildMeasurementHistoryDataTable(SlmRecord rec) {
            // Column order here is the export's column order. NoDecimalFormatColumn,
            // OverloadColumn and ObaOverloadColumn store dt.Columns.Count right after an Add,
            // which is the 1-based number of that column, so Record # is column 1.
            DataTable dt = new DataTable();
            string name = "";

            // Record #
            name = "Record #";
            dt.Columns.Add(name, typeof(int));
            NoDecimalFormatColumn.Add(dt.Columns.Count);

            // GPS Coordinates
            if ((rec.PurOptions & (uint)OptionByte1.GpsOption) > 0 && rec.GPSControl != 0) {
                // Location columns appear only when the GPS option bit is set and GPSControl is
                // nonzero. When they do, every later column number shifts by three.
                name = "Latitude"; dt.Columns.Add(name, typeof(string));
                name = "Longitude"; dt.Columns.Add(name, typeof(string));
                name = "Elevation"; dt.Columns.Add(name, typeof(string));
            }
            // Date
            name = "Date"; dt.Columns.Add(name, typeof(DateTime));
            // Time
            name = "Time"; dt.Columns.Add(name, typeof(DateTime));
            // Run Duration
            name = "Run Duration"; dt.Columns.Add(name, typeof(TimeSpan));
            // Run Time
            name = "Run Time"; dt.Columns.Add(name, typeof(TimeSpan));
            // Pause
            name = "Pause"; dt.Columns.Add(name, typeof(TimeSpan));
            // Sound Record
            if (rec.MeasSnapShotEnable) {
                name = "Sound Record"; dt.Columns.Add(name, typeof(string));
            }
            int wtgIdx = (int)rec.RmsWeightIndex;
            // Linear integration passes -1 as the detector index to the name builder. The Lmin and
            // Lmax names below use DetectorIndex in every case.
            int detIdx = rec.Integration == IntegrationMethod.Linear ? -1 : (int)rec.DetectorIndex;
            // Lp
            name = SlmLegacy.MakeLWeightDetectorString(wtgIdx, detIdx, "eq");
            dt.Columns.Add(name, typeof(float));
            // AddBroadbandConditionalFormat receives the 1-based number of the column just added.
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
            // LpE
            name = SlmLegacy.MakeLWeightDetectorString(wtgIdx, detIdx, "E");
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
            // Lmin
            name = SlmLegacy.MakeLWeightDetectorString(wtgIdx, (int)rec.DetectorIndex, "min");
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
            name += " Time"; dt.Columns.Add(name, typeof(DateTime));
            // Lmax
            name = SlmLegacy.MakeLWeightDetectorString(wtgIdx, (int)rec.DetectorIndex, "max");
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
            name += " Time"; dt.Columns.Add(name, typeof(DateTime));
            // Lpk
            wtgIdx = (int)rec.PeakWeightIndex;
            // The peak column uses the peak weighting index and no detector.
            name = SlmLegacy.MakeLWeightDetectorString(wtgIdx, -1, "peak (max)");
            dt.Columns.Add(name, typeof(float));

            bool includeM = false;
            // This call uses the overload that takes includeM, here passed as false.
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, includeM, FormatType.Float1);
            name += " Time"; dt.Columns.Add(name, typeof(DateTime));
            // SPL Counts
            name = "SPL 1 Count"; dt.Columns.Add(name, typeof(int)); NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = "SPL 1 Duration"; dt.Columns.Add(name, typeof(float));
            name = "SPL 2 Count"; dt.Columns.Add(name, typeof(int)); NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = "SPL 2 Duration"; dt.Columns.Add(name, typeof(float));
            // Peak Counts
            name = "Peak 1 Count"; dt.Columns.Add(name, typeof(int)); NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = "Peak 1 Duration"; dt.Columns.Add(name, typeof(float));
            name = "Peak 2 Count"; dt.Columns.Add(name, typeof(int)); NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = "Peak 2 Duration"; dt.Columns.Add(name, typeof(float));
            name = "Peak 3 Count"; dt.Columns.Add(name, typeof(int)); NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = "Peak 3 Duration"; dt.Columns.Add(name, typeof(float));

            // TWA Dose Projected
            if ((rec.PurOptions & (uint)OptionByte1.AudioDose) > 0) {
                // One projected TWA column is added per dose channel, numbered from 0.
                for (int i = 0; i < SlmConstants.DoseChannels; i++) {
                    name = string.Format("TWA(Projected) {0}", i);
                    dt.Columns.Add(name, typeof(float));
                }
            }

            // Ln's
            var Ints = rec.Intervals[0];
            // Ln columns are skipped when the first interval entry is null. Otherwise each of the
            // NumLns percentages gets one column with its own broadband format.
            if (Ints != null) {
                bool includeLnf = rec.IsFrenchNf30Active();
                wtgIdx = (int)rec.RmsWeightIndex;
                detIdx = rec.Integration == IntegrationMethod.Linear ? -1 : (int)rec.DetectorIndex;
                string ln = string.Empty;
                for (int i = 0; i < SlmConstants.NumLns; i++) {
                    // With NF30 active the name is LNF plus the percentage. Otherwise the
                    // percentage is formatted with two decimals, so 10 becomes 10.00, and passed
                    // to the weighting and detector name builder.
                    if (includeLnf) {
                        name = string.Format("LNF {0:F2}", Ints.LnPercents[i]);
                        dt.Columns.Add(name, typeof(float));
                    }
                    else {
                        ln = string.Format("{0:F2}", Ints.LnPercents[i]);
                        name = SlmLegacy.MakeLWeightDetectorString(wtgIdx, (int)rec.DetectorIndex, ln);
                        dt.Columns.Add(name, typeof(float));
                    }
                    AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
                }
            }
            // LAFTM 5
            if (rec.TaktMetricEnable > 0) {
                name = "LAFTM5"; dt.Columns.Add(name, typeof(float));
            }
            // SEA
            name = "SEA"; dt.Columns.Add(name, typeof(float));
            // Leq
            detIdx = rec.Integration == IntegrationMethod.Linear ? -1 : (int)rec.DetectorIndex;
            // The A and B Leq columns use fixed weightings, whatever the record's RMS weighting
            // is.
            wtgIdx = (int)WeightingOption.Aweight;
            string eqa = SlmLegacy.MakeLWeightDetectorString(wtgIdx, detIdx, "eq");
            // DataTable rejects duplicate column names. The leading space keeps this name apart
            // from the Lp column above when the RMS weighting is A, and the two spaces used below
            // keep the next pair apart from both.
            name = " " + eqa; dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
            // Leq B
            wtgIdx = (int)WeightingOption.Bweight;
            string eqb = SlmLegacy.MakeLWeightDetectorString(wtgIdx, detIdx, "eq");
            name = " " + eqb; dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
            // Leq A - B
            name = string.Format("{0} - {1}", eqa, eqb); dt.Columns.Add(name, typeof(float));
            // Leq I
            wtgIdx = (int)rec.RmsWeightIndex;
            string neqa = SlmLegacy.MakeLWeightDetectorString(wtgIdx, -1, "Ieq");
            name = "  " + neqa; dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
            // Leq
            string neqw = SlmLegacy.MakeLWeightDetectorString(wtgIdx, -1, "eq");
            name = "  " + neqw; dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(rec, dt.Columns.Count, wtgIdx, FormatType.Float1);
            // Leq I - Leq
            name = string.Format("{0} - {1}", neqa, neqw); dt.Columns.Add(name, typeof(float));
            // Weather
            if ((rec.PurOptions & (uint)OptionByte1.Weather) > 0 &&
                (int)rec.WeatherOption > (int)WeatherEnable.Disable) {
                // Weather columns default to float. Only compass direction turns the gust
                // direction column into a string.
                Type weatherType = typeof(float);
                string weatherUnits = string.Empty;
                // Speed Units
                weatherUnits = rec.GetPreferredUnits(UnitType.SpeedUnits);
                name = "Avg Wind Speed (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                name = "Gust Speed (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                name = "Min Wind Speed (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                // One column is added per wind direction bin, named from every second entry of
                // WindDirs.
                for (int i = 0; i < SlmConstants.WindDirStatsBins; i++) {
                    name = SlmConstants.WindDirs[i * 2];
                    dt.Columns.Add(name, typeof(float));
                }
                switch (rec.WindDirection) {
                    case WindDirection.Compass: weatherUnits = "(Compass)"; weatherType = typeof(string); break;
                    case WindDirection.Angle: weatherUnits = "(% Percent)"; break;
                    case WindDirection.Mils: weatherUnits = "(V Volts)"; break;
                    default: weatherUnits = "(° Degrees)"; break;
                }
                name = "Gust Dir " + weatherUnits; dt.Columns.Add(name, weatherType);
                //TemperatureUnits
                weatherUnits = rec.GetPreferredUnits(UnitType.TemperatureUnits);
                name = "Avg Temp (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                name = "Max Temp (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                name = "Min Temp (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                // Humidity Units
                weatherUnits = rec.GetPreferredUnits(UnitType.HumidityUnits);
                name = "Avg Humidity (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                name = "Max Humidity (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                name = "Min Humidity (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));


                // Pressure, rain and hail columns exist only for this weather option, and the rain
                // and hail durations are labelled in seconds.
                if (rec.WeatherOption == WeatherEnable.ZendoUpgrade) {
                    // Pressure
                    weatherUnits = rec.GetPreferredUnits(UnitType.PressureUnits);
                    name = "Barometer Avg (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                    name = "Barometer High (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                    name = "Barometer Low (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                    // Rain
                    weatherUnits = rec.GetPreferredUnits(UnitType.RainUnits);
                    name = "Rain Accumulation (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                    weatherUnits = rec.GetPreferredUnits(UnitType.RainRateUnits);
                    name = "Rain Max Rate (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                    weatherUnits = "s";
                    name = "Rain Duration (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                    // Hail
                    weatherUnits = rec.GetPreferredUnits(UnitType.HailUnits);
                    name = "Hail Accumulation (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                    weatherUnits = rec.GetPreferredUnits(UnitType.HailRateUnits);
                    name = "Hail Max Rate (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                    weatherUnits = "s";
                    name = "Hail Duration (" + weatherUnits + ")"; dt.Columns.Add(name, typeof(float));
                }
            }
            // Overload Count
            name = "# Overloads"; dt.Columns.Add(name, typeof(int));
            // OverloadColumn keeps the 1-based number of # Overloads. The overload conditional
            // formats build their column letter from this shared field.
            OverloadColumn = dt.Columns.Count;
            NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = "Overloads Duration"; dt.Columns.Add(name, typeof(float));
            // OBAOverload Count
            if (((rec.PurOptions & (uint)OptionByte1.FullOctaveSpec) > 0 && rec.FullOctaveSpectra.bandWidth > 0)
                || ((rec.PurOptions & (uint)OptionByte1.ThirdOctaveSpec) > 0 && rec.ThirdOctaveSpectra.bandWidth > 0)) {
                // OBA overload columns are added only when a full-octave or third-octave spectrum
                // option is set with a nonzero bandwidth. Otherwise this method leaves
                // ObaOverloadColumn unchanged.
                name = "# OBA Overloads"; dt.Columns.Add(name, typeof(int));
                ObaOverloadColumn = dt.Columns.Count;
                NoDecimalFormatColumn.Add(dt.Columns.Count);
                name = "OBA Overloads Duration"; dt.Columns.Add(name, typeof(float));
            }
            return dt;
        }
    } // SlmExportXlsx class
} // BrireTo.SelmeVex.TalmeDex
