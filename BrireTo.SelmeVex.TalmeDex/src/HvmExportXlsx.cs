/*
 * Exports an HvmRecord's measurements to an .xlsx file in two passes. CreateWorkbook first uses
 * ClosedXML to build a Summary sheet, one or more Time History sheets and, for HVM1 records with
 * octave-band data, four OBA sheets. These sheets hold only headings and formatting, and the
 * DataTable layouts built beside them are kept in dtTH and dtOBA. After the save,
 * WriteTimeHistoryViaSax reopens the file with the Open XML SDK under the caller's lock and
 * streams each sheet into a new worksheet part, building data rows chunk by chunk from the record.
 * Sheets longer than the Excel row limit are split into numbered tabs, and both passes must
 * compute the same split so the sheet names match.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using static BrireTo.SDK.LorvaDex.Legacy.OctaveFreqs;
using BrireTo.SDK.TelvoTec;
using System.Threading;
using System.Globalization;
using System.ComponentModel;

namespace BrireTo.SelmeVex.TalmeDex
{
    /// <summary>
    /// Exporter for HvmRecord data. The SlmRecord overrides inherited from BaseExportXlsx do no
    /// work here; the HvmRecord overloads carry the export. dtTH, dtOBA, beginDataRow and
    /// DateTimeColumns are filled during one CreateWorkbook call and read later in that same call,
    /// so concurrent CreateWorkbook calls on one instance would overwrite each other's tables.
    /// </summary>
    public class HvmExportXlsx : BaseExportXlsx
    {
        #region Private Fields
        /// <summary>
        /// Initial translation request for a single file will cause a SAX pass for each worksheet,
        /// which will write back to the original translated file using the table contents saved here.
        /// </summary>
        private DataTable dtTH;
        /// <summary>
        /// Column layout for the OBA sheets. Each of the four OBA calls in CreateWorkbook
        /// overwrites it with a table that BuildObaDataTable builds from the same record, so the
        /// table left here has the same columns as all four sheets. WriteWorksheetViaSax reuses it
        /// for every OBA tab and clears its rows before each chunk.
        /// </summary>
        private DataTable dtOBA;
        /// <summary>
        /// First value row of the Overall Data table on the Summary sheet. InsertOverallData sets
        /// it and then starts its overload scan from this row.
        /// </summary>
        private int beginDataRow;
        private const int NUM_OBA_METRICS = 2;
        #endregion

        #region Delegate Fields
        /// <summary>
        /// Handler signature for ProgressEvent: the exporter itself plus a colon-separated status
        /// string such as "name:HvmTimeHistory:55", built in CreateWorkbook.
        /// </summary>
        public delegate void ProgressBarHandler(HvmExportXlsx spsheet, string e);
        #endregion

        #region OBA Notification Events
        /// <summary>
        /// Raised only from CreateWorkbook during the ClosedXML pass; the SAX pass that follows
        /// reports no progress through it.
        /// </summary>
        public event ProgressBarHandler ProgressEvent;
        #endregion

        #region Properties
        public IList<LDConditionalFormat> TimeHistoryOverRange { get; set; }
        public string SpreadsheetName { get; set; }
        #endregion
        /// <summary>
        /// Each table build appends the 1-based positions of its Date and Time columns.
        /// Columns.Count is read right after each column is added, which gives 1 and then 2.
        /// </summary>
        public IList<int> DateTimeColumns = new List<int>();

        /// <summary>
        /// Starts with an empty TimeHistoryOverRange list. SpreadsheetName serves only as the
        /// prefix of progress messages and console log lines in this class.
        /// </summary>
        public HvmExportXlsx(string spreadsheetName)
        {
            this.TimeHistoryOverRange = new List<LDConditionalFormat>();
            this.SpreadsheetName = spreadsheetName;
        }

        /// <summary>
        /// Override for the base record type: it builds nothing and returns an empty string. HVM
        /// exports go through CreateWorkbook(HvmRecord, object).
        /// </summary>
        public override string CreateSummaryExport(SlmRecord rec)
        {
            return string.Empty;
        }

        /// <summary>
        /// Does nothing for a base record. The HvmRecord overload further down fills the Summary
        /// sheet.
        /// </summary>
        public override void CreateSummaryExport(SlmRecord rec, XLWorkbook wb)
        {
        }

        /// <summary>
        /// Base-record override that creates no file and returns an empty path.
        /// </summary>
        public override string CreateWorkbook(SlmRecord rec, object saxLock)
        {
            return string.Empty;
        }

        /// <summary>
        /// This three-argument form only sets dt to null. The four-argument overload that takes a
        /// SpreadsheetTab builds the sheets.
        /// </summary>
        public void CreateTimeHistoryExport(HvmRecord rec, XLWorkbook wb, out DataTable dt)
        {
            dt = null;
        }

        /// <summary>
        /// Builds the workbook in two stages and returns its path, or an empty string when no Time
        /// History table was built, which is the case for zero time slots. Stage one adds every
        /// sheet with ClosedXML and saves the file. Stage two reopens the saved file and streams
        /// the data rows in through WriteTimeHistoryViaSax. The using block closes the ClosedXML
        /// workbook before the file is reopened by the Open XML SDK.
        /// </summary>
        public string CreateWorkbook(HvmRecord rec, object saxLock)
        {
            // The base class creates the file with its custom styles and returns the path that
            // every later step opens, both through ClosedXML and through the SAX pass.
            string fileName = CreateEmptySpreadsheetWithCustomStyles(string.Empty, true);
            using (var wb = new XLWorkbook(fileName, XLEventTracking.Disabled))
            {
                // OBA sheets are built only for HVM1 records that carry full- or third-octave band
                // data. The same test sets the progress scale just below.
                bool hasOba = rec.DeviceType == HvmType.HVM1 && (rec.FullOba || rec.ThirdOba);
                // Without OBA sheets the Time History steps stretch to reach 100, so 25, 30 and 40
                // become 62.5, 75 and 100. With OBA sheets they stay at 25, 30 and 40, and the
                // four OBA sheets then report 55, 70, 85 and 100.
                double adjustFactor = hasOba ? 1.0 : 2.5;

                // The first message carries two zero fields after the Translating tag. Later
                // messages carry a single percentage after the HvmTimeHistory tag.
                ProgressEvent?.Invoke(this, string.Format("{0}:Translating:{1}:{2}", this.SpreadsheetName, 0, 0));

                // OBA tabs add translation time, so the progress steps are scaled when they are present
                ProgressEvent?.Invoke(this, string.Format("{0}:HvmTimeHistory:{1}", this.SpreadsheetName, 25 * adjustFactor));

                // Resolves to the HvmRecord overload, which writes the Summary sheet cell by cell
                // in this pass. The SAX pass later rewrites only the sheets named in
                // HvmConstants.TabNames.
                CreateSummaryExport(rec, wb);

                // Add "Time History" tab (non-OBA)
                ProgressEvent?.Invoke(this, string.Format("{0}:HvmTimeHistory:{1}", this.SpreadsheetName, 30 * adjustFactor));
                // Adds the Time History sheet or sheets with headings and formats only, and keeps
                // the column layout in dtTH for the SAX pass. dtTH stays null when the record has
                // no time slots.
                CreateTimeHistoryExport(rec, wb, out this.dtTH, SpreadsheetTab.TimeHistory);

                // Time History processing finished
                ProgressEvent?.Invoke(this, string.Format("{0}:HvmTimeHistory:{1}", this.SpreadsheetName, 40 * adjustFactor));

                // Are there any OBA tabs to write ?
                if (hasOba)
                {
                    // Each OBA call adds its own sheet and rebuilds dtOBA. Only the table from the
                    // last call is kept, and it has the same columns because all four are built
                    // from the same record.
                    CreateTimeHistoryExport(rec, wb, out this.dtOBA, SpreadsheetTab.TimeHistoryOBAFull);
                    ProgressEvent?.Invoke(this, string.Format("{0}:HvmTimeHistory:{1}", this.SpreadsheetName, 55));

                    CreateTimeHistoryExport(rec, wb, out this.dtOBA, SpreadsheetTab.TimeHistoryOBAThird);
                    ProgressEvent?.Invoke(this, string.Format("{0}:HvmTimeHistory:{1}", this.SpreadsheetName, 70));

                    CreateTimeHistoryExport(rec, wb, out this.dtOBA, SpreadsheetTab.TimeHistoryOBAFullX);
                    ProgressEvent?.Invoke(this, string.Format("{0}:HvmTimeHistory:{1}", this.SpreadsheetName, 85));

                    CreateTimeHistoryExport(rec, wb, out this.dtOBA, SpreadsheetTab.TimeHistoryOBAThirdX);
                    // The final OBA message carries an extra ":0.5" field after the percentage.
                    ProgressEvent?.Invoke(this, string.Format("{0}:HvmTimeHistory:{1}:0.5", this.SpreadsheetName, 100));
                }

                // Saves headings, styles, conditional formats and the finished Summary sheet. Data
                // rows reach the Time History and OBA sheets only afterwards, when their parts are
                // rewritten.
                wb.Save();
            }

            // The time history is already available in memory ... so write the contents
            if (this.dtTH != null)
            {
                // Conditional formats in the saved file are updated only when localized; the
                // frozen-pane setup runs either way. Both helpers work on the file by path, after
                // the ClosedXML save and before the SAX pass.
                if (this.IsLocalized)
                {
                    this.UpdateConditionalFormatting(fileName);
                }

                this.SetPaneForSheetsWithFrozenRows(fileName);

                // The SAX pass runs inside the caller's lock so that exports sharing one lock
                // object write one at a time. Without a lock object the rows are never written,
                // and the file keeps only headings and the Summary sheet.
                if (saxLock != null)
                {
                    lock (saxLock)
                    {
                        this.WriteTimeHistoryViaSax(rec, fileName);
                    }
                }
                else
                {
                    System.Console.WriteLine("CreateWorkbook() called for SlmExport without proper 'slmLock' defined.");
                }
            }
            else
            {
                // No Time History table means the record had no time slots, so an empty path is
                // returned. The saved file itself is not removed here.
                fileName = "";
            }

            return fileName;
        }
        /// <summary>
        /// Adds the Summary sheet and fills it from the top down. Each Insert method starts writing
        /// at row and leaves row past what it wrote, so the order of the calls fixes the order of
        /// the sections.
        /// </summary>
        public void CreateSummaryExport(HvmRecord rec, XLWorkbook wb)
        {
            // Sets sheet-wide defaults of g4 number format and left alignment; later ranges
            // override these for each section.
            var ws = wb.Worksheets.Add("Summary");  ws.Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.g4, false)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            // Column A holds the row labels of every section, bold and left-aligned.
            ws.Column(1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left).Font.SetBold();

            int row = 1;

            // Generate each section of the HVM Summary tab information
            InsertGeneralInformation(rec, ws, ref row);
            InsertSetupData(rec, ws, ref row);
            InsertCalCheckData(rec, ws, ref row);
            InsertOverallData(rec, ws, ref row);
            // Any value at or below SlmConstants.InvalidVal, plus a 2e-05 margin, is shown light
            // gray across the whole used range of the sheet.
            ws.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05).Font.SetFontColor(XLColor.LightGray);

            // Autosize summary columns
            ws.Columns().AdjustToContents();
            // Column widths are fitted to content first. Columns B to E, which hold x, y, z and
            // Sum in the tables, are then fixed at a width of 12.
            ws.Columns(2, 5).Width = 12;
        }
        /// <summary>
        /// Writes the identification rows, the user-entered rows and a merged Note cell, and stores
        /// the sheet rows of User, Location, Job Description and Note on rec. It also rewrites
        /// rec.Note by appending overall and meter-note lines that are not already contained in it.
        /// </summary>
        private void InsertGeneralInformation(HvmRecord rec, IXLWorksheet ws, ref int row)
        {
            int startCol = 1;
            string cell = string.Empty;
            string value = string.Empty;

            //*****************************************
            // HVM General Information
            //*****************************************
            string note = string.Empty;

            cell = "HVM General Information";
            AddSectionHeadingRow(ws, row, startCol, cell, startCol + DefaultColumnWidth);
            row++;

            // The file register row is written only for HVM0 devices.
            if (rec.DeviceType == HvmType.HVM0)
            {
                cell = "HVM File Register(s)";   // !!!!!!!NOT LOCALIZED!!!!!!
                value = rec.FileRegNum;
                AddSummaryRow(ws, row, startCol, cell, value);
                row++;
            }

            cell = "Serial Number";
            // A serial number that parses as a number is written as a float with g9 format.
            // Anything else, including null or empty text, shows "Invalid".
            if (double.TryParse(rec.SerialNumber, out double dValue))
            {
                string formatString = SlmCore.GetExcelFormatString(FormatType.g9, false);
                AddSummaryRow(ws, row, startCol, cell, (float)dValue, null, null, formatString);
            }
            else
            {
                AddSummaryRow(ws, row, startCol, cell, "Invalid");
            }
            row++;

            cell = "Model";    // !!!!!!!!NOT LOCALIZED!!!!!!!!!!
            value = rec.Model;
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            cell = "Firmware Version";   // !!!!!!!NOT LOCALIZED!!!!!!
            value = rec.FwVersion;
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            cell = "HVM File Name";   // !!!!!!!NOT LOCALIZED!!!!!!
            value = rec.FileName;
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            // startRow marks the first user-entered row. The fill and hair borders at the end of
            // this method cover startRow through the Note row in columns B to H.
            int startRow = row;

            cell = "User";
            // UserRow, LocationRow, JobDescriptionRow and NoteRow record where these cells land on
            // the Summary sheet.
            rec.UserRow = row;
            value = rec.User;
            // The value cells from B to H are merged and wrapped, so long free text stays in one
            // cell.
            ws.Range(row, 2, row, 8).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            cell = "Location";
            value = rec.Location;
            rec.LocationRow = row;
            ws.Range(row, 2, row, 8).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            cell = "Job Description";
            value = rec.JobDescription;
            rec.JobDescriptionRow = row;
            ws.Range(row, 2, row, 8).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            // Set when any note reports an interrupted measurement. It triggers the warning text
            // appended to rec.Note further down.
            bool interruption = false;  // So we can make the note text red!

            //Formatting for OVERALL NOTE and METERNOTE with merge and alignment
            // Include any metering notes that were entered in the translated file
            if (rec.OverallNote.noteText != null)
            {
                // Take the Device Note and add the time and date it was created
                // seperated with a space, '-', and another space.
                note = rec.OverallNote.noteText + " - " + rec.OverallNote.timeStamp.ToString() + Environment.NewLine;
                // Only the overall note's own text decides interruption here; the meter notes are
                // checked in the loop below.
                interruption = rec.OverallNote.noteText.Contains("Measurement interrupted");
            }

            // Meter notes are appended in list order, each as "text - timestamp" on its own line.
            // The loop stops after the first interrupted note, so notes after it are left out of
            // the Note text.
            if (rec.MeterNotesList.Count > 0)
            {
                foreach (MeterAnnotation ann in rec.MeterNotesList)
                {
                    note = note + ann.noteText + " - " + ann.timeStamp.ToString() + Environment.NewLine;

                    if (ann.noteText.Contains("Measurement interrupted"))
                    {
                        interruption = true;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(note))
            {
                bool isPresent = false;
                // ods holds the lines of rec.Note as they stood before this loop. "\r" is stripped
                // on both sides so CRLF and LF line breaks compare alike. rec.Note must be
                // non-null here, since Replace is called on it.
                string[] ods = rec.Note.Replace("\r", string.Empty).Split('\n');
                // The split array is built before the loop starts, so reusing note as a scratch
                // variable inside it does not change what is iterated. The trailing NewLine yields
                // an empty last line. Every string contains the empty string and ods always has at
                // least one element, so that empty line always counts as present and is never
                // appended.
                foreach (string s in note.Replace("\r", string.Empty).Split('\n'))
                {
                    isPresent = false;
                    foreach (string od in ods)
                    {
                        // This is a substring test, so a new line is also skipped when it is only
                        // part of a longer existing line. New lines are compared only with the old
                        // Note, not with each other.
                        if (od.Contains(s))
                        {
                            isPresent = true;
                            break;
                        }
                    }

                    if (!isPresent)
                    {
                        // The first line added to an empty Note gets no leading line break; every
                        // later line is preceded by NewLine.
                        if (string.IsNullOrEmpty(rec.Note))
                        {
                            note = s;
                        }
                        else
                        {
                            note = Environment.NewLine + s;
                        }

                        rec.Note += note;
                    }
                }
            }

            // After an interrupted measurement a warning is appended, separated by a blank line
            // when Note already holds text.
            if (interruption)
            {
                if (rec.Note != string.Empty)
                {
                    rec.Note = rec.Note + Environment.NewLine + Environment.NewLine;
                }

                rec.Note += "The measurement was interrupted, so there will be missing data on this Summary page!";
            }

            cell = "Note";
            value = rec.Note;
            rec.NoteRow = row;
            // The Note cell is merged from B to H and wrapped. Alignment is set to top and left
            // across A to H so that multi-line text reads from the top beside its label.
            ws.Range(row, 2, row, 8).Merge().Style.Alignment.WrapText = true;
            ws.Range(row, 1, row, 8).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            ws.Range(row, 1, row, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            AddSummaryRow(ws, row, startCol, cell, value);

            // Shades and hair-borders the user-entered block, from the User row through the Note
            // row, in columns B to H.
            ws.Range(startRow, 2, row, 8).Style.Fill.BackgroundColor = XLColor.FromArgb(2144403408);
            ws.Range(startRow, 2, row, 8).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
            ws.Range(startRow, 2, row, 8).Style.Border.InsideBorderColor = XLColor.FromArgb(2144393189);
            ws.Range(startRow, 2, row, 8).Style.Border.OutsideBorder = XLBorderStyleValues.Hair;
            ws.Range(startRow, 2, row, 8).Style.Border.OutsideBorderColor = XLColor.FromArgb(2144393189);

            row++;  // Start on new row for next data (leave blank row)
        }
        /// <summary>
        /// Writes the Setup section: operating mode and averaging, device-specific exposure
        /// settings, the accelerometer block with TEDS data when present, and per-axis weighting.
        /// Depending on mode and device it adds k-factors, sum factors, gain and AC/DC output. Rows
        /// tied to HVM0 or HVM1 are skipped for any other device type.
        /// </summary>
        private void InsertSetupData(HvmRecord rec, IXLWorksheet ws, ref int row)
        {
            int startCol = 1;
            string cell = string.Empty;
            string value = string.Empty;

            //*****************************************
            //  Setup Data
            //*****************************************
            row++;  // Start on new row for next data (leave blank row)
            cell = "Setup";
            AddSectionHeadingRow(ws, row, startCol, cell, startCol + DefaultColumnWidth);
            row++;

            cell = "Operating Mode";
            value = rec.Mode.ToString();
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            cell = "Averaging";
            value = ExtensionMethods.GetHvmAverageTime(rec.IntervalTime, true);
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            if (rec.DeviceType == HvmType.HVM0)
            {
                // The exposure reference (HVM0), or the exposure limit and action (HVM1), are
                // written only in Accumulative and Dynamic modes.
                if (rec.Mode == OperatingMode.Accumulative || rec.Mode == OperatingMode.Dynamic)
                {
                    cell = "Exposure Reference";
                    value = GetHvmExpReferenceString(rec.ExposureReference);
                    AddSummaryRow(ws, row, startCol, cell, value);
                    row++;
                }

                cell = "Autostore";
                value = rec.AutoStoreData.ToString();
                AddSummaryRow(ws, row, startCol, cell, value);
                row++;
            }
            else if (rec.DeviceType == HvmType.HVM1)
            {
                if (rec.Mode == OperatingMode.Accumulative || rec.Mode == OperatingMode.Dynamic)
                {
                    cell = "Exposure Limit";
                    // F2 writes two decimals, so 2.5 shows as "2.50".
                    value = rec.ExposureLimit.ToString("F2");
                    AddSummaryRow(ws, row, startCol, cell, value);
                    row++;

                    cell = "Exposure Action";
                    value = rec.ExposureAction.ToString("F2");
                    AddSummaryRow(ws, row, startCol, cell, value);
                    row++;
                }
            }

            if (rec.DeviceType == HvmType.HVM0)
            {
                // This is really for HVM0 only ... for now.
                cell = "Store Time (hh:mm:ss)";
                // Duration is in seconds. A value of 3,723 gives a TimeSpan of 1 h 2 min 3 s,
                // which is formatted as 01:02:03 through a DateTime built from its ticks.
                TimeSpan storeTime = new TimeSpan(0, 0, rec.Duration);
                value = new DateTime(storeTime.Ticks).ToString("HH:mm:ss");
                AddSummaryRow(ws, row, startCol, cell, value);
                row++;
            }

            cell = "Integration";
            value = rec.Integration.ToString();
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            // The dB reference row appears only when the selected units are dB.
            if (rec.SelectedUnits == HvmUnits.dB)
            {
                cell = "dB Reference";
                value = rec.dBReference.ToString();
                // The enum name is turned into display text by plain replacements: "R10" becomes
                // "1", underscores become minus signs and each "e" gets a leading space. The m/s²
                // unit is then added.
                value = value.Replace("R10", "1").Replace("_", "-").Replace("e", " e") + " m/s\u00b2";
                AddSummaryRow(ws, row, startCol, cell, value);
                row++;
            }

            cell = "Selected Accelerometer";
            value = rec.Accelerometer.ToString();
            AddSummaryRow(ws, row, startCol, cell, value);
            row++;

            row++;  // Leave blank row
            AddSubSectionHeadingRow(ws, row, 2, string.Empty, 4);

            // Configure row of axis labels
            var headings = new List<string[]>();
            // The first heading cell stays blank unless at least one axis has valid TEDS data; in
            // that case it titles the block below.
            string[] axisValues = new[] { " ", "x", "y", "z" };
            if (rec.TedsData != null)
            {
                if (rec.TedsData.X_axis.Valid || rec.TedsData.Y_axis.Valid || rec.TedsData.Z_axis.Valid)
                {
                    axisValues[0] = "Accelerometer TEDS Data";
                }
            }

            headings.Add(axisValues);

            // InsertData writes the single string array across the row starting at column A, so
            // the label and x, y, z fill A to D.
            ws.Cell(row, 1).InsertData(headings);
            ws.Range(row, 2, row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            row++;

            // Add TEDS data for sensor
            if (rec.TedsData != null)
            {
                // One column per axis (B, C, D). An axis without valid TEDS data gets empty
                // strings and a NaN sensitivity.
                if (rec.TedsData.X_axis.Valid || rec.TedsData.Y_axis.Valid || rec.TedsData.Z_axis.Valid)
                {
                    int startRow = row;
                    string manufacturer_x = rec.TedsData.X_axis.Valid ? rec.TedsData.X_axis.Manufacturer : "";
                    string manufacturer_y = rec.TedsData.Y_axis.Valid ? rec.TedsData.Y_axis.Manufacturer : "";
                    string manufacturer_z = rec.TedsData.Z_axis.Valid ? rec.TedsData.Z_axis.Manufacturer : "";

                    // The model number joins the model, the version letter and a two-digit version
                    // number; D2 pads 3 to "03".
                    string modelNumber_x = rec.TedsData.X_axis.Valid ? $"{rec.TedsData.X_axis.ModelNumber}{rec.TedsData.X_axis.VersionLetter}{rec.TedsData.X_axis.VersionNumber:D2}" : "";
                    string modelNumber_y = rec.TedsData.Y_axis.Valid ? $"{rec.TedsData.Y_axis.ModelNumber}{rec.TedsData.Y_axis.VersionLetter}{rec.TedsData.Y_axis.VersionNumber:D2}" : "";
                    string modelNumber_z = rec.TedsData.Z_axis.Valid ? $"{rec.TedsData.Z_axis.ModelNumber}{rec.TedsData.Z_axis.VersionLetter}{rec.TedsData.Z_axis.VersionNumber:D2}" : "";

                    string serialNumber_x = rec.TedsData.X_axis.Valid ? rec.TedsData.X_axis.SerialNumber : "";
                    string serialNumber_y = rec.TedsData.Y_axis.Valid ? rec.TedsData.Y_axis.SerialNumber : "";
                    string serialNumber_z = rec.TedsData.Z_axis.Valid ? rec.TedsData.Z_axis.SerialNumber : "";

                    double sensitivity_x = rec.TedsData.X_axis.Valid ? rec.TedsData.X_axis.Sensitivity : double.NaN;
                    double sensitivity_y = rec.TedsData.Y_axis.Valid ? rec.TedsData.Y_axis.Sensitivity : double.NaN;
                    double sensitivity_z = rec.TedsData.Z_axis.Valid ? rec.TedsData.Z_axis.Sensitivity : double.NaN;

                    // Each call writes at row and then advances it, so the four TEDS rows land one
                    // below another.
                    AddSummaryRow(ws, row++, 1, "   Manufacturer", manufacturer_x, manufacturer_y, manufacturer_z, "", "", "", "", "");
                    AddSummaryRow(ws, row++, 1, "   Model Number", modelNumber_x, modelNumber_y, modelNumber_z, "", "", "", "", "");
                    AddSummaryRow(ws, row++, 1, "   Serial Number", serialNumber_x, serialNumber_y, serialNumber_z, "", "", "", "", "");
                    AddSummaryRow(ws, row++, 1, "   Sensitivity [mV/(m/s\u00b2)]", (float)sensitivity_x, (float)sensitivity_y, (float)sensitivity_z, default(float?), "", float.PositiveInfinity, "");

                    // Centers and colors dark blue from startRow through the row just past
                    // Sensitivity. The following row++ then leaves a blank row.
                    ws.Range(startRow, 2, row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Range(startRow, 1, row, 6).Style.Font.FontColor = XLColor.DarkBlue;
                    row++;
                }
            }

            double x, y, z;
            x = y = z = 0.0;

            // The plain Sensitivity row is written when there is no TEDS data or any axis lacks
            // valid data. With all three axes valid, the TEDS block above already shows
            // sensitivity. Without TEDS data all three values are NaN.
            if (rec.TedsData == null
                || !rec.TedsData.X_axis.Valid
                || !rec.TedsData.Y_axis.Valid
                || !rec.TedsData.Z_axis.Valid)
            {
                cell = "Sensitivity" + this.GetSensitivityUnits(rec);
                x = rec.TedsData != null ? rec.TedsData.X_axis.Sensitivity : double.NaN;
                y = rec.TedsData != null ? rec.TedsData.Y_axis.Sensitivity : double.NaN;
                z = rec.TedsData != null ? rec.TedsData.Z_axis.Sensitivity : double.NaN;

                AddSummaryRow(ws, row, startCol, cell, (float)x, (float)y, (float)z, default(float?), "", float.PositiveInfinity, "");
                // Sensitivity values use the f2 format and are centered under the x, y, z
                // headings.
                ws.Range(row, 2, row, 4).Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.f2, false)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                row++;
            }

            string weightX = "";
            string weightY = "";
            string weightZ = "";

            cell = "Weighting";
            weightX = rec.Weight_X.ToString();
            weightY = rec.Weight_Y.ToString();
            weightZ = rec.Weight_Z.ToString();
            AddSummaryRow(ws, row, startCol, cell, weightX, weightY, weightZ);
            ws.Range(row, 2, row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;

            // k-Factors show only in Accumulative mode with no integration, and they use Sum_X/Y/Z
            // at four decimals. HVM0 also lists the same fields at two decimals as Sum Factor
            // below.
            if (rec.Mode == OperatingMode.Accumulative && rec.Integration == IntMethod.None)
            {
                cell = "k-Factors";
                weightX = rec.Sum_X.ToString("0.0000");
                weightY = rec.Sum_Y.ToString("0.0000");
                weightZ = rec.Sum_Z.ToString("0.0000");
                AddSummaryRow(ws, row, startCol, cell, weightX, weightY, weightZ);
                ws.Range(row, 2, row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
            }

            if (rec.DeviceType == HvmType.HVM0)
            {
                cell = "Sum Factor";       // !!!!!!!!!!NOT LOCALIZED!!!!!!!
                weightX = rec.Sum_X.ToString("0.00");
                weightY = rec.Sum_Y.ToString("0.00");
                weightZ = rec.Sum_Z.ToString("0.00");
                AddSummaryRow(ws, row, startCol, cell, weightX, weightY, weightZ);
                row++;

                cell = "Gain (dB)";         // !!!!!!!!!!!!NOT LOCALIZED!!!!!!!!!
                weightX = GetGain(rec.Gain_X);
                weightY = GetGain(rec.Gain_Y);
                weightZ = GetGain(rec.Gain_Z);
                AddSummaryRow(ws, row, startCol, cell, weightX, weightY, weightZ);
                row++;

                cell = "AC/DC Output";  // !!!!!!!!!!NOT LOCALIZED!!!!!!!!!!
                // Enum names are shown with underscores turned into spaces.
                weightX = rec.AcDcOut_X.ToString().Replace("_", " ");
                weightY = rec.AcDcOut_Y.ToString().Replace("_", " ");
                weightZ = rec.AcDcOut_Z.ToString().Replace("_", " ");
                AddSummaryRow(ws, row, startCol, cell, weightX, weightY, weightZ);
                row++;

                // Centers the three HVM0 rows just written: Sum Factor, Gain and AC/DC Output.
                ws.Range(row - 3, 2, row - 1, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
        }
        /// <summary>
        /// Writes Calibration Check Data only when at least one check has a timestamp after the
        /// Unix epoch. Default DateTime values fall before it, so a record without checks adds no
        /// section.
        /// </summary>
        private void InsertCalCheckData(HvmRecord rec, IXLWorksheet ws, ref int row)
        {
            int startCol = 1;
            string cell = string.Empty;
            int startRow;
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            //Avoids exception when HVM does not have CalCheckData
            if ((rec.CalCheckBefore.timestamp > epoch) || (rec.CalCheckAfter.timestamp > epoch))
            {
                try
                {
                    {
                        //*****************************************
                        //  Calibration Check Results
                        //*****************************************
                        row++;  // Start on new row for next data (leave blank row)
                        cell = "Calibration Check Data";    // NOT LOCALIZED
                        AddSectionHeadingRow(ws, row, startCol, cell, startCol + DefaultColumnWidth);
                        row++;

                        // Column heads: B date, C time, D reference, E to G the x/y/z RMS values
                        // and H units.
                        AddSummaryRow(ws, row, startCol, string.Empty, 
                                      "Date",
                                      "Time",
                                      "Reference", "x RMS", "y RMS", "z RMS", "Units");

                        // Add sub-heading and format row
                        AddSubSectionHeadingRow(ws, row, 2, "Date", 8);
                        ws.Range(row, 1, row, 8).Style.Font.SetBold(true).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                        row++;

                        startRow = row;

                        if (rec.CalCheckBefore.timestamp > epoch)
                        {
                        cell = "Before Measurement"; // NOT LOCALIZED
                        // The same timestamp fills both the Date and the Time cell. Reference and
                        // RMS values are cast to float before they are written.
                        AddSummaryRow(ws, row, startCol, cell,
                                      rec.CalCheckBefore.timestamp, rec.CalCheckBefore.timestamp, (float)rec.CalCheckBefore.reference, 
                                      (float)rec.CalCheckBefore.xRms, (float)rec.CalCheckBefore.yRms, (float)rec.CalCheckBefore.zRms, "m/s²");

                            // Each axis RMS cell (E, F, G) is filled with the color for its own
                            // result, chosen by StatusColor.
                            ws.Range(row, 5, row, 5).Style.Fill.BackgroundColor = this.StatusColor(rec.CalCheckBefore.xResult);
                            ws.Range(row, 6, row, 6).Style.Fill.BackgroundColor = this.StatusColor(rec.CalCheckBefore.yResult);
                            ws.Range(row, 7, row, 7).Style.Fill.BackgroundColor = this.StatusColor(rec.CalCheckBefore.zResult);
                            row++;
                        }

                        // The After row is skipped when its timestamp equals the Before timestamp,
                        // so a single check is not listed twice.
                        if (rec.CalCheckAfter.timestamp > epoch && rec.CalCheckAfter.timestamp != rec.CalCheckBefore.timestamp)
                        {
                            cell = "After Measurement";   // NOT LOCALIZED
                            AddSummaryRow(ws, row, startCol, cell,
                                          rec.CalCheckAfter.timestamp, rec.CalCheckAfter.timestamp, (float)rec.CalCheckAfter.reference, 
                                          (float)rec.CalCheckAfter.xRms, (float)rec.CalCheckAfter.yRms, (float)rec.CalCheckAfter.zRms, "m/s²");

                            ws.Range(row, 5, row, 5).Style.Fill.BackgroundColor = this.StatusColor(rec.CalCheckAfter.xResult);
                            ws.Range(row, 6, row, 6).Style.Fill.BackgroundColor = this.StatusColor(rec.CalCheckAfter.yResult);
                            ws.Range(row, 7, row, 7).Style.Fill.BackgroundColor = this.StatusColor(rec.CalCheckAfter.zResult);
                            row++;
                        }

                        // Format CalCheckData cell borders (always executes)
                        ws.Range(startRow, 8, row - 1, 8).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                        // At least one check row is always written here. The outer test guarantees
                        // one timestamp past the epoch, and After is skipped only when it equals a
                        // Before that is then written. So startRow through row - 1 is never empty.
                        ws.Range(startRow, 8, row - 1, 8).Style.Font.SetFontColor(XLColor.DimGray);
                        ws.Range(startRow, 5, row - 1, 7).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
                        ws.Range(startRow, 5, row - 1, 7).Style.Border.InsideBorderColor = XLColor.FromArgb(2144393189);
                        ws.Range(startRow, 5, row - 1, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Hair;
                        ws.Range(startRow, 5, row - 1, 7).Style.Border.OutsideBorderColor = XLColor.FromArgb(2144393189);

                        //Apply general formatting
                        ws.Range(startRow, 4, row - 1, 7).Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(BrireTo.SDK.LorvaDex.Core.FormatType.f1, false));
                        // Refits every column of the Summary sheet. CreateSummaryExport refits
                        // again later and then fixes B to E at 12.
                        ws.Columns().AdjustToContents();
                        ws.Range(startRow, 2, row - 1, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    }
                }
                catch (Exception e)
                {
                    // Errors in this section are logged to the console and swallowed, so the rest
                    // of the Summary sheet is still written.
                    System.Console.WriteLine("InsertOverallData() generated an exception: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Fill color for a calibration result: pale green for Passed, the same light red for both
        /// Failed and Error, and gray for any other value.
        /// </summary>
        private XLColor StatusColor(CalCheckResult status)
        {
            XLColor returnValue;

            switch (status)
            {
                case CalCheckResult.Passed:
                    returnValue = XLColor.FromArgb(255, 152, 251, 152);
                    break;
                case CalCheckResult.Failed:
                    returnValue = XLColor.FromArgb(255, 240, 128, 128);
                    break;
                case CalCheckResult.Error:
                    returnValue = XLColor.FromArgb(255, 240, 128, 128);
                    break;
                default:
                    returnValue = XLColor.FromArgb(176, 176, 176);
                    break;
            }
            return returnValue;
        }
        private void InsertOverallData(HvmRecord rec, IXLWorksheet ws, ref int row)
        {
            int startCol = 1;
            string cell = string.Empty;
            string value = string.Empty;
            int startRow;
            try
            {
                {
                    //*****************************************
                    //  Overall Data
                    //*****************************************
                    row++;  // Start on new row for next data (leave blank row)
                    cell = "Overall Data"; // NOT LOCALIZED
                    AddSectionHeadingRow(ws, row, startCol, cell, startCol + DefaultColumnWidth);
                    row++;

                    // Start Date and Time 
                    cell = "Start Date and Time"; // NOT LOCALIZED
                    // MMM is taken from the thread culture; two spaces separate the date and the
                    // time.
                    value = rec.MeasStartTime.ToString("yyyy-MMM-dd  HH:mm:ss");
                    AddSummaryRow(ws, row, startCol, cell, value);
                    row++;

                    // Run Time (hh:mm:ss)                           // NOT LOCALIZED
                    cell = "Run Time (hh:mm:ss)";   // Not Localized?!
                    // Under a day, 3,725 s shows as 01:02:05. From SecondsPerDay up, whole days
                    // are printed separately and the hour field stays below 24.
                    TimeSpan runTime = TimeSpan.FromSeconds(rec.RunTimeSeconds);
                    if (rec.RunTimeSeconds >= LDConstants.SecondsPerDay)
                    {
                        //Display HH > 24 e.g. "4 Day(s)  20:29:24"
                        value = string.Format("{0:D1} Day(s)  {1:D2}:{2:D2}:{3:D2}", runTime.Days, runTime.Hours, runTime.Minutes, runTime.Seconds);
                    }
                    else
                    {
                        //Display HH:MM:SS normally
                        value = string.Format("{0:D2}:{1:D2}:{2:D2}", runTime.Hours, runTime.Minutes, runTime.Seconds);
                    }
                    AddSummaryRow(ws, row, startCol, cell, value);
                    row++;

                    row++;  // Leave blank row
                    // Header row of the metrics table: B x, C y, D z, E Sum and F Units.
                    AddSummaryRow(ws, row, startCol, string.Empty, "x", "y", "z", "Sum", "Units", "", "", ""); // These are not localized.
                    AddSubSectionHeadingRow(ws, row, 2, "x", 6);
                    ws.Range(row, 1, row, 6).Style.Font.SetBold(true).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    row++;

                    // beginDataRow keeps the first metric row for the overload scan at the end.
                    // startRow is reused for each block of rows to scope its formatting.
                    startRow = row;      // Save start row for cell formatting; update afterwards
                    beginDataRow = row;

                    // aEQ or vEQ
                    cell = rec.Integration == IntMethod.ZC ? "dRMS" : rec.Integration == IntMethod.Real ? "vRMS" : "aRMS";
                    AddSummaryRow(ws, row, startCol, cell, (float)rec.OvAeqX, (float)rec.OvAeqY, (float)rec.OvAeqZ, (float)rec.OvAeqSum, rec.SelectedUnitsString);
                    rec.OvAeqRow = row;
                    row++;

                    cell = rec.Integration == IntMethod.ZC ? "dMAX" : rec.Integration == IntMethod.Real ? "vMAX" : "MTVV";
                    AddSummaryRow(ws, row, startCol, cell, (float)rec.OvAmaxX, (float)rec.OvAmaxY, (float)rec.OvAmaxZ, (float)rec.OvAmaxSum, rec.SelectedUnitsString);
                    rec.OvAmaxRow = row;
                    row++;

                    cell = rec.Integration == IntMethod.ZC ? "dPEAK" : rec.Integration == IntMethod.Real ? "vPEAK" : "aPEAK";
                    AddSummaryRow(ws, row, startCol, cell, (float)rec.OvAmpX, (float)rec.OvAmpY, (float)rec.OvAmpZ, (float)rec.OvAmpSum, rec.SelectedUnitsString);
                    rec.OvAmpRow = row;
                    row++;

                    cell = rec.Integration == IntMethod.ZC ? "dMIN" : rec.Integration == IntMethod.Real ? "vMIN" : "aMIN";
                    AddSummaryRow(ws, row, startCol, cell, (float)rec.OvAminX, (float)rec.OvAminY, (float)rec.OvAminZ, (float)rec.OvAminSum, rec.SelectedUnitsString);

                    //Align and format those descriptions
                    ws.Range(startRow, 2, row, 5).Style.NumberFormat.SetFormat("0.0000").Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    //Scientific formatting
                    if ((float)rec.OvAminX >= 0.0001 && (float)rec.OvAminX < 1000) //If > .0001
                    {
                        // The min row keeps 0.0000 only when the x minimum lies in [0.0001, 1000).
                        // For example, 0.00005 or 1500 switch the whole row to the built-in format
                        // with id 11.
                        ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0.0000");
                    }
                    else //else use scientific formatting.
                    {
                        ws.Range(row, 2, row, 5).Style.NumberFormat.NumberFormatId = 11;   // .NET ID 11 = 0.00e0        
                    }


                    // The Units column of the four basic metric rows is centered and set in dim
                    // gray.
                    ws.Range(startRow, 6, row, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    ws.Range(startRow, 6, row, 6).Style.Font.SetFontColor(XLColor.DimGray);

                    rec.OvAminRow = row;
                    row++;

                    startRow = row;

                    // Dynamic mode lists A(1), A(2), A(4) and A(8), an optional A(8) Act., A(8)
                    // Exp. and Exposure Points. Accumulative mode with no integration lists A(8),
                    // the optional A(8) Act., A(8) Exp., VDV and Exposure Points. Any other mode
                    // adds nothing here.
                    if (rec.Mode == OperatingMode.Dynamic)  // HVM Dynamic Mode
                    {
                        cell = "A(1)";
                        AddSummaryRow(ws, row, startCol, cell, (float)rec.A1X, (float)rec.A1Y, (float)rec.A1Z, (float)rec.A1Sum, rec.SelectedUnitsString);
                        rec.A1Row = row;
                        row++;

                        cell = "A(2)";
                        AddSummaryRow(ws, row, startCol, cell, (float)rec.A2X, (float)rec.A2Y, (float)rec.A2Z, (float)rec.A2Sum, rec.SelectedUnitsString);
                        rec.A2Row = row;
                        row++;

                        cell = "A(4)";
                        AddSummaryRow(ws, row, startCol, cell, (float)rec.A4X, (float)rec.A4Y, (float)rec.A4Z, (float)rec.A4Sum, rec.SelectedUnitsString);
                        rec.A4Row = row;
                        row++;

                        cell = "A(8)";
                        AddSummaryRow(ws, row, startCol, cell, (float)rec.A8X, (float)rec.A8Y, (float)rec.A8Z, (float)rec.A8Sum, rec.SelectedUnitsString);
                        ws.Range(startRow, 2, row, 5).Style.NumberFormat.SetFormat("0.0000");
                        // Remember this row for future use
                        rec.A8Row = row;
                        row++;

                        // Dynamic mode has "Actual" duration row displayed ... only for fractional 
                        if (!rec.Model.Contains("HVM1") && rec.DeviceType != HvmType.HVM0)
                        {
                            // A(8) Act. appears only when the model string lacks "HVM1" and the
                            // device type is not HVM0.
                            cell = "A(8) Act."; // Not Localized
                            AddSummaryRow(ws, row, startCol, cell, (float)rec.A8ActX, (float)rec.A8ActY, (float)rec.A8ActZ, (float)rec.A8ActSum, "Hours", 24, ">24");
                            ws.Range(startRow, 2, row, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                            ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0.000");

                            // Remember this row for future use
                            rec.A8ActRow = row;
                            row++;
                        }

                        cell = "A(8) Exp."; // Not Localized
                        AddSummaryRow(ws, row, startCol, cell, (float)rec.A8ExpX, (float)rec.A8ExpY, (float)rec.A8ExpZ, (float)rec.A8ExpSum, "Hours", 24, ">24");
                        ws.Range(startRow, 2, row, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                        ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0.000");

                        // Remember this row for future use
                        rec.A8ExpRow = row;
                        row++;

                        cell = "Exposure Points";   // not localized
                        // Only the Sum cell is filled; the null x, y and z values leave those
                        // cells empty.
                        AddSummaryRow(ws, row, startCol, cell, default(float?), default(float?), default(float?), rec.PE_Sum, "Points");
                        ws.Cell(row, 5).Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(BrireTo.SDK.LorvaDex.Core.FormatType.g3, false)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                        ws.Range(startRow, startCol, row, startCol).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                        ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0");
                        row++;
                    }
                    else if (rec.Mode == OperatingMode.Accumulative && rec.Integration == IntMethod.None)   // HVM Accumulative Mode, No integration
                    {
                        cell = "A(8)";
                        AddSummaryRow(ws, row, startCol, cell, (float)rec.A8X, (float)rec.A8Y, (float)rec.A8Z, (float)rec.A8Sum, rec.SelectedUnitsString);
                        rec.A8Row = row;
                        ws.Row(row).Style.NumberFormat.SetFormat("0.0000");
                        row++;

                        // Accumulative mode has "Actual" duration row displayed only for fractional
                        if (!rec.Model.Contains("HVM1") && rec.DeviceType != HvmType.HVM0)
                        {
                            cell = "A(8) Act.";    // Not Localized
                            AddSummaryRow(ws, row, startCol, cell, (float)rec.A8ActX, (float)rec.A8ActY, (float)rec.A8ActZ, (float)rec.A8ActSum, "Hours", 24,">24");
                            ws.Range(startRow, 2, row, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                            ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0.00");

                            // Remember this row for future use
                            rec.A8ActRow = row;
                            row++;
                        }

                        cell = "A(8) Exp."; // Not Localized
                        AddSummaryRow(ws, row, startCol, cell, (float)rec.A8ExpX, (float)rec.A8ExpY, (float)rec.A8ExpZ, (float)rec.A8ExpSum, "Hours", 24, ">24");
                        rec.A8ExpRow = row;
                        ws.Row(row).Style.NumberFormat.SetFormat("0.00");
                        row++;

                        cell = "VDV";
                        AddSummaryRow(ws, row, startCol, cell, (float)rec.OvVdvX, (float)rec.OvVdvY, (float)rec.OvVdvZ, (float)rec.OvVdvSum, "m/s^1.75");
                        rec.OvVdvRow = row;
                        ws.Row(row).Style.NumberFormat.SetFormat("0.0000");
                        row++;

                        cell = "Exposure Points"; // Not Localized
                        AddSummaryRow(ws, row, startCol, cell, default(float?), default(float?), default(float?), rec.PE_Sum, "Points");
                        
                        ws.Range(row, 5, row, 5).Style.NumberFormat.SetFormat("0");
                        row++;
                    }

                    //Align and format those descriptions
                    ws.Range(startRow - 1, 6, row, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    // startRow now points at the first mode-specific row. Its Units column is set
                    // in dim gray, and the value columns B to E are centered.
                    ws.Range(startRow, 6, row, 6).Style.Font.SetFontColor(XLColor.DimGray);
                    ws.Range(startRow, 2, row, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                    //Overload if >Threshold...
                    int triIndex = 2;
                    // The scan covers columns B to I (2 to 9) of every row from beginDataRow up
                    // to, but not including, row.
                    int maxIndex = 10;
                    for (int time = beginDataRow; time < row; time++)
                    {
                        for (int xyzIndex = triIndex; xyzIndex < maxIndex; xyzIndex++)
                        {
                            try
                            {
                                // GetValue<Single> throws for cells it cannot read as a number,
                                // such as unit text, and the empty catch skips them. So only
                                // numeric values above OverloadThreshold change. With a threshold
                                // of 100, an aRMS of 150 becomes "Over".
                                if (ws.Cell(time, xyzIndex).GetValue<Single>() > rec.OverloadThreshold)
                                {
                                    ws.Cell(time, xyzIndex).SetValue("Over");
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("InsertOverallData() generated an exception: " + e.Message);
            }
        }

        /// <summary>
        /// Creates sheet for time history data.
        /// </summary>
        /// 
        /// <param name="rec">Hvm data to be exported</param>
        /// <param name="wb">Excel workbook</param>
        /// 
        public void CreateTimeHistoryExport(HvmRecord rec, XLWorkbook wb, out DataTable dt, SpreadsheetTab tab)
        {
            // Builds the DataTable layout for the requested tab, then adds one sheet per block of
            // up to MaxExcelRows slots. Each sheet gets headings, header colors, freeze panes,
            // date and time formats and the overload and underrange conditional formats. No data
            // rows are written here; WriteWorksheetViaSax fills them later from dt and has to
            // split the slots the same way.
            this.OverloadRows.Clear();

            string sheetName = string.Empty;
            List<string[]> headings = new List<string[]>();
            string[] obaHeadings = null;

            // Break the time history up into tabs of at most the maximum number of Excel rows
            int maxSlots = SlmConstants.MaxExcelRows;
            // Slot count for the whole record. Each sheet's conditional-format ranges are sized
            // to its own share of rows.
            int remainingRecords = rec.NumberOfTimeSlots;
            int numSlots = remainingRecords;
            // With zero time slots this is 0, so no sheet is added and dt is set to null after the
            // loop.
            int numberOfTabs = (int)Math.Ceiling((double)rec.NumberOfTimeSlots / maxSlots);
            
            // We know we have at least one TimeHistory tab....
            switch (tab)
            {
                case SpreadsheetTab.TimeHistoryOBAFull:
                    // All four OBA tabs build the same table and headings; the tab only picks the
                    // sheet name from TabNames[1] to TabNames[4].
                    dt = BuildObaDataTable(rec, out obaHeadings);
                    sheetName = HvmConstants.TabNames[1];
                    break;
                case SpreadsheetTab.TimeHistoryOBAThird:
                    dt = BuildObaDataTable(rec, out obaHeadings);
                    sheetName = HvmConstants.TabNames[2];
                    break;
                case SpreadsheetTab.TimeHistoryOBAFullX:
                    dt = BuildObaDataTable(rec, out obaHeadings);
                    sheetName = HvmConstants.TabNames[3];
                    break;
                case SpreadsheetTab.TimeHistoryOBAThirdX:
                    dt = BuildObaDataTable(rec, out obaHeadings);
                    sheetName = HvmConstants.TabNames[4];
                    break;
                default:
                    dt = BuildTimeHistoryDataTable(rec);
                    sheetName = HvmConstants.TabNames[0];
                    break;
            }

            string baseSheetName = sheetName;

            for (int i = 0; i < numberOfTabs; i++)
            {
                // tabSlots is this sheet's share of the slots; every sheet except the last gets
                // maxSlots.
                int tabSlots = Math.Min(numSlots, maxSlots);
                numSlots -= tabSlots;

                // If more than one tab, rename the current tab
                if (numberOfTabs > 1)
                {
                    // With more than one sheet, the names get a 1-based suffix after a space.
                    // WriteWorksheetViaSax rebuilds the same names to find the sheet parts.
                    sheetName = string.Format("{0} {1}", baseSheetName, i + 1);
                }

                var ws = wb.Worksheets.Add(sheetName);

                // Configure row of column labels
                headings.Clear();
                // Time History uses the DataTable's column names as headings. OBA tabs use the
                // separate heading array, which keeps the bare band labels without the _F/_T
                // suffixes the table needs for unique names.
                if (obaHeadings == null)
                {
                    // The list is cleared for each sheet, so every tab gets a single heading row.
                    headings.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
                }
                else
                {
                    headings.Add(obaHeadings);
                }

                // Time History headings go in row 1. OBA headings go in row 2, which leaves row 1
                // for the merged RMS and Peak titles. WriteWorksheetViaSax copies exactly one or
                // two heading rows to match.
                if (baseSheetName == HvmConstants.TabNames[0])
                {
                    ws.Cell(1, 1).InsertData(headings);
                }
                else
                {
                    ws.Cell(2, 1).InsertData(headings);
                }

                // AdjustToContents(1, 1) fits the widths to row 1 only; columns from C on are
                // later given fixed widths anyway.
                ws.Columns().AdjustToContents(1, 1);

                if (baseSheetName == HvmConstants.TabNames[0])
                {                 
                    // Format the colors on the Time History header row
                    string range = "";
                    // The header fill spans the Time History columns. For an HVM1 record in a
                    // non-accumulative mode these are Date, Time, eight RMS/Peak columns,
                    // Overload, Underrange and Offset, which makes 13 (A:M). Annotation adds one
                    // more, and the four VDV columns of Accumulative mode give A:Q or A:R.
                    if (rec.MeterNotesList.Count > 0 )
                    {
                        range = rec.Mode == OperatingMode.Accumulative ? "A1:R1" : "A1:N1";
                    }
                    else
                    {
                        range = rec.Mode == OperatingMode.Accumulative ? "A1:Q1" : "A1:M1";
                    }

                    ws.Range(range).Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                    ws.Range(range).Style.Font.FontColor = XLColor.GhostWhite;
                }
                else
                {                    
                    // Format the colors on Oba metric header rows
                    ws.Range("A1:B2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                    ws.Range("A1:B2").Style.Font.FontColor = XLColor.GhostWhite;

                    // The unit text comes from SelectedUnits with no integration and appears in
                    // the merged RMS and Peak titles.
                    string units = HvmTranslatorBase.ProcessUnits(rec.SelectedUnits, IntMethod.None);
                    if (rec.FullOba)
                    {
                        // Full-octave layout: RMS titles are merged over C:O (13 bands), column P
                        // is left blank, and Peak titles are merged over Q:AC. Only row 1 of each
                        // range is merged.
                        ws.Range("C1:O2").Row(1).Merge();
                        ws.Range("C1:O2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("C1:O2").Style.Font.FontColor = XLColor.GhostWhite;

                        ws.Range("Q1:AC2").Row(1).Merge();
                        ws.Range("Q1:AC2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("Q1:AC2").Style.Font.FontColor = XLColor.GhostWhite;

                        ws.Cell(1, 3).Value = string.Format("RMS ({0}),  1/1 Octave (Hz)", units);
                        ws.Cell(1, 17).Value = string.Format("Peak ({0}),  1/1 Octave (Hz)", units);
                    }

                    if (!rec.FullOba && rec.ThirdOba)
                    {
                        // Third-octave layout without full-octave data: RMS over C:AO (39 bands),
                        // a blank column AP, and Peak over AQ:CC.
                        ws.Range("C1:AO2").Row(1).Merge();
                        ws.Range("C1:AO2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("C1:AO2").Style.Font.FontColor = XLColor.GhostWhite;

                        ws.Range("AQ1:CC2").Row(1).Merge();
                        ws.Range("AQ1:CC2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("AQ1:CC2").Style.Font.FontColor = XLColor.GhostWhite;

                        ws.Cell("C1").Value = string.Format("RMS ({0}),  1/3 Octave (Hz)", units);
                        ws.Cell("AQ1").Value = string.Format("Peak ({0}),  1/3 Octave (Hz)", units);
                    }

                    if (rec.FullOba && rec.ThirdOba)
                    {
                        // With both kinds of data, the third-octave titles follow the full-octave
                        // block after the blank AD: RMS over AE:BQ, a blank BR, and Peak over
                        // BS:DE.
                        ws.Range("AE1:BQ2").Row(1).Merge();
                        ws.Range("AE1:BQ2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("AE1:BQ2").Style.Font.FontColor = XLColor.GhostWhite;

                        ws.Range("BS1:DE2").Row(1).Merge();
                        ws.Range("BS1:DE2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("BS1:DE2").Style.Font.FontColor = XLColor.GhostWhite;

                        ws.Cell("AE1").Value = string.Format("RMS ({0}),  1/3 Octave (Hz)", units);
                        ws.Cell("BS1").Value = string.Format("Peak ({0}),  1/3 Octave (Hz)", units);
                    }

                    // Now freeze out date and time data on OBA tabs ...
                    ws.SheetView.FreezeColumns(2);
                }

                // Format time history date and time as date/time
                // Not localized
                ws.Column(1).Style.DateFormat.Format = PreferredDateFormat;
                // Both columns receive the same full timestamp, and these formats make A show the
                // date part and B the time part.
                ws.Column(2).Style.DateFormat.Format = PreferredTimeFormat;                

                // -------------------------------------------------------------------
                //
                // Conditional Formatting: gray for underrange, red for overload
                //
                // -------------------------------------------------------------------

                // Conditional formatting criteria
                string containsFormat = "=ISNUMBER(SEARCH(\"{0}\",{1}))";
                // This rule marks the Sum column when the row's Overload text contains X, Y or Z,
                // that is, when any axis overloaded.
                string containsOverFormat = "=OR(ISNUMBER(SEARCH(\"X\",{0})),ISNUMBER(SEARCH(\"Y\",{0})),ISNUMBER(SEARCH(\"Z\",{0})))";       

                // Build the tab-localized criteria
                string criteriaOver = string.Format(containsFormat, "{0}", rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "O2" : "K2");
                // Formatting is done in two stages. "{0}" is passed back in as the first argument,
                // so criteriaOver keeps a placeholder for the axis letter;
                // =ISNUMBER(SEARCH("{0}",K2)) later becomes =ISNUMBER(SEARCH("X",K2)). The flag
                // cells are O2/P2 for HVM1 Accumulative, where three VDV columns push Overload and
                // Underrange to O and P, and K2/L2 otherwise.
                string criteriaAnyOver = string.Format(containsOverFormat, rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "O2" : "K2");

                string criteriaGray = string.Format(containsFormat, "{0}", rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "P2" : "L2");

                // Add the ranges and conditions
                string criteria = string.Format(criteriaOver, "X");
                // The references carry no $, so Excel shifts them for each row, and the test on
                // row 5 reads K5 (or O5). The range ends at tabSlots + 1 because data starts on
                // row 2, so 500 slots give C2:C501. These rules are added on OBA tabs as well,
                // with the same cell letters.
                string overRangeX = (rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "C2:C" : "C2:C") + (tabSlots + 1).ToString();
                ws.Range(overRangeX).AddConditionalFormat().WhenIsTrue(criteria).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.g5, false);

                criteria = string.Format(criteriaOver, "Y");
                string overRangeY = (rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "F2:F" : "E2:E") + (tabSlots + 1).ToString();
                ws.Range(overRangeY).AddConditionalFormat().WhenIsTrue(criteria).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.g5, false);

                criteria = string.Format(criteriaOver, "Z");
                string overRangeZ = (rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "I2:I" : "G2:G") + (tabSlots + 1).ToString();
                ws.Range(overRangeZ).AddConditionalFormat().WhenIsTrue(criteria).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.g5, false);

                string overRangeSum = (rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "L2:L" : "I2:I") + (tabSlots + 1).ToString();
                // The Sum RMS cell uses the any-axis test instead of a single axis letter.
                ws.Range(overRangeSum).AddConditionalFormat().WhenIsTrue(criteriaAnyOver).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.g5, false);

                // Add Underrange criteria - gray out an underrange cell below x, y, z
                criteria = string.Format(criteriaGray, "X");
                // The underrange rules turn an axis RMS cell light gray with black text when the
                // Underrange column contains that axis letter.
                ws.Range((rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "C2:C" : "C2:C") + (tabSlots + 1).ToString()).AddConditionalFormat().WhenIsTrue(criteria).Fill.SetBackgroundColor(XLColor.LightGray).Font.SetFontColor(XLColor.Black).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.g5, false);

                criteria = string.Format(criteriaGray, "Y");
                ws.Range((rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "F2:F" : "E2:E") + (tabSlots + 1).ToString()).AddConditionalFormat().WhenIsTrue(criteria).Fill.SetBackgroundColor(XLColor.LightGray).Font.SetFontColor(XLColor.Black).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.g5, false);

                criteria = string.Format(criteriaGray, "Z");
                ws.Range((rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1 ? "I2:I" : "G2:G") + (tabSlots + 1).ToString()).AddConditionalFormat().WhenIsTrue(criteria).Fill.SetBackgroundColor(XLColor.LightGray).Font.SetFontColor(XLColor.Black).NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.g5, false);

                // Header row formatting
                ws.Row(1).Style.NumberFormat.Format = "General";
                ws.Row(1).Style.Font.SetBold(false);
                ws.Row(1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                // Change the font color for whole invalid data sets
                
                ws.Range(1, 1, tabSlots + 2, 14).AddConditionalFormat()
                                                                .WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05)
                                                                    .Font.SetFontColor(XLColor.LightGray);

                // colCount is the last used column, taken from the heading rows written above.
                // Every column from C up to it gets a fixed width in the branches below.
                int colCount = ws.RangeUsed().LastColumn().ColumnNumber();
                if (baseSheetName == HvmConstants.TabNames[0])
                {
                    // TIME HISTORY
                    ws.SheetView.FreezeRows(1);
                    // Time History data columns are 10 wide; the OBA branch uses 8 and freezes two
                    // heading rows instead of one.
                    ws.Columns(3, colCount).Width = 10;
                }
                else
                {
                    // OBA TIME HISTORY
                    ws.Row(2).Style.NumberFormat.Format = "General";
                    ws.Row(2).Style.Font.SetBold(false); 
                    ws.Row(2).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                    // Freeze OBA metric headings rows
                    ws.SheetView.FreezeRows(2);

                    // Format column widths for OBA tabs
                    ws.Columns(3, colCount).Width = 8;
                }

                // Columns A and B, which hold the date and the time, are 10 wide on every tab.
                ws.Column(1).Width = 10;
                ws.Column(2).Width = 10;
            }
            // No time slots, no sheet: then no table was built.
            if (numberOfTabs == 0) dt = null;

        }
        /// <summary>
        /// Defines the Time History columns in the order BuildTimeHistoryDataRecord fills them.
        /// After Date and Time come RMS, Peak and (HVM1 Accumulative only) VDV for x, y, z and Sum.
        /// Then follow Overload, Underrange (HVM1 only), Annotation (HVM1 with meter notes only)
        /// and Offset. No rows are added here.
        /// </summary>
        public DataTable BuildTimeHistoryDataTable(HvmRecord rec)
        {
            DataTable dt = new DataTable();

            string header = string.Empty;

            header = "Date";
            AddColumn(dt, header, typeof(DateTime));
            DateTimeColumns.Add(dt.Columns.Count);

            header = "Time";
            AddColumn(dt, header, typeof(DateTime));
            DateTimeColumns.Add(dt.Columns.Count);
            
            header = "x RMS";
            AddColumn(dt, header, typeof(float));

            header = "x Peak";
            AddColumn(dt, header, typeof(float));

            if (rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1)
            {
                header = "x VDV";
                AddColumn(dt, header, typeof(float));
            }

            header = "y RMS";
            AddColumn(dt, header, typeof(float));

            header = "y Peak";
            AddColumn(dt, header, typeof(float));

            if (rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1)
            {
                header = "y VDV";
                AddColumn(dt, header, typeof(float));
            }

            header = "z RMS";
            AddColumn(dt, header, typeof(float));

            header = "z Peak";
            AddColumn(dt, header, typeof(float));

            if (rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1)
            {
                header = "z VDV";
                AddColumn(dt, header, typeof(float));
            }

            header = "Sum RMS";
            AddColumn(dt, header, typeof(float));

            header = "Sum Peak";
            AddColumn(dt, header, typeof(float));

            if (rec.Mode == OperatingMode.Accumulative && rec.DeviceType == HvmType.HVM1)
            {
                header = "Sum VDV";
                AddColumn(dt, header, typeof(float));
            }

            header = "Overload";
            AddColumn(dt, header, typeof(string));

            if (rec.DeviceType == HvmType.HVM1)
            {
                header = "Underrange";
                AddColumn(dt, header, typeof(string));
            }

            if (rec.DeviceType == HvmType.HVM1 && rec.MeterNotesList.Count > 0)
            {
                header = "Annotation";
                AddColumn(dt, header, typeof(string));
            }

            header = "Offset";
            AddColumn(dt, header, typeof(string));

            return dt;
        }
        /// <summary>
        /// Fills one DataRow for time slot index by position, and col ends one past the last column
        /// written. For HVM1, or a model string containing "HVM2", it also writes overload and
        /// underrange letters, plus the text of the next unused meter note when that note falls
        /// inside this slot. meterNoteIndex is shared by the caller across rows and only moves
        /// forward.
        /// </summary>
        public void BuildTimeHistoryDataRecord(HvmRecord rec, DataRow row, int index, ref int meterNoteIndex, ref int col)
        {
            DateTime recDateTime = rec.TimeStamp[index];

            col = 0;
            // The Date and Time columns get the same timestamp; the cell formats decide which part
            // shows.
            row[col++] = recDateTime;
            row[col++] = recDateTime;

            if (rec.DeviceType == HvmType.HVM1 || rec.Model.Contains("HVM2"))
            {
                bool isAccumulative = rec.Mode == OperatingMode.Accumulative;

                row[col++] = rec.HVMSampleData[index].RmsX;
                row[col++] = rec.HVMSampleData[index].PeakX;
                if (isAccumulative)
                {
                    // VDV values exist only on H2IntervalData, so in Accumulative mode each sample
                    // of this branch must be of that type.
                    row[col++] = ((H2IntervalData)rec.HVMSampleData[index]).vdvX;
                }

                row[col++] = rec.HVMSampleData[index].RmsY;
                row[col++] = rec.HVMSampleData[index].PeakY;
                if (isAccumulative)
                {
                    row[col++] = ((H2IntervalData)rec.HVMSampleData[index]).vdvY;
                }

                row[col++] = rec.HVMSampleData[index].RmsZ;
                row[col++] = rec.HVMSampleData[index].PeakZ;
                if (isAccumulative)
                {
                    row[col++] = ((H2IntervalData)rec.HVMSampleData[index]).vdvZ;
                }

                row[col++] = rec.HVMSampleData[index].RmsSum;
                row[col++] = rec.HVMSampleData[index].PeakSum;
                if (isAccumulative)
                {
                    // The Sum VDV column holds the largest of the three axis VDVs; 1.2, 3.4 and
                    // 2.0 give 3.4.
                    row[col++] = Math.Max(((H2IntervalData)rec.HVMSampleData[index]).vdvX, Math.Max(((H2IntervalData)rec.HVMSampleData[index]).vdvY, ((H2IntervalData)rec.HVMSampleData[index]).vdvZ));
                }

                var h2data = rec.HVMSampleData[index] as H2IntervalData;
                // Flags become letters in axis order, so overload on X and Z gives "XZ" and no
                // flags give an empty string. The conditional formats search this text for X, Y or
                // Z.
                string overload = (h2data.OverloadX ? "X" : "")
                        + (h2data.OverloadY ? "Y" : "")
                        + (h2data.OverloadZ ? "Z" : "");
                row[col++] = overload;

                string underrange = (h2data.UnderrangeX ? "X" : "")
                        + (h2data.UnderrangeY ? "Y" : "")
                        + (h2data.UnderrangeZ ? "Z" : "");
                row[col++] = underrange;

                // Evaluate the meter notes for one that was entered
                // during this time history line interval.           
                if (rec.MeterNotesList.Count > meterNoteIndex
                    && rec.MeterNotesList[meterNoteIndex].timeStamp >= recDateTime
                    && rec.MeterNotesList[meterNoteIndex].timeStamp < recDateTime.AddSeconds((int)rec.IntervalTime))
                {

                    // A note matches when its timestamp is at or after this slot's start and
                    // before start plus IntervalTime in whole seconds. With a 1 s interval, a note
                    // at 10:00:00.4 goes on the 10:00:00 row. Only the note at meterNoteIndex is
                    // checked, so notes must be in time order, and at most one note is written per
                    // row.
                    string annotation = rec.MeterNotesList[meterNoteIndex++].noteText;
                    row[col++] = annotation;
                }
            }
            else
            {
                // For other devices, Peak values are written only when StorePeak is set. Otherwise
                // SlmConstants.InvalidVal fills the Peak cell, and the gray conditional format
                // then marks it.
                row[col++] = rec.HVMSampleData[index].RmsX;
                if (rec.StorePeak == StorePeakEn.StorePeak)
                {
                    row[col++] = rec.HVMSampleData[index].PeakX;
                }
                else
                {
                    row[col++] = SlmConstants.InvalidVal;
                }

                row[col++] = rec.HVMSampleData[index].RmsY;
                if (rec.StorePeak == StorePeakEn.StorePeak)
                {
                    row[col++] = rec.HVMSampleData[index].PeakY;
                }
                else
                {
                    row[col++] = SlmConstants.InvalidVal;
                }

                row[col++] = rec.HVMSampleData[index].RmsZ;
                if (rec.StorePeak == StorePeakEn.StorePeak)
                {
                    row[col++] = rec.HVMSampleData[index].PeakZ;
                }
                else
                {
                    row[col++] = SlmConstants.InvalidVal;
                }

                row[col++] = rec.HVMSampleData[index].RmsSum;
                if (rec.StorePeak == StorePeakEn.StorePeak)
                {
                    row[col++] = rec.HVMSampleData[index].PeakSum;
                }
                else
                {
                    row[col++] = SlmConstants.InvalidVal;
                }

                // This branch has no underrange value, which matches the table: it adds an
                // Underrange column only for HVM1.
                string overload = (rec.HVMSampleData[index].OverloadX ? "X" : "")
                        + (rec.HVMSampleData[index].OverloadY ? "Y" : "")
                        + (rec.HVMSampleData[index].OverloadZ ? "Z" : "");
                row[col++] = overload;
            }
        }
        /// <summary>
        /// Builds the OBA column layout and the matching display headings: Date and Time, then for
        /// full-octave data the RMS bands, a blank, the Peak bands and a blank, followed by the
        /// same four groups for third-octave data. DataTable names get _F0/_F1/_T0/_T1 suffixes
        /// because RMS and Peak share band labels, while the heading array keeps the bare labels.
        /// </summary>
        public DataTable BuildObaDataTable(HvmRecord rec, out string[] headings)
        {
            DataTable dt = new DataTable();
            OctaveFreqs freqs = new OctaveFreqs();

            string header = string.Empty;
            // Array size: full octave counts as 2 × (list count / 3), third octave as 2 × list
            // count + 2, and 4 is added. If the list has 39 entries, 13 of them full-octave (the
            // widths the merged titles are laid out for), both kinds give 26 + 80 + 4 = 110. That
            // equals 2 + (13 + 1) × 2 + (39 + 1) × 2 entries filled below.
            int numHeadings = rec.FullOba ? 2 * freqs.ObaFreqList.Count() / 3 : 0;
            numHeadings += rec.ThirdOba ? 2 * freqs.ObaFreqList.Count() + 2 : 0;        // additional +2 for the blank separator columns

            headings = new string[numHeadings + 4 /* date, time heading length */ ];

            int hIndex = 0;

            header = "Date";
            headings[hIndex++] = header;
            AddColumn(dt, header, typeof(DateTime));
            DateTimeColumns.Add(dt.Columns.Count);
            
            header = "Time";
            headings[hIndex++] = header;
            AddColumn(dt, header, typeof(DateTime));
            DateTimeColumns.Add(dt.Columns.Count);
            
            if (rec.FullOba)
            {
                for (int i = 0; i < 2; ++i) // add "Full" RMS, Peak
                {
                    foreach (OctaveFreqs.OctaveFrequency item in freqs.ObaFreqList)
                    {
                        // Only bands flagged Full go into the full-octave group, whereas the
                        // third-octave group below takes every band in the list.
                        if (item.Full == true)
                        {
                            header = item.FullLabel;
                            headings[hIndex++] = header;
                            AddColumn(dt, header + "_F" + i.ToString(), typeof(float));
                        }
                    }

                    // A blank separator column after each RMS and Peak group keeps the sheet
                    // columns aligned with the merged titles.
                    headings[hIndex++] = " ";
                    AddColumn(dt, " _F" + i.ToString(), typeof(string));    // make sure all OBA "blank metric header" columns are uniquie
                }
            }

            if (rec.ThirdOba)
            {
                for (int i = 0; i < 2; ++i) // add "Third" RMS, Peak
                {
                    // Every band in the list gets a third-octave column, labelled with its
                    // ThirdLabel.
                    foreach (OctaveFreqs.OctaveFrequency item in freqs.ObaFreqList)
                    {
                        header = item.ThirdLabel;
                        headings[hIndex++] = header;
                        AddColumn(dt, header + "_T" + i.ToString(), typeof(float));
                    }

                    headings[hIndex++] = " ";
                    AddColumn(dt, " _T" + i.ToString(), typeof(string));    // make sure all OBA "blank metric header" columns are uniquie
                }
            }

            return dt;
        }

        /// <summary>
        /// Wrapper for DataTable.Columns.Add to guarantee each column added is unique within the table.
        /// Duplicate headers are prefixed with spaces as a visibly unnoticeable unique identifier.
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <param name="header">Text for column header</param>
        /// <param name="type">DataType for column</param>
        private void AddColumn(DataTable dt, string header, Type type)
        {
            // Adding "x RMS" when that name already exists retries with " x RMS", then "  x RMS",
            // until Columns.Add succeeds. Other exceptions are rethrown unless their message
            // contains "already belongs".
            bool isUnique = false;
            while (!isUnique)
            {
                try
                {
                    dt.Columns.Add(header, type);
                    isUnique = true;
                }
                catch (DuplicateNameException)
                {
                    header = " " + header;
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("already belongs"))
                    {
                        header = " " + header;
                    }
                    else
                    {
                        throw e;
                    }
                }
            }
        }
        /// <summary>
        /// Fills one OBA DataRow for slot index. Full-octave bins write RMS at col and Peak 14
        /// columns further (13 bands plus the separator). Third-octave bins use a 40-column offset
        /// (39 plus the separator), shifted by opCol when full-octave data comes first. By the
        /// code, the tab picks the bin component: OBAFull takes X, OBAThird Y, OBAFullX Z and
        /// OBAThirdX Sum.
        /// </summary>
        public void BuildObaDataRecord(HvmRecord rec, DataRow row, int index, ref int col, SpreadsheetTab tab)
        {
            int opCol = 0;
            DateTime recDateTime = rec.TimeStamp[index];

            col = 0;
            row[col++] = recDateTime;
            row[col++] = recDateTime;
            // The sample must be an H2IntervalData; its FullOba and ThirdOba bin lists supply the
            // values.
            H2IntervalData interval = rec.HVMSampleData[index] as H2IntervalData;

            if (rec.FullOba)
            {
                foreach (H2ObaBin bin in interval.FullOba)
                {
                    switch (tab)
                    {
                        case SpreadsheetTab.TimeHistoryOBAFull:
                            row[col + opCol] = bin.RmsX;
                            row[col + 13 + 1 + opCol] = bin.PeakX;
                            break;
                        case SpreadsheetTab.TimeHistoryOBAThird:
                            row[col + opCol] = bin.RmsY;
                            row[col + 13 + 1 + opCol] = bin.PeakY;
                            break;
                        case SpreadsheetTab.TimeHistoryOBAFullX:
                            row[col + opCol] = bin.RmsZ;
                            row[col + 13 + 1 + opCol] = bin.PeakZ;
                            break;
                        case SpreadsheetTab.TimeHistoryOBAThirdX:
                            row[col + opCol] = bin.RmsSum;
                            row[col + 13 + 1 + opCol] = bin.PeakSum;
                            break;
                        default:
                            break;
                    }
                    col++;
                }
                // The full-octave block takes 2 × 14 columns; opCol moves the third-octave writes
                // past its Peak half.
                opCol = 14;
            }

            // Traced with both groups: the full-octave loop leaves col at 15 and this step makes
            // it 16. Third-octave RMS then starts at 16 + 14 = 30 (column AE) and Peak at 30 + 40
            // = 70 (column BS), matching the titles in CreateTimeHistoryExport. With third-octave
            // data only, RMS starts at 2 (C) and Peak at 42 (AQ).
            col = rec.FullOba && rec.ThirdOba ? col + 1 : col;
            if (rec.ThirdOba)
            {
                foreach (H2ObaBin bin in interval.ThirdOba)
                {
                    switch (tab)
                    {
                        case SpreadsheetTab.TimeHistoryOBAFull:
                            row[col + opCol] = bin.RmsX;
                            row[col + 39 + 1 + opCol] = bin.PeakX;
                            break;
                        case SpreadsheetTab.TimeHistoryOBAThird:
                            row[col + opCol] = bin.RmsY;
                            row[col + 39 + 1 + opCol] = bin.PeakY;
                            break;
                        case SpreadsheetTab.TimeHistoryOBAFullX:
                            row[col + opCol] = bin.RmsZ;
                            row[col + 39 + 1 + opCol] = bin.PeakZ;
                            break;
                        case SpreadsheetTab.TimeHistoryOBAThirdX:
                            row[col + opCol] = bin.RmsSum;
                            row[col + 39 + 1 + opCol] = bin.PeakSum;
                            break;
                        default:
                            break;
                    }
                    col++;
                }
            }
        }
        /// <summary>
        /// Reopens the saved file and rewrites the Time History sheet or sheets and, for HVM1
        /// records, the four OBA sheets. OBA sheets that were never created are passed over,
        /// because their part is not found. The previous thread culture is put back after the
        /// document is closed.
        /// </summary>
        public void WriteTimeHistoryViaSax(HvmRecord rec, string filename)
        {
            try
            {
                string cultureName = string.Empty;
                if (this.IsLocalized)
                {
                    // When localized, the current two-letter language is saved and SlmCore's
                    // default culture is set to English. WriteWorksheetViaSax sets it back to the
                    // saved language at the end of each tab it processes.
                    cultureName = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                    SlmCore.SetDefaultCulture(new CultureInfo("en"));     
                }

                var safeCulture = Thread.CurrentThread.CurrentCulture;
                // With en-US, the float and ToOADate text written in WriteRowsBySAX uses '.' as
                // the decimal separator, which is the form an XML cell value takes.
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-us");
                // Opened for editing; disposing the document at the end of the using block saves
                // the replaced parts.
                using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument ssd = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(filename, true))
                {
                    this.WriteWorksheetViaSax(rec, this.dtTH, cultureName, ssd, HvmConstants.TabNames[0]);

                    // Skip OBA tab processing for HVM0
                    if (rec.DeviceType == HvmType.HVM1)
                    {
                        // OBA tabs
                        this.WriteWorksheetViaSax(rec, this.dtOBA, cultureName, ssd, HvmConstants.TabNames[1]);
                        this.WriteWorksheetViaSax(rec, this.dtOBA, cultureName, ssd, HvmConstants.TabNames[2]);
                        this.WriteWorksheetViaSax(rec, this.dtOBA, cultureName, ssd, HvmConstants.TabNames[3]);
                        this.WriteWorksheetViaSax(rec, this.dtOBA, cultureName, ssd, HvmConstants.TabNames[4]);
                    }
                }

                Thread.CurrentThread.CurrentCulture = safeCulture;
                Console.WriteLine(string.Format("End of WriteTimeHistoryViaSax(): {0}", this.SpreadsheetName));
            }
            catch (Exception)
            {
                // Rethrows unchanged, so the caller sees the original exception with its stack.
                throw;
            }
        }
        /// <summary>
        /// For each tab of this sheet, copies the existing worksheet part node by node into a new
        /// part with an OpenXmlReader and OpenXmlWriter pair. The body of SheetData is replaced by
        /// the heading rows plus newly built data rows. The workbook's Sheet entry is then pointed
        /// at the new part and the old part is deleted. totalRecs runs across tabs, so each tab
        /// continues from the slot where the previous one stopped.
        /// </summary>
        private void WriteWorksheetViaSax(HvmRecord rec, DataTable dt, string lang, DocumentFormat.OpenXml.Packaging.SpreadsheetDocument ssd, string tabName)
        {
            // Handle time history that requires multiple tabs
            int maxSlots = SlmConstants.MaxExcelRows;
            int remainingRecords = rec.NumberOfTimeSlots;
            int numSlots = remainingRecords;
            // The tab count must match the split made in CreateTimeHistoryExport, or the numbered
            // sheet names looked up below will not be found. For example, 2,500,000 slots with a
            // 1,048,000-row limit gives ceiling(2.39) = 3 tabs.
            int numberOfTabs = (int)Math.Ceiling((double)rec.NumberOfTimeSlots / maxSlots);
            int totalRecs = 0;

            for (int i = 0; i < numberOfTabs; i++)
            {
                // Only the last tab gets a partial slot count. In the example above, the tabs get
                // 1,048,000, 1,048,000 and 404,000 slots.
                int tabSlots = Math.Min(numSlots, maxSlots);
                numSlots -= tabSlots;

                // Number of Chunks - the chunk size is relatively small so that we don't encounter a large-volume buffering issue
                int numChunks = tabSlots / SlmConstants.ChunkSize;
                // Ceiling division: if ChunkSize were 10,000, 25,000 slots would give 2 full
                // chunks plus 1 for the remaining 5,000.
                if ((tabSlots % SlmConstants.ChunkSize) > 0)
                {
                    numChunks++;
                }

                int headingIndex = 0;
                string sheetName = string.Empty;
                if (numberOfTabs > 1)
                {
                    sheetName = string.Format("{0} {1}", tabName, i + 1);
                }
                else
                {
                    sheetName = tabName;
                }

                // Get SAX parts
                DocumentFormat.OpenXml.Packaging.WorkbookPart wbPart = ssd.WorkbookPart;
                DocumentFormat.OpenXml.Packaging.WorksheetPart wsPart = GetWorksheetPart(wbPart, sheetName);

                // A missing sheet, such as an OBA tab on an HVM1 record without octave data, gives
                // null, and this tab is skipped.
                if (wsPart != null)
                {
                    var newWorksheetPart = wbPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
                    string origninalPartId = wbPart.GetIdOfPart(wsPart);
                    string worksheetPartId = wbPart.GetIdOfPart(newWorksheetPart);
                    DocumentFormat.OpenXml.OpenXmlReader reader = DocumentFormat.OpenXml.OpenXmlReader.Create(wsPart);
                    DocumentFormat.OpenXml.OpenXmlWriter writer = DocumentFormat.OpenXml.OpenXmlWriter.Create(newWorksheetPart);

                    // recCount is the meter-note index handed to BuildTimeHistoryDataRecord; it
                    // starts at 0 for every tab.
                    int recCount = 0;

                    // insert data while reading through all sheet nodes until the "end" sheetData node ...
                    while (reader.Read())
                    {
                        // Every element outside SheetData is copied as it is by the else branch.
                        // On SheetData's start tag, a new SheetData is opened, the heading rows
                        // are copied, the data rows are written and the new SheetData is closed.
                        // When the reader later reaches the old SheetData's end tag, this branch
                        // is entered with IsEndElement true and nothing is written.
                        if (reader.ElementType == typeof(DocumentFormat.OpenXml.Spreadsheet.SheetData))
                        {
                            if (!reader.IsEndElement)
                            {
                                // Skip the old data, and create the new SheetData class node for the new part
                                writer.WriteStartElement(new DocumentFormat.OpenXml.Spreadsheet.SheetData());

                                // Copy the header row elements
                                int headerRowCount = 2;
                                // OBA tabs have two heading rows (titles and band labels) and Time
                                // History has one, as laid out by CreateTimeHistoryExport.
                                if (tabName.Contains(HvmConstants.TabNames[0]))
                                {
                                    headerRowCount = 1;
                                }

                                for (int i2 = 0; i2 < headerRowCount; i2++)
                                {
                                    // Steps from SheetData into the next Row. The loop copies that
                                    // row's start tag, cells and end tags, and stops on the Row's
                                    // end tag, which is written after the loop.
                                    reader.Read();
                                    do
                                    {
                                        if (reader.IsStartElement)
                                        {
                                            writer.WriteStartElement(reader);
                                            // Leaf text elements such as cell values carry their
                                            // text separately, so the text is written right after
                                            // the start tag.
                                            if (reader.ElementType.IsSubclassOf(typeof(DocumentFormat.OpenXml.OpenXmlLeafTextElement)))
                                            {
                                                string val = reader.GetText();
                                                writer.WriteString(val); 
                                            }
                                        }
                                        else if (reader.IsEndElement)
                                        {
                                            writer.WriteEndElement();
                                        }

                                        reader.Read();

                                    } while (reader.ElementType != typeof(DocumentFormat.OpenXml.Spreadsheet.Row) || !reader.IsEndElement);

                                    // Closing the row completes the EndElement()
                                    writer.WriteEndElement();
                                } // for, header row processing

                                // paginate data
                                for (int chunkNum = 0; chunkNum < numChunks; chunkNum++)
                                {
                                    // Rows from the previous chunk are dropped before the next
                                    // chunk is built, so the table never holds more than one
                                    // chunk.
                                    dt.Rows.Clear();

                                    // Force a garbage collection between chunks
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    GC.Collect();

                                    // excelRow is the sheet row of the chunk's first data row: 3
                                    // on OBA tabs, below two heading rows, and reset to 2 for Time
                                    // History inside the loop. It restarts from the top for every
                                    // tab.
                                    int excelRow = 3 + chunkNum * SlmConstants.ChunkSize;
                                    // Stops after ChunkSize rows or once every slot of the record
                                    // has been used; totalRecs is the index into rec's time slots.
                                    for (int k = 0; totalRecs < remainingRecords && k < SlmConstants.ChunkSize; totalRecs++, k++)
                                    {
                                        DataRow dr = dt.NewRow();

                                        headingIndex = 0;

                                        if (tabName.Contains(HvmConstants.TabNames[0]))
                                        {
                                            // The tab's base name decides which builder fills the
                                            // row and, for OBA tabs, which bin component goes in.
                                            this.BuildTimeHistoryDataRecord(rec, dr, totalRecs, ref recCount, ref headingIndex);

                                            excelRow = 2 + chunkNum * SlmConstants.ChunkSize;
                                        }
                                        else if (tabName.Contains(HvmConstants.TabNames[1]))
                                        {
                                            this.BuildObaDataRecord(rec, dr, totalRecs, ref headingIndex, SpreadsheetTab.TimeHistoryOBAFull);
                                        }
                                        else if (tabName.Contains(HvmConstants.TabNames[2]))
                                        {
                                            this.BuildObaDataRecord(rec, dr, totalRecs, ref headingIndex, SpreadsheetTab.TimeHistoryOBAThird);
                                        }
                                        else if (tabName.Contains(HvmConstants.TabNames[3]))
                                        {
                                            this.BuildObaDataRecord(rec, dr, totalRecs, ref headingIndex, SpreadsheetTab.TimeHistoryOBAFullX);
                                        }
                                        else if (tabName.Contains(HvmConstants.TabNames[4]))
                                        {
                                            this.BuildObaDataRecord(rec, dr, totalRecs, ref headingIndex, SpreadsheetTab.TimeHistoryOBAThirdX);
                                        }

                                        dt.Rows.Add(dr);
                                    } // for the limited "data paging"

                                    // Write each "data chunk" to the file
                                    Console.WriteLine(string.Format("Calling TimeHistory WriteRowsBySAX(): {0}", this.SpreadsheetName));
                                    // Writes this chunk's rows into the open SheetData, numbering
                                    // them from excelRow.
                                    this.WriteRowsBySAX(writer, dt, excelRow);
                                }

                                // Closes the new SheetData opened at its start tag.
                                writer.WriteEndElement();
                            }
                        }
                        else
                        {
                            if (reader.IsStartElement)
                            {
                                writer.WriteStartElement(reader);
                                if (reader.ElementType.IsSubclassOf(typeof(DocumentFormat.OpenXml.OpenXmlLeafTextElement)))
                                {
                                    writer.WriteString(reader.GetText());
                                }
                            }
                            else if (reader.IsEndElement)
                            {
                                writer.WriteEndElement();
                            }
                        }
                    }

                    // Need to cleanup SAX!!
                    reader.Close();
                    // The reader and writer are both closed before the workbook's Sheet entry is
                    // repointed and the old part is deleted.
                    writer.Close();
                    // The Sheet entry keeps its name and position; only its relationship id moves
                    // from the old part to the new one, so the old part can then be deleted.
                    wbPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>()
                          .Where(s => s.Id.Value.Equals(origninalPartId))
                          .First()
                          .Id.Value = worksheetPartId;
                    wbPart.DeletePart(wsPart);
                }

                // Puts SlmCore's default culture back to the language saved in
                // WriteTimeHistoryViaSax.
                if (this.IsLocalized)
                {
                    SlmCore.SetDefaultCulture(new CultureInfo(lang)); 
                }
            }
        }
        /// <summary>
        /// Finds the worksheet part of a sheet by exact name. Returns null when no sheet has that
        /// name or any lookup step throws.
        /// </summary>
        public DocumentFormat.OpenXml.Packaging.WorksheetPart GetWorksheetPart(DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, string sheetName)
        {
            DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart = null;
            try
            {
                DocumentFormat.OpenXml.Spreadsheet.Sheet sheet =
                    workbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().FirstOrDefault(s => sheetName.Equals(s.Name));
                if (sheet != null)
                {
                    worksheetPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)workbookPart.GetPartById(sheet.Id);
                }
            }
            catch { }

            return worksheetPart;
        }
        /// <summary>
        /// Writes each DataRow as a Row element numbered fr, fr + 1 and so on, with one Cell per
        /// column in column order and no cell reference attribute. The first two columns get style
        /// indexes 7 and 8 and the rest get 9. The type attribute is "n" for numbers and dates and
        /// "str" for text.
        /// </summary>
        private void WriteRowsBySAX(DocumentFormat.OpenXml.OpenXmlWriter writer, DataTable dt, int fr)
        {
            // Bind styles with respectively columns in table
            IList<uint> styles = new List<uint>();
            int columnCount = dt.Columns.Count;
            int recordRow = 0;
            int rowIndex = fr;

            // Bind formatting styles for custom time history columns
            styles.Add(7);   // Date
            styles.Add(8);   // Time
            for (int i = 0; i < columnCount - 2; i++)
            {
                styles.Add(9);   // Number
            }

            try
            {
                // Loop through all the rows and insert
                foreach (DataRow row in dt.Rows)
                {
                    IList<DocumentFormat.OpenXml.OpenXmlAttribute> attributes = new List<DocumentFormat.OpenXml.OpenXmlAttribute>();
                    attributes.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("r", null, rowIndex.ToString()));

                    writer.WriteStartElement(new DocumentFormat.OpenXml.Spreadsheet.Row(), attributes);

                    // Create cells to load data
                    for (int i = 0; i < columnCount; i++)
                    {
                        // Reinitialize attributes
                        attributes = new List<DocumentFormat.OpenXml.OpenXmlAttribute>();

                        string val = string.Empty;
                        // Unset cells hold DBNull, which falls to the text branch and is written
                        // as an empty string cell. This covers the blank OBA separator columns and
                        // rows without an annotation.
                        Type type = row[i].GetType();


                        // Using Custom Cell Styles for accurate Excel Data formatting
                        if (type == typeof(float) || type == typeof(decimal) || type == typeof(int) || type == typeof(long))
                        {
                            // Numbers at or above 1842000000 are written as the text "Over". Below
                            // that, the value is written with the thread culture, which is en-US
                            // during the SAX pass.
                            if (row[i].ToDouble() < 1842000000)
                            {
                                attributes.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("t", null, "n"));
                                val = row[i].ToString();
                            }
                            else
                            {
                                // Values beyond the threshold are written as "Over"
                                attributes.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("t", null, "str"));
                                val = "Over";
                            }
                        }
                        else if (type == typeof(DateTime))
                        {
                            // Dates become OLE Automation numbers: whole days as the integer part
                            // and the time of day as the fraction, so 06:00 adds 0.25.
                            attributes.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("t", null, "n"));

                            // The OADate conversion yields the value Excel expects for date/time cells
                            val = (((DateTime)row[i]).ToOADate()).ToString();
                        }
                        else
                        {
                            attributes.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("t", null, "str"));
                            val = row[i].ToString();
                        }


                        // Add style attributes
                        if (styles != null && i < styles.Count)
                        {
                            // The style index is taken from the list by column position.
                            attributes.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("s", null, styles[i].ToString()));
                        }
                        else if (type == typeof(float) || type == typeof(decimal))
                        {
                            attributes.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("s", null, "0"));
                        }

                        // Write data in cells
                        writer.WriteStartElement(new DocumentFormat.OpenXml.Spreadsheet.Cell(), attributes);
                        // The CellValue text is written exactly as formatted above.
                        writer.WriteElement(new DocumentFormat.OpenXml.Spreadsheet.CellValue(val));
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    recordRow++;
                    rowIndex++;
                }
            }
            catch (Exception e)
            {
                // A failure is logged and passed on, so the export stops instead of leaving a
                // half-written Row element in the sheet.
                Console.WriteLine("WriteRowsBySAX() generated an exception: " + e.Message);
                throw;
            }
        }
        /// <summary>
        /// Maps an exposure reference to its display value in m/s²; any value not listed gives
        /// "Invalid".
        /// </summary>
        public string GetHvmExpReferenceString(ExposureRef expRef)
        {
            string message = string.Empty;
            switch (expRef)
            {
                case ExposureRef.Rev12:
                    message = "2.5 m/s\u00b2";
                    break;
                case ExposureRef.Rev09:
                    message = "2.8 m/s\u00b2";
                    break;
                case ExposureRef._4_0:
                    message = "4.0 m/s\u00b2";
                    break;
                case ExposureRef._5_0:
                    message = "5.0 m/s\u00b2";
                    break;
                default:
                    message = "Invalid";  // "Invalid" - not localized
                    break;
            }
            return message;
        }
    }
}
