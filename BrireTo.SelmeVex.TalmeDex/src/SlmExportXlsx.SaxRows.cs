/*
 * Supports the SLM spreadsheet exporter's streaming (SAX) worksheet output. It finds the position
 * of a time-history column, builds single-column under-range conditional formats keyed by
 * time-history option, and finds a worksheet part by sheet name. It also streams DataTable rows as
 * Open XML Row and Cell elements through an OpenXmlWriter. WriteRowsBySAX reads exporter state
 * (_tmsEnabled, GustCol, AwdCol, GustVals, AwdVals, SlmRecord) that must be set before it runs.
 * The writer must already be inside the sheet data element, because the method writes only Row
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using System.Data;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Legacy;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using System.Diagnostics;
using System.Threading;
using System.Globalization;


namespace BrireTo.SelmeVex.TalmeDex
{
    public sealed partial class SlmExportXlsx : BaseExportXlsx, ISlmExport
    {
        // Colors for: banding, columns, rows
        static List<XLColor> weightShadings =
            new List<XLColor>() { XLColor.FloralWhite, XLColor.Azure, XLColor.GhostWhite };

        #region Delegates

        /// <summary>
        /// Progress callback that carries the sending exporter and a text message; TranslateManager
        /// raises it with a null sender and a colon-separated message.
        /// </summary>
        public delegate void ProgressBarHandler(SlmExportXlsx spsheet, string e);

        #endregion

        #region private Methods

        /// <summary>
        /// Returns the zero-based column position of the TMS time-history item among the counted
        /// columns, or -1 when no item has that id. Items are walked in order up to the record's
        /// item count. BAND, STATS and any other type each take one column, while OV_WOBA and
        /// OV_OBA items take none. Example: items BAND, OV_OBA, STATS, TMS give columns 0 and 1 to
        /// BAND and STATS, so the result is 2.
        /// </summary>
        private int GetTmsIndex(SlmRecord rec, TimeHistoryRecord thRec, IList<stTHItemInfo_t> thItems)
        {
            int tmsIndex = -1;
            for (int thItemIdx = 0, tmsCol = 0; thItemIdx < rec.THMngr.NumTimeHistoryItems(); thItemIdx++)
            {
                stTHItemInfo_t item = thItems[thItemIdx];
                // This check runs before the type switch, so the TMS item's own type never moves
                // the count.
                if (THOptionId.TMS_ID == item.id)
                {
                    tmsIndex = tmsCol;
                    break;
                }
                switch (item.type)
                {
                        // Banded Spectrum
                    case THOptionType.BAND:
                        tmsCol++;
                        break;

                        // Weighted OBA
                    case THOptionType.OV_WOBA:
                        // Inside a switch, continue resumes the for loop and skips the column
                        // increment, so OV_WOBA and OV_OBA items occupy no position.
                        continue;

                        // Unweighted OBA
                    case THOptionType.OV_OBA:
                        continue;

                        // Statistics Index
                    case THOptionType.STATS:
                        tmsCol++;
                        break;
                    default:
                        // Any other column
                        tmsCol++;
                        break;
                }
            }
            return tmsIndex;
        }

        // Get conditional formatting ranges for various time history events if overload occurred
        public LDConditionalFormat AddTimeHistoryConditionalFormat(SlmRecord rec,
            THOptionId id,
            int col,
            FormatType fmt = FormatType.HeaderCell)
        {
            // Builds a one-column format whose threshold comes from the under-range tables. Any id
            // not listed in a case leaves this null, and the method returns null for it.
            LDConditionalFormat condFmt = null;
            switch (id)
            {
                // This group indexes the RMS table by the record's RMS weighting index. OBA_ID
                // alone switches to the peak table, indexed by the peak weighting index.
                case THOptionId.OBA_ID:
                case THOptionId.LAMAX_ID:
                case THOptionId.LAEQ_ID:
                case THOptionId.LASPOWER_ID:
                case THOptionId.LAT_ID:
                case THOptionId.FILTER_ID:
                case THOptionId.SPEED_ID:
                case THOptionId.ANGLE_ID:
                case THOptionId.CUSTOM1_ID:
                case THOptionId.CUSTOM2_ID:
                case THOptionId.CUSTOM3_ID:
                case THOptionId.HIA_ID:
                case THOptionId.HIC_ID:
                case THOptionId.AWDAY_ID:
                    condFmt = new LDConditionalFormat
                    {
                        ColFirst = col,
                        ColLast = col,
                        ValOne = BroadbandUnderRangeRms[(int)rec.RmsWeightIndex],
                    };
                    if (THOptionId.OBA_ID == id)
                    {
                        condFmt.ValOne = BroadbandUnderRangePeak[(int)rec.PeakWeightIndex];
                    }
                    break;
                // This group and the two below use the fixed table positions 0, 1 and 2 instead of
                // the record's weighting. In each group one id (LAX, TAX, PN) takes the peak
                // value.
                case THOptionId.LEXD_ID:
                case THOptionId.LAX_ID:
                case THOptionId.LAXDAY_ID:
                case THOptionId.LAS_ID:
                case THOptionId.LASDAY_ID:
                case THOptionId.LAL_ID:
                case THOptionId.LALDAY_ID:
                case THOptionId.LAN_ID:
                case THOptionId.LANDAY_ID:
                case THOptionId.LAV_ID:
                case THOptionId.LAVDAY_ID:
                    condFmt = new LDConditionalFormat
                    {
                        ColFirst = col,
                        ColLast = col,
                        ValOne = BroadbandUnderRangeRms[0],
                    };
                    if (THOptionId.LAX_ID == id)
                    {
                        condFmt.ValOne = BroadbandUnderRangePeak[0];
                    }
                    break;
                case THOptionId.TAXDAY_ID:
                case THOptionId.TAX_ID:
                case THOptionId.TAS_ID:
                case THOptionId.TASDAY_ID:
                case THOptionId.TAL_ID:
                case THOptionId.TALDAY_ID:
                case THOptionId.TANDAY_ID:
                case THOptionId.TAN_ID:
                case THOptionId.TAVDAY_ID:
                case THOptionId.TAV_ID:
                case THOptionId.TLEX_ID:
                    condFmt = new LDConditionalFormat
                    {
                        ColFirst = col,
                        ColLast = col,
                        ValOne = BroadbandUnderRangeRms[1],
                    };
                    if (THOptionId.TAX_ID == id)
                    {
                        condFmt.ValOne = BroadbandUnderRangePeak[1];
                    }
                    break;
                case THOptionId.PNDAY_ID:
                case THOptionId.PN_ID:
                case THOptionId.PS_ID:
                case THOptionId.PSDAY_ID:
                case THOptionId.PL_ID:
                case THOptionId.PLDAY_ID:
                case THOptionId.LPMOD_ID:
                case THOptionId.PLMOD_ID:
                case THOptionId.NPMOD_ID:
                case THOptionId.LNMOD_ID:
                case THOptionId.NL_ID:
                    condFmt = new LDConditionalFormat
                    {
                        ColFirst = col,
                        ColLast = col,
                        ValOne = BroadbandUnderRangeRms[2],
                    };
                    if (THOptionId.PN_ID == id)
                    {
                        condFmt.ValOne = BroadbandUnderRangePeak[2];
                    }
                    break;
            }
            // fmtId is set only when a case matched, so a null result is returned unchanged.
            if (null != condFmt)
            {
                condFmt.fmtId = fmt;
            }

            return condFmt;
        }

        //GetWorksheetPart
        public WorksheetPart GetWorksheetPart(WorkbookPart workbookPart, string sheetName)
        {
            // Maps the sheet name to its relationship id and then to the part. First throws
            // InvalidOperationException when no sheet has exactly that name, compared
            // case-sensitively.
            string relationshipId = workbookPart.Workbook.Descendants<Sheet>().
                First(s => sheetName.Equals(s.Name)).Id;
            WorksheetPart worksheetPart =
                (WorksheetPart)workbookPart.GetPartById(relationshipId);
            return worksheetPart;
        }

        // Reads datatable contents and writes to the open SAX worksheetpart
        // Param: DataRows is the list of data to add to the sheet
        // Param: fr is the row to begin counting for the cell ID (only first two columns r = "2" if fr = 2; Frozen Pane is "A3")
        private void WriteRowsBySAX(OpenXmlWriter writer, DataTable dt, int fr, ExportType exportType)
        {
            // Holds per-column style indexes by position. Detail exports style the first four
            // columns; Histories style the first four, plus a fifth when TMS is enabled. Other
            // export types leave the list empty.
            IList<uint> styleCol = new List<uint>();
            int cols = dt.Columns.Count;
            int count = 0;
            // rowCount supplies each row's r attribute, starting at fr, while count indexes the
            // gust and AWD value lists from zero.
            int rowCount = fr;

            // Conditional styling for different types of export
            switch (exportType)
            {
                case ExportType.Detail:
                    styleCol.Add((uint)StyleIndex.ZeroFloatRow);
                    styleCol.Add((uint)StyleIndex.ZeroFloatRow);
                    styleCol.Add((uint)StyleIndex.ZeroIntRow);
                    styleCol.Add((uint)StyleIndex.General);
                    break;
                case ExportType.Histories:
                    styleCol.Add((uint)StyleIndex.ZeroFloatRow);
                    styleCol.Add((uint)StyleIndex.ZeroFloatRow);
                    styleCol.Add((uint)StyleIndex.DateTime1);
                    styleCol.Add((uint)StyleIndex.Time1);
                    if (_tmsEnabled)
                        styleCol.Add((uint)StyleIndex.ZeroFloatRow);
                    break;
            }

            IList<OpenXmlAttribute> xmlAttribs;

            // Force . (period) as the decimal separator
            System.Globalization.CultureInfo CurrentCulture = (CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            // Replacing the thread culture makes the numeric ToString calls below emit a period,
            // as the spreadsheet XML expects; the thread keeps this culture after the method
            // returns.
            CurrentCulture.NumberFormat.NumberDecimalSeparator = ".";
            System.Threading.Thread.CurrentThread.CurrentCulture = CurrentCulture;


            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    // Set the row number value
                    xmlAttribs = new List<OpenXmlAttribute>();
                    // The explicit r attribute numbers rows from fr; for example, fr = 3 with
                    // three data rows gives rows 3, 4 and 5.
                    xmlAttribs.Add(new OpenXmlAttribute("r", null, rowCount.ToString()));
                    // Start the new Row
                    writer.WriteStartElement(new Row(), xmlAttribs);

                    // Start Cells
                    for (int j = 0; j < cols; j++)
                    {
                        xmlAttribs = new List<OpenXmlAttribute>();
                        //t="n" is numeric value; t="str" means string
                        //(default) n n.a. The cell contains a numeric value.
                        //s The cell contains a shared string.
                        //inlineStr The cell contains an inline string.
                        //str The cell contains a string.
                        string s = string.Empty;

                        // Gust and AWD columns require special conversions, otherwise everything else can be handled generically
                        if (ExportType.Histories == exportType)
                        {
                            // GustCol and AwdCol are one-based, hence j + 1. Because && binds
                            // tighter than ||, each column test is paired with its own
                            // positive-index check.
                            if ((GustCol > 0) && (j + 1 == GustCol) || (AwdCol > 0) && (j + 1 == AwdCol))
                            {
                                // These cells are typed numeric only when the record has a wind
                                // direction; otherwise their text is kept as a string.
                                if (null != SlmRecord && WindDirection.NoDirection != SlmRecord.WindDirection)
                                {
                                    xmlAttribs.Add(new OpenXmlAttribute("t", null, "n"));
                                }
                                else
                                {
                                    xmlAttribs.Add(new OpenXmlAttribute("t", null, "str"));
                                }
                                writer.WriteStartElement(new Cell(), xmlAttribs);
                                // The value comes from GustVals or AwdVals at the current data
                                // row, not from the DataTable. Past the end of the list, the cell
                                // gets an empty string.
                                if ((j + 1 == GustCol) && (count < GustVals.Count))
                                {
                                    s = GustVals[count];
                                }
                                else
                                {
                                    if ((j + 1 == AwdCol) && (count < AwdVals.Count))
                                    {
                                        s = AwdVals[count];
                                    }
                                }
                                writer.WriteElement(new CellValue(s));
                                writer.WriteEndElement();
                                continue;
                            }
                        }

                        // A DBNull cell has type DBNull and falls through to the string branch
                        // with empty text. Types not listed, such as Double, are also written as
                        // strings.
                        Type myType = row[j].GetType();

                        // Handle Numeric "direct" types, NO SPECIAL PROCESSING
                        if (myType == typeof(Single) || myType == typeof(decimal) ||
                            myType == typeof(Int32) || myType == typeof(Int64))
                        {
                            // The text uses the period separator set on the thread above.
                            xmlAttribs.Add(new OpenXmlAttribute("t", null, "n"));
                            s = row[j].ToString();
                        }
                        else if (myType == typeof(DateTime))
                        {
                            try
                            {


                                xmlAttribs.Add(new OpenXmlAttribute("t", null, "n"));
                                // A DateTime is written as its OLE Automation day number so that a
                                // date style can display it; if conversion fails, the cell text is
                                // the value prefixed with BAD.
                                s = ((DateTime)row[j]).ToOADate().ToString();
                            }
                            catch
                            {
                                s = "BAD " + row[j].ToString();
                            }

                        }
                        else
                        {
                            xmlAttribs.Add(new OpenXmlAttribute("t", null, "str"));
                            s = row[j].ToString();
                        }

                        // By the way, this doesn' t set numeric cells to a numeric value, but does empasize the unique numeric text
                        if (null != styleCol && j < styleCol.Count)
                        {
                            // Columns covered by styleCol take its style. Later Single and decimal
                            // columns get General, and all other later cells carry no style
                            // attribute.
                            xmlAttribs.Add(new OpenXmlAttribute("s", null, styleCol[j].ToString()));
                        }
                        else if (myType == typeof(Single) || myType == typeof(decimal))
                        {
                            xmlAttribs.Add(new OpenXmlAttribute("s", null, ((uint)StyleIndex.General).ToString()));
                        }

                        // Each cell is opened, given its value and closed before the next one, so
                        // elements stay nested correctly inside the row.
                        writer.WriteStartElement(new Cell(), xmlAttribs);
                        writer.WriteElement(new CellValue(s));
                        writer.WriteEndElement();
                    }
                    // End of Row
                    writer.WriteEndElement();
                }
                catch (Exception)
                {
                    throw;
                }
                // The counters advance once per written row, keeping the data index and sheet row
                // in step.
                count++;
                rowCount++;
            }
        }

        #endregion
    }
}
