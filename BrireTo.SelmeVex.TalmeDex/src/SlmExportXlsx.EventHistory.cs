/*
 * Exports a recording's event list and per-event time-history samples to Excel workbooks.
 * CreateEventHistoryExport fills one "Event History" sheet through ClosedXML from a DataTable. It
 * then adds conditional and number formats from column lists that it clears first and reads only
 * after the rows are built. Time history is written in two passes: CreateEventTimeHistoryExport
 * adds only header rows, splitting the samples across "Event TH" sheets sized from
 * SlmConstants.MaxExcelRows and ChunkSize, and saves the file. WriteEventTimeHistoryViaSax then
 * reopens that file with the Open XML SDK and streams the data rows into each sheet a chunk at a
 * time. Both passes compute the sheet count and names from the same record, and the second pass
 * finds each sheet by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Globalization;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using ClosedXML.Excel;

namespace BrireTo.SelmeVex.TalmeDex
{
    public sealed partial class SlmExportXlsx : BaseExportXlsx , ISlmExport
    {
        #region ISlmExport Implementation

        /// <summary>
        /// Builds the "Event History" sheet in the given workbook, with headers in row 1 and one
        /// data row per non-null event from row 2. The number in the first cell is the event's
        /// 1-based position in rec.Events, so a null entry at index 3 leaves number 4 missing
        /// rather than renumbering the later events.
        /// </summary>
        public void CreateEventHistoryExport(SlmRecord rec, XLWorkbook wb)
        {
            //
            // Clear previous exports, if any exist.
            //
            BroadbandUnderRangeFormat.Clear();
            // These lists are fields of the class shared between exports, so without clearing
            // them, columns recorded by an earlier export would be formatted again on this sheet.
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            DateTimeColumns.Clear();
            NoDecimalFormatColumn.Clear();

            //
            //  Create an excel table
            //
            IXLWorksheet ws = wb.Worksheets.Add("Event History");
            IList<string[]> columns = new List<string[]>();

            // Sheet-wide defaults are set first; the column, row and range styles applied further
            // down override them for their own cells.
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;//default alignment
            ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.General);//set default number format 

            //
            // Build the data table.
            //
            DataTable dt = BuildEventHistoryDataTable(rec);
            for (int event_i = 0; event_i < rec.Events.Count; event_i++)
            {
                EventInfo info = rec.Events[event_i];
                if (info != null)
                {
                    DataRow dr = dt.NewRow();
                    // i is the next column to fill. BuildEventHistoryDataRecord receives it by ref
                    // and continues from column 1, right after the event number.
                    int i = 0;
                    dr[i++] = event_i + 1;//event number

                    //
                    // Build the data row.
                    //
                    BuildEventHistoryDataRecord(rec, info, dr, ref i);
                    dt.Rows.Add(dr);
                }
            }
            NoTableOutput = true;
            if(NoTableOutput)
            {
                // The header names go in as a single row of strings at A1 and the DataTable rows
                // from A2, as plain cells rather than as an Excel table object.
                columns.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
                ws.Cell(1, 1).InsertData(columns);
                ws.Cell(2, 1).InsertData(dt.AsEnumerable());
            }
            else
            {
                ws.Cell(1, 1).InsertTable(dt.AsEnumerable(), "EventsTable");
            }

            //
            // Set formatting.
            //
            int row = 2, col = 1;
            // lastrow comes from the used range after insertion, so 25 events give row 26; every
            // range rule below runs from row 2 to this row.
            int lastrow = ws.RangeUsed().LastRow().RowNumber();
            int lastcol = ws.RangeUsed().LastColumn().ColumnNumber();
            if (rec.EnableExceedAudioSnapshot)
            {
                //
                // High light project sound record column for external links
                //
                ws.Range(row, SoundRecordColumn, lastrow, SoundRecordColumn)
                    .Style.Font.SetFontColor(XLColor.FromArgb(255, 41, 70, 127))
                    .Font.SetUnderline(XLFontUnderlineValues.Single)
                    .Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            // The rule sits on column 1 but tests the overload column. Its relative row-2
            // reference shifts with each row of the range, so row 7's event number turns dark red
            // when row 7's overload cell reads "Yes".
            string formula = String.Format("={0}2 = \"Yes\"", LDConvert.GetColumnAlpha(OverloadColumn));
            ws.Range(row, col, lastrow, col).AddConditionalFormat().WhenIsTrue(formula).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Text);

            // The same red rule is added for the OBA overload column, so the event number is
            // marked when either overload cell reads "Yes".
            formula = String.Format("={0}2 = \"Yes\"", LDConvert.GetColumnAlpha(ObaOverloadColumn));
            ws.Range(row, col, lastrow, col).AddConditionalFormat().WhenIsTrue(formula).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Text);

            //
            // Process any under range columns.
            //
            foreach (LDConditionalFormat loop in BroadbandUnderRangeFormat)
            {
                // Each entry covers columns ColFirst through ColLast over all data rows, and cells
                // between -99 and ValOne are greyed. col and lastcol are overwritten here, which
                // is why col is set back to 1 before the fixed date columns further down.
                col = loop.ColFirst;
                lastcol = loop.ColLast;
                ws.Range(row, col, lastrow, lastcol).AddConditionalFormat().WhenBetween(-99, loop.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);

                //set number formatting 
                if (FormatType.General != loop.fmtId)
                {
                    // Only broadband entries carry a number format; a General fmtId leaves the
                    // sheet default in place.
                    ws.Range(row, col, lastrow, lastcol).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(loop.fmtId);
                }
            }

            //
            // Process any OBA under range columns.
            //
            foreach (LDConditionalFormat loop in ObaFullUnderRangeFormat)
            {
                // Unlike the broadband loop, OBA entries add only the grey rule and leave number
                // formats untouched.
                col = loop.ColFirst;
                lastcol = loop.ColLast;
                ws.Range(row, col, lastrow, lastcol).AddConditionalFormat().WhenBetween(-99, loop.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
            }

            //
            // Process any OBA 1/3 under range columns.
            //
            foreach (LDConditionalFormat loop in ObaThirdUnderRangeFormat)
            {
                col = loop.ColFirst;
                lastcol = loop.ColLast;
                ws.Range(row, col, lastrow, lastcol).AddConditionalFormat().WhenBetween(-99, loop.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
            }

            foreach (int col2dec in TwoDecimalFormatColumn)
            {
                ws.Range(row, col2dec, lastrow, col2dec).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.TwoDecimals);
            }

            foreach (int colDate in DateTimeColumns)
            {
                ws.Range(row, colDate, lastrow, colDate).Style.DateFormat.Format = PreferredTimeFormat;
            }

            foreach (int colNoDecimals in NoDecimalFormatColumn)
            {
                // These columns are set to text across the whole column, row 1 included; row 1 is
                // reset to General afterwards.
                ws.Column(colNoDecimals).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Text);
            }

            //
            // Set number and date formats on appropriate columns
            //
            col = 1;
            // Fixed columns after the event number: 2 holds the date and 3 the time. When
            // _eventTms is set, an extra text column follows, so the millisecond time lands in
            // column 5; without it, that time lands in column 4.
            ws.Column(++col).Style.DateFormat.Format = PreferredDateFormat;
            ws.Column(++col).Style.DateFormat.Format = PreferredTimeFormat;
            if (_eventTms)
            {
                ws.Column(++col).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Text);
            }
            ws.Column(++col).Style.DateFormat.Format = PreferredTimeFormatMs;

            //
            // Cosmetic
            //
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Text);
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Column(OverloadColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Column(ObaOverloadColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Header styles are applied after the column styles, so row 1 ends up bold, centred
            // and General even where a column was set to text or a date format.
            ws.Row(1).Style.Font.Bold = true;
            ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Row(1).Style.NumberFormat.Format = "General";

            //
            // Keep the headings row in view..
            //
            ws.SheetView.FreezeRows(1);

            // AdjustToContents(1, 3) sizes each column from rows 1 to 3 only, so the cost stays
            // the same however many events there are.
            ws.Columns().AdjustToContents(1, 3);
            
        }

        /// <summary>
        /// Builds a workbook holding only the header-row Event TH sheets, saves it to a new
        /// temporary .xlsx file and returns that path; the DataTable returned by the overload goes
        /// unused here.
        /// </summary>
        public String CreateEventTimeHistoryExport(SlmRecord rec)
        {
            String tempfile = SlmCore.GetTempFileName(".xlsx");

            XLWorkbook wb = new XLWorkbook(XLEventTracking.Disabled);
            System.Data.DataTable dtEvtTh = null;
            CreateEventTimeHistoryExport(rec, wb, out dtEvtTh);
            wb.SaveAs(tempfile);

            return tempfile;
        }

        /// <summary>
        /// Creates the header-only Event TH sheets and returns in dt an empty table whose columns
        /// match those headers. No sample rows are written here. WriteEventTimeHistoryViaSax clears
        /// and refills a table of this shape one chunk at a time and streams it into these sheets.
        /// </summary>
        public void CreateEventTimeHistoryExport(SlmRecord rec, XLWorkbook wb, out DataTable dt)
        {
            BroadbandUnderRangeFormat.Clear();
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            //
            // Create an excel table
            //
            IList<string[]> columns = new List<string[]>();

            int MaxRows = SlmConstants.MaxExcelRows;
            // MaxChunkRows rounds MaxRows down to a whole number of chunks: if MaxRows were
            // 1,000,000 and ChunkSize 30,000, it would be 990,000.
            int MaxChunkRows = (MaxRows / SlmConstants.ChunkSize) * SlmConstants.ChunkSize;
            int total_count = rec.GetEventTimeHistoryCount();
            int total_count_copy = total_count;
            // With a positive ChunkSize, MaxChunkRows is never above MaxRows, so the second
            // ceiling decides the sheet count. With the numbers above, 2,500,000 rows give
            // ceil(2.53) = 3 sheets, and zero rows give no sheet at all.
            int maxAutoChunkCount = (int)Math.Max(Math.Ceiling((double)total_count / (double)MaxRows), Math.Ceiling((double)total_count / (double)MaxChunkRows));
            //
            // Build the data table.
            //
            dt = BuildEventTimeHistoryDataTable(rec);
            for (int chunk = 0; chunk < maxAutoChunkCount; chunk++)
            {
                // A sheet takes all remaining rows if they are fewer than MaxRows, otherwise a
                // full MaxChunkRows; for 2,500,000 rows that is 990,000, then 990,000, then
                // 520,000.
                int row_count = (total_count_copy < MaxRows) ? total_count_copy : MaxChunkRows;
                total_count_copy -= row_count;
                String sheetname = String.Empty;
                // These names must match the ones WriteEventTimeHistoryViaSax computes, since that
                // method looks each sheet up by name.
                if (maxAutoChunkCount > 1)
                {
                    sheetname = String.Format("Event TH {0}", chunk + 1);
                }
                else
                {
                    sheetname = "Event TH";
                }
                IXLWorksheet ws = wb.Worksheets.Add(sheetname);
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;//default alignment
                ws.Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.General);//set default number format 
                ws.SheetView.FreezeRows(1);

                //
                // Populate Columns.
                //
                columns.Clear();
                columns.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
                // Only the header row is inserted at this point; range is used to find the last
                // header column.
                IXLRange range = ws.Cell(1, 1).InsertData(columns);

                //
                // Set formatting.
                //
                int col = 2;
                int firstrow = 4;
                // lastrow is the last row the sheet will hold once filled: a row_count of 520,000
                // gives row 520,001. The rules below therefore cover cells that are still empty
                // now.
                int lastrow = row_count + 1;

                int lastn = range.LastColumn().ColumnNumber();

                foreach (LDConditionalFormat loop in BroadbandUnderRangeFormat)
                {
                    // Range takes first row, first column, last row and last column, so col
                    // supplies data row 2 and firstrow carries ColFirst as the first column. Cells
                    // in columns ColFirst to ColLast with values between -99 and ValOne turn grey.
                    firstrow = loop.ColFirst;
                    lastn = loop.ColLast;
                    ws.Range(col, firstrow, lastrow, lastn).AddConditionalFormat().WhenBetween(-99, loop.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);

                    //set number formatting
                    if (FormatType.General != loop.fmtId)
                    {
                        ws.Range(col, firstrow, lastrow, lastn).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(loop.fmtId);
                    }
                }

                //
                // Process any OBA under range columns.
                //
                foreach (LDConditionalFormat loop in ObaFullUnderRangeFormat)
                {
                    // OBA entries get the same grey rule over the same rows, but no number format.
                    firstrow = loop.ColFirst;
                    lastn = loop.ColLast;
                    ws.Range(col, firstrow, lastrow, lastn).AddConditionalFormat().WhenBetween(-99, loop.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                }

                //
                // Process any OBA 1/3 under range columns.
                //
                foreach (LDConditionalFormat loop in ObaThirdUnderRangeFormat)
                {
                    firstrow = loop.ColFirst;
                    lastn = loop.ColLast;
                    ws.Range(col, firstrow, lastrow, lastn).AddConditionalFormat().WhenBetween(-99, loop.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                }

                //
                // Cosmetic
                //
                ws.Row(1).Style.Font.Bold = true;
                ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Row(1).Style.NumberFormat.Format = "General";
                // Widths are fitted to the header row only, and then the first three columns are
                // fixed. Those columns receive the event label, sample number and time that are
                // written later.
                ws.Columns().AdjustToContents(1, 1);
                ws.Column(1).Width = 8;
                ws.Column(2).Width = 8;
                ws.Column(3).Width = 10;
            }
        }
        /// <summary>
        /// Write Event Time History via sax parser
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <param name="filename">existing file</param>
        public void WriteEventTimeHistoryViaSax(SlmRecord rec, DataTable dt, String filename)
        {
            // Reopens a saved workbook and rebuilds each Event TH worksheet part through an
            // OpenXmlReader/OpenXmlWriter pair. Everything outside SheetData is copied. Inside it,
            // the header row is copied and the sample rows are generated and streamed in chunks of
            // at most ChunkSize rows. event_i, point_i and thTime persist across chunks and
            // sheets, so an event cut off at a chunk boundary resumes at its next sample.
            try
            {
                String saveCulture = String.Empty ;
                if(IsLocalized)
                {
                    // The current culture's two-letter name is kept and English is set while
                    // writing; the culture is restored from that name after the last sheet.
                    saveCulture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                    SlmCore.SetDefaultCulture(new CultureInfo("en")) ;
                }

                using (SpreadsheetDocument doc = SpreadsheetDocument.Open(filename, true))
                {
                    int MaxRows = SlmConstants.MaxExcelRows;
                    int MaxChunkRows = (MaxRows / SlmConstants.ChunkSize) * SlmConstants.ChunkSize;

                    int total_count = rec.GetEventTimeHistoryCount();
                    //
                    // Always start from row 2 until the maximum amount of rows.
                    //
                    int total_count_copy = total_count;
                    // This repeats the sheet count and per-sheet row split of
                    // CreateEventTimeHistoryExport, so each sheet name computed below is expected
                    // to exist in the file.
                    int maxAutoChunkCount = (int)Math.Max(Math.Ceiling((double)total_count / (double)MaxRows),
                                                          Math.Ceiling((double)total_count / (double)MaxChunkRows));
                    int row_count, chunkcount, i, last_event, event_i, point_i;
                    event_i = point_i = chunkcount = i = 0;
                    last_event = 0;
                    // thOffset is the time between consecutive samples, added to thTime after each
                    // row is written.
                    float thOffset = rec.GetTimeHistorySamplePeriod(rec.ExcdTHPeriod) ;
                    float thTime = 0f;

                    //
                    //  Loop through the chunks updating sheets as you go...
                    for (int chunk = 0; chunk < maxAutoChunkCount; chunk++)
                    {
                        row_count = (total_count_copy < MaxRows) ? total_count_copy : MaxChunkRows;
                        // theRecordStart is MaxChunkRows times the sheet index, which is the
                        // number of rows placed on earlier sheets.
                        int theRecordStart = chunk == 0 ? 0 : (MaxChunkRows * chunk);
                        total_count_copy -= row_count;

                        // chunks i.e. the 1,000,000 rows are chunked into _chunk_count to reduce memory consumption by writing those by small chunk as the huge load 
                        // tend to create memory fragmentation leaving the garbage scanner useless
                        chunkcount = (row_count / SlmConstants.ChunkSize);
                        // chunkcount is row_count divided by ChunkSize, rounded up: 520,000 rows
                        // in 30,000-row chunks give 17 full chunks plus one of 10,000, so 18.
                        if ((row_count % SlmConstants.ChunkSize) > 0)
                            chunkcount++;

                        String sheetname = String.Empty;
                        if (maxAutoChunkCount > 1)
                        {
                            sheetname = String.Format("Event TH {0}", chunk + 1);
                        }
                        else
                        {
                            sheetname = "Event TH";
                        }
                        WorkbookPart workbookPart = doc.WorkbookPart;
                        // The sheet is rebuilt into a new part instead of being edited in place.
                        // The old part's relationship id is kept so the workbook's Sheet entry can
                        // be repointed once writing ends.
                        WorksheetPart oldWorksheetPart = GetWorksheetPart(workbookPart, sheetname);
                        WorksheetPart newWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                        string origninalPartId = workbookPart.GetIdOfPart(oldWorksheetPart);
                        string newWorkSheetId = workbookPart.GetIdOfPart(newWorksheetPart);

                        //
                        // This object read from original part to new part
                        // and ends up with original contents compressed into new part...
                        //
                        OpenXmlReader oxrNew = OpenXmlReader.Create(oldWorksheetPart);
                        //
                        // Using the SAX Parser Pattern
                        //
                        OpenXmlWriter oxwNew = OpenXmlWriter.Create(newWorksheetPart);

                        // Elements outside SheetData are copied as read, including start and end
                        // tags and the text of leaf text elements, so the sheet's other settings
                        // and conditional formats carry over.
                        while (oxrNew.Read())
                        {
                            if (oxrNew.ElementType == typeof(SheetData))
                            {
                                if (!oxrNew.IsEndElement)
                                {

                                    oxwNew.WriteStartElement(new SheetData());

                                    // Skip original rows since we already populated static columns on WriteSheet()
                                    // We just need to COPY all elements in SheetData node
                                    // ...from the ORIGINAL writer to the NEW writer
                                    oxrNew.Read();
                                    // This copies the header row. It relies on the first child of
                                    // SheetData being the row written by
                                    // CreateEventTimeHistoryExport. The loop stops on that Row's
                                    // end tag without writing it, and the WriteEndElement after
                                    // the loop supplies it.
                                    do
                                    {
                                        if (oxrNew.IsStartElement)
                                        {
                                            oxwNew.WriteStartElement(oxrNew);
                                            if (oxrNew.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
                                                oxwNew.WriteString(oxrNew.GetText());
                                        }
                                        else if (oxrNew.IsEndElement)
                                            oxwNew.WriteEndElement();

                                        oxrNew.Read();

                                    } while (!(oxrNew.ElementType == typeof(Row) && oxrNew.IsEndElement));

                                    oxwNew.WriteEndElement();

                                    //
                                    // Begin chunking the data
                                    //
                                    int xl_rows_written = 0;
                                    // Each pass empties dt and forces a full collection so the
                                    // previous chunk's rows can be reclaimed. It then fills at
                                    // most ChunkSize rows and streams them out.
                                    for (int i1 = 0; i1 < chunkcount; i1++)
                                    {
                                        dt.Rows.Clear();
                                        GC.Collect();
                                        GC.WaitForPendingFinalizers();
                                        GC.Collect();

                                        // event_i is never reset, so each chunk continues from
                                        // where the previous one stopped; null events are stepped
                                        // over without writing rows.
                                        for (int go = 0; (event_i < rec.Events.Count) && (go < SlmConstants.ChunkSize); event_i++)
                                        {
                                            //
                                            // Building columns per header row if starting new chunk slot based on <=rows
                                            //
                                            EventInfo info = rec.Events[event_i];
                                            string eventNumber = string.Empty;
                                            string eventStop = string.Empty;
                                            int etIndex = 0;
                                            if (info != null)
                                            {
                                                // A point_i of 0 means the event starts here, so its
                                                // labels are set and thTime restarts before the
                                                // trigger. With 10 pre-trigger samples and a period
                                                // of 0.1, the first row's time is -1.0 and reaches 0
                                                // on the eleventh row. When a split event resumes,
                                                // both labels stay empty, its continued rows have a
                                                // blank first cell, and thTime carries on.
                                                if (point_i == 0)
                                                {
                                                    #region eventTime calculation
                                                    eventNumber = String.Format("Event {0}", (event_i + 1));
                                                    eventStop = string.Format("{0}", (event_i + 1));
                                                    thTime = 0 ;
                                                    // Start before the trigger by the event's effective pre-trigger sample count.
                                                    thTime -= info.NumPreTrigTHSamples * thOffset;
                                                    #endregion
                                                }

                                                // The run ends when the event's samples are used up,
                                                // the sheet's row bound is reached, or the chunk
                                                // holds ChunkSize rows.
                                                for (etIndex = point_i; (etIndex < info.ETHData.NumSamples) && (xl_rows_written < (row_count + theRecordStart)) && (go < SlmConstants.ChunkSize); etIndex++, xl_rows_written++, go++)
                                                {
                                                    DataRow dr = dt.NewRow();
                                                    i = 0;
                                                    // An event's first row gets text like "Event 5" and
                                                    // its later rows just "5". Column 1 is the 1-based
                                                    // sample index and column 2 the time;
                                                    // BuildEventTimeHistoryDataRecord fills the rest and
                                                    // advances i.
                                                    dr[i++] = (etIndex == point_i) ? eventNumber : eventStop;
                                                    dr[i++] = etIndex + 1;
                                                    dr[i++] = thTime;
                                                    BuildEventTimeHistoryDataRecord(rec, info.ETHData, dr, etIndex, ref i );
                                                    dt.Rows.Add(dr);
                                                    thTime += thOffset ;
                                                }
                                                // When a full chunk cuts an event short, point_i
                                                // records the next sample and the break skips
                                                // event_i++, so the next chunk continues the same
                                                // event. Otherwise point_i returns to 0 for the next
                                                // event.
                                                if (( go == SlmConstants.ChunkSize) && (etIndex < info.ETHData.NumSamples))
                                                {
                                                    point_i = etIndex;
                                                    break;
                                                } 
                                                point_i = 0;

                                            }

                                        }

                                        //
                                        // Make it sequential since we are copying to a temp file..
                                        // Otherwise it will write thousands on the same line <-- :-(
                                        // Write that 1M junk a chunk at a time.
                                        //
                                        String eos = String.Format("{0}:EventTimeHistory:{1}",SpreadsheetName, event_i - last_event);
                                        // The progress text ends with how far event_i advanced
                                        // since the last report: going from 12 to 20 reports 8,
                                        // and a chunk spent inside one long event reports 0.
                                        last_event = event_i;
                                        if(null != ProgressEvent)
                                        {
                                        ProgressEvent(this, eos);
                                        }

                                        // cursor is the sheet row where this chunk begins, after
                                        // the header in row 1: chunk 3 with 30,000-row chunks
                                        // starts at row 90,002. It restarts at 2 on each sheet
                                        // because i1 does.
                                        int cursor = 2 + (i1 * SlmConstants.ChunkSize);
                                        //
                                        // Skip row(0) header.
                                        //
                                        Console.WriteLine(String.Format("Calling EventTimeHistory WriteRowsBySAX(): {0}",SpreadsheetName));
                                        WriteRowsBySAX(oxwNew, dt, cursor, ExportType.EventTimeHistory);


                                    }
                                    // Closes the new SheetData. The reader later reaches the
                                    // original SheetData end tag, which takes the SheetData branch
                                    // as an end element and is skipped, so SheetData is not closed
                                    // twice.
                                    oxwNew.WriteEndElement();
                                }

                            }
                            else if (oxrNew.IsStartElement)
                            {
                                oxwNew.WriteStartElement(oxrNew);
                                if (oxrNew.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
                                    oxwNew.WriteString(oxrNew.GetText());
                            }
                            else if (oxrNew.IsEndElement)
                                oxwNew.WriteEndElement();
                        }

                        // Both are closed before the part swap so that the new part's content is
                        // complete when the Sheet entry points to it.
                        oxrNew.Close();
                        oxwNew.Close();

                        // The Sheet entry that referenced the old part is repointed to the new
                        // part before the old part is deleted, so the sheet keeps its name and
                        // position.
                        Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Id.Value.Equals(origninalPartId)).First();
                        sheet.Id.Value = newWorkSheetId;

                        // Delete the old worksheet.
                        workbookPart.DeletePart(oldWorksheetPart);

                    }
                    if (IsLocalized)
                    {
                        SlmCore.SetDefaultCulture(new CultureInfo(saveCulture));
                    }
                }
                Console.WriteLine(String.Format("End of WriteEventTimeHistoryViaSax(): {0}", SpreadsheetName));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern as the event time-history wrapper. It builds the workbook with
        /// the three-argument CreateTimeHistoryExport, saves it to a new temporary .xlsx file and
        /// returns the path, leaving the returned table unused.
        /// </summary>
        public string CreateTimeHistoryExport(SlmRecord rec)
        {
            string tempfile = SlmCore.GetTempFileName(".xlsx");

            XLWorkbook wb = new XLWorkbook(XLEventTracking.Disabled);
            System.Data.DataTable dtTh = null;
            CreateTimeHistoryExport(rec, wb, out dtTh);
            wb.SaveAs(tempfile);

            return tempfile;
        }




        #endregion
    }
}
