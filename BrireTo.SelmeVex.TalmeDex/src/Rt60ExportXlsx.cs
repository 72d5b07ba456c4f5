/*
 * Builds an RT60 workbook from an SlmRecord. CreateWorkbook opens a styled template file and adds
 * sheets in a fixed order: the Summary, the sheet from CreateSessionLogExport, RT60 Detail,
 * Ensemble RT60 Time Series and RT60 Detail Time Series. It saves them, then post-processes the
 * saved package when IsLocalized is set. Most sheets first fill a System.Data.DataTable, with
 * fixed leading columns plus RT60 columns chosen by Rt60SumColumns, and paste its header and rows
 * with ClosedXML InsertData. While building columns, BuildRt60DataTable queues one
 * LDConditionalFormat per RT60 column in the shared Rt60Format list, which the sheet builder
 * completes with row bounds and applies. Values that cannot be shown are set to
 * SlmConstants.InvalidVal and greyed by conditional formats.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Ss = DocumentFormat.OpenXml.Spreadsheet;

namespace BrireTo.SelmeVex.TalmeDex
{
    /// <summary>
    /// Holds per-run state (Rt60Format, FreqCol, ExcludeCol) that every sheet builder rewrites, so
    /// one instance should build one workbook at a time.
    /// </summary>
    public sealed class Rt60ExportXlsx : BaseExportXlsx, IRt60Export
    {
        private Rt60SumColumns_t _rt60SumColumns;
        /// <summary>
        /// Selects and orders the RT60 value columns. colCnt bounds the loops over colOrder, so it
        /// must not exceed colOrder's length.
        /// </summary>
        public Rt60SumColumns_t Rt60SumColumns
        {
            set => _rt60SumColumns = value;
            get => _rt60SumColumns;
        }
        /// <summary>
        /// Filled by BuildRt60DataTable with one entry per RT60 column, each holding a 1-based
        /// column index and thresholds. The Summary and Detail builders add the data row bounds and
        /// apply the formats. Every sheet builder clears it before building its table.
        /// </summary>
        public IList<LDConditionalFormat> Rt60Format { get; set; }

        /// <summary>
        /// 1-based column of the Detail sheet's Exclude column, set by BuildRt60DetailDataTable (6
        /// with the fixed layout there).
        /// </summary>
        public int ExcludeCol { get; set; }

        /// <summary>
        /// 1-based column holding the frequency label. BuildSummaryEnsembleDataTable sets it to 1
        /// and BuildRt60DetailDataTable to 7; the last builder to run wins.
        /// </summary>
        public int FreqCol { get; set; }

        public Rt60ExportXlsx()
        {
            // Default column set is every column in SlmConstants.Rt60SumAll, with colCnt taken
            // from that array's length so the loops stay in bounds.
            _rt60SumColumns = new Rt60SumColumns_t
            {
                sumType = 0,
                colCnt = SlmConstants.Rt60SumAll.Length,
                colOrder = SlmConstants.Rt60SumAll
            };
            // Starts empty; entries only appear once a DataTable is built.
            Rt60Format = new List<LDConditionalFormat>();
        }
      
        /// <summary>
        /// Returns the path of the finished file. The sheets are created in call order, which is
        /// also the tab order.
        /// </summary>
        public override string CreateWorkbook(SlmRecord rec, object saxLock = null)
        {
            // Starts from a template file that already carries the custom styles; the workbook is
            // later saved back over this same path.
            var xlfile = CreateEmptySpreadsheetWithCustomStyles();

            // The workbook is disposed before any post-processing, so the file is closed when
            // UpdateConditionalFormatting reopens it.
            using (var wb = new XLWorkbook(xlfile, XLEventTracking.Disabled))
            {

                // Runs before any sheet builder, so the under-range arrays exist before the
                // Summary sheet writes its under-range sections.
                InitUnderRangeArrays(rec);

                CreateSummaryExport(rec, wb);

                CreateSessionLogExport(rec, wb);

                CreateDetailExport(rec, wb);

                CreateByTimeAverageExport(rec, wb);

                CreateDetailTimeSeriesExport(rec, wb);

                // Saves to the template's own path, so the returned path holds the finished
                // workbook.
                wb.SaveAs(xlfile);
            }

            // Without localization the saved workbook is returned as is.
            if (!IsLocalized) return xlfile;

            // Runs only after the using block has saved and released the file.
            UpdateConditionalFormatting(xlfile);

            return xlfile;
        }
      
        /// <summary>
        /// Merges conditional-formatting blocks that follow each other with the same cell range.
        /// For each sheet, a block whose range equals the previous block's range gives its cellIs
        /// rules to the first block of that run and is then deleted. Example, ranges in order A, A,
        /// B, A: the second A merges into the first, but the last A starts a new run because the
        /// range before it was B.
        /// </summary>
        private void ModifyShadingConditionalFormatting(string xlfile)
        {
            var currRange = string.Empty;
            ConditionalFormatting destCf = null;
            var remove = new List<ConditionalFormatting>();

            try
            {

                // Opens the saved package for editing with the Open XML SDK; changes are written
                // when the document is disposed.
                using (var spreadsheetDocument = SpreadsheetDocument.Open(xlfile, true))
                {
                    var workbookPart = spreadsheetDocument.WorkbookPart;

                    foreach (var sheetsMember in workbookPart.Workbook.Sheets)
                    {
                        // Each sheet entry's relationship id resolves to its WorksheetPart, whose
                        // XML is then edited directly.
                        var sheetPart = workbookPart.GetPartById(((Ss.Sheet)sheetsMember).Id);
                        var worksheetPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)sheetPart;

                        // Grouping state is reset per sheet so ranges on one sheet never merge
                        // into another.
                        remove.Clear();
                        destCf = null;
                        currRange = string.Empty;

                        // get all the conditional formatting in the worksheet
                        foreach (var cf in worksheetPart.Worksheet.Descendants<ConditionalFormatting>())
                        {
                            // Compares with the last range seen, not with every earlier range, so
                            // only adjacent duplicates are merged.
                            if (cf.SequenceOfReferences != currRange)
                            {
                                currRange = cf.SequenceOfReferences;
                                destCf = cf;
                            }
                            else
                            {
                                // Only rules of type cellIs are copied; a deleted duplicate takes
                                // any other rule types with it.
                                foreach (var cfr in cf.Descendants<ConditionalFormattingRule>().Where(x => x.Type == "cellIs"))
                                {
                                    var o = new ConditionalFormattingRule();
                                    // Cloned so the copy can be appended under destCf while the
                                    // source element stays intact until removal.
                                    o = (ConditionalFormattingRule)cfr.Clone();
                                    destCf.Append(o);
                                }
                                // Removal is deferred because removing elements while Descendants
                                // is being enumerated would disturb the enumeration.
                                remove.Add(cf);
                            }
                        }

                        foreach (var removemember in remove)
                        {
                            removemember.Remove();
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the Summary sheet. It starts with header fields and the ensemble table, then the
        /// measurement grade block, the frequency, position and decay requirements, overload
        /// counts, under-range spectra and settings, and ends with the calibration histories. Rows
        /// advance through a local counter, and the helpers that take it by ref advance it
        /// themselves.
        /// </summary>
        public override void CreateSummaryExport(SlmRecord rec, XLWorkbook wb)
        {
            // The sheet default is right-aligned; column 1 holds the bold, left-aligned labels.
            IXLWorksheet ws = wb.Worksheets.Add("Summary");
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            var row = 1;
            var col = 1;
            var iVal = 0f;
            var sVal = string.Empty;

            var sType = string.Empty;
            var measureGrade = string.Empty;
            var sPlural = string.Empty;
            var lang = string.Empty;
            var numDigits = string.Empty;

            //Summary                
            sType = "Summary";
            // Row 1 stays empty because the counter is pre-incremented to 2.
            AddSectionHeadingRow(ws, ++row, 1, sType, DefaultColumnWidth);

            ++row;
            sType = "File Name";
            sVal = rec.DataFileName;
            AddSummaryRow(ws, row, col, sType, sVal);

            ++row;
            sType = "Serial Number";
            iVal = rec.SerialNum;
            // Pads the serial number to seven digits in Excel, e.g. 1234 shows as 0001234.
            numDigits = "0000000";
            AddSummaryRow(ws, row, col, sType, iVal, null, null, numDigits);

            ++row;
            sType = "Model";
            sVal = rec.GetFullModelString();
            AddSummaryRow(ws, row, col, sType, sVal);

            ++row;
            sType = "Firmware Version";
            sVal = rec.FirmwareRev;
            AddSummaryRow(ws, row, col, sType, sVal);

            ++row;
            sType = "User";
            // Stores the worksheet row number on the record so the cell can be located later.
            rec.UserRow = row;
            sVal = rec.User;
            AddSummaryRow(ws, row, col, sType, sVal);

            ++row;
            sType = "Location";
            rec.LocationRow = row;
            sVal = rec.Location;
            AddSummaryRow(ws, row, col, sType, sVal);

            ++row;
            sType = "Job Description";
            rec.JobDescriptionRow = row;
            sVal = rec.JobDescription;
            AddSummaryRow(ws, row, col, sType, sVal);

            sType = "Note";
            // Note gets its own row number on the record like User, Location and Job Description.
            rec.NoteRow = ++row;
            sVal = rec.Note;
            // Aligns columns 1 to 6 of the Note row before the merge.
            ws.Range(row, 1, row, 6).Style.Alignment
              .SetVertical(XLAlignmentVerticalValues.Center)
              .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            // Merges columns 2 to 6 into one wrapping cell so a long note stays in one row.
            ws.Range(row, 2, row, 6).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, row, col, sType, sVal);

            ++row;
            sType = "Measurement Description";
            sVal = rec.OverallTitle;
            AddSummaryRow(ws, row, col, sType, sVal);

            ++row;
            // The helper advances row past the rows it writes.
            AddMeasurementTimeSection(rec, ws, ref row, col);

            ++row;

            AddPrePostCalibrationSection(rec, ws, ref row, col);


            /******************************
             * Pull in just the Summary rows
             *****************************/
            ws.Cell(++row, 1).SetValue("Ensemble");
            // The ensemble row shows how many decays were averaged.
            ws.Cell(row, 2).SetValue(rec.GetRT60AverageCount());
            ws.Cell(row, 2).Style.NumberFormat.Format =
                SlmCore.GetExcelFormatString(FormatType.NumericDB);
            // Clears entries left by an earlier build; BuildRt60DataTable refills the list for
            // this table.
            Rt60Format.Clear();

            IList<string[]> rowParms = new List<string[]>();
            IXLRange rng = null;
            // Builds the columns, which fills Rt60Format and sets FreqCol, and then the rows, one
            // row per in-range band.
            var dt = BuildSummaryEnsembleDataTable(rec);
            BuildSummaryEnsembleDataRecords(rec, dt);
            // The header is a separate one-row list so it can be pasted above the data rows.
            rowParms.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

            #region Worksheet
            col = 1;    
            // InsertData writes the single string array across one row starting at column 1.
            ws.Cell(++row, col).InsertData(rowParms);
            ws.Row(row).Style.Font.Bold = true;

            ws.Row(row).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // The returned range marks the data block; its last row and column size the formats
            // below.
            rng = ws.Cell(++row, col).InsertData(dt.AsEnumerable());

            /*****************
             * Dimensions
             ****************/
            int firstRow = row;
            // RT60 value columns start at column 2 here, after the frequency label column.
            int firstCol = 2;
            int lastRow = rng.LastRow().RowNumber();
            int lastCol = rng.LastColumn().ColumnNumber();

            // Frequency labels in column 1 are right-aligned, unlike the left-aligned labels
            // above.
            ws.Range(firstRow, 1, lastRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(firstRow, 2, lastRow, 4).Style.NumberFormat
              .Format = SlmCore.GetExcelFormatString(FormatType.Numeric1DB,
                                                     isGermanLocale: false);


            /**************************
             * Add conditional formatting
             *************************/
            foreach (LDConditionalFormat cf in Rt60Format)
            {
                // ColFirst and ColLast are 1-based DataTable column indexes, which match worksheet
                // columns because the table is pasted at column 1.
                firstCol = cf.ColFirst;
                lastCol = cf.ColLast;
                // Stamps the data rows into the entry so SetQualityFormat can build its range from
                // it.
                cf.RowFirst = firstRow;
                cf.RowLast = lastRow;
                rng = ws.Range(firstRow, firstCol, lastRow, lastCol);
                // Background-dB columns get 1 decimal place and the slope, error and percent
                // columns get 2, both with colour bands. The Mx columns get no colour bands.
                switch ((Rt60RecType)cf.Id)
                {
                    case Rt60RecType.T20_BkdB:
                    case Rt60RecType.T30_BkdB:
                        SetQualityFormat(ws, cf);
                        rng.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        rng.Cells().Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Numeric1DB, false);
                        break;

                    case Rt60RecType.RT60_BK:
                    case Rt60RecType.T20_0586Slope:
                    case Rt60RecType.T20_0586Error:
                    case Rt60RecType.T20_0586Percent:
                    case Rt60RecType.RT30_BK:
                    case Rt60RecType.T30_0586Slope:
                    case Rt60RecType.T30_0586Error:
                    case Rt60RecType.T30_0586Percent:
                        SetQualityFormat(ws, cf);
                        rng.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        rng.Cells().Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Numeric2DB, false);
                        break;

                    case Rt60RecType.MxError:
                    case Rt60RecType.MxPercent:
                        rng.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        rng.Cells().Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.NumericDB);

                        // Cells at or within 2e-05 above InvalidVal (the value BuildRt60DataRecord
                        // writes for missing data) get dark grey text and a 2-decimal format.
                        var infVals = rng
                                      .Cells()
                                      .Where(cell => cell.GetValue<float>() <= SlmConstants.InvalidVal + 2e-05f)
                                      .ToList();
                        infVals.ForEach(cell => cell.Style.Font
                                                    .SetFontColor(XLColor.DarkGray)
                                                    .NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Numeric2DB, false));
                        break;
                }
            }

            // Continues below the ensemble table, leaving one blank row.
            row = lastRow + 1;
            int ctlRow = 0;
            int ctlCol = 0;
            var measurementGradeSetting = Rt60GradeSetting.Rt60GradeIso3Second;
            // Also fills ctlRow, ctlCol and the grade setting by ref; these are later shown as the
            // actual positions and decays per position.
            var prevMeasurementGrade = rec.GetRT60MeasurementGrade(ref ctlRow, ref ctlCol, ref measurementGradeSetting);
            var isoGradeIndex = rec.GetRT60GradeIndex(prevMeasurementGrade);

            // With the Full 120 s grade setting, the estimated grade is always taken from the
            // basic grade, whatever grade was returned.
            if (measurementGradeSetting == Rt60GradeSetting.Rt60GradeFull120s)
            {
                isoGradeIndex = rec.GetRT60GradeIndex(Rt60MeasurementGrade.RT60_MEASUREMENT_GRADE_BASIC);
            }

            //RT60 Measurement GRADE'
            measureGrade = "RT60 Measurement Grade";
            AddSectionHeadingRow(ws, ++row, col, measureGrade, DefaultColumnWidth);
            ws.Cell(++row, 1).SetValue("Estimated Grade");
            // isoGradeIndex picks the IsoGrades entry whose text is shown as the estimate.
            var sEstimatedGrade = SlmConstants.IsoGrades[isoGradeIndex].str;
            ws.Cell(row, 2).SetValue(sEstimatedGrade);

            // The overload row only appears when at least one overload was counted.
            int overloadsCnt = rec.OverLoads.count;
            if (overloadsCnt >= 1)
            {
                ws.Cell(++row, 1).SetValue($"   {"# Overloads"}");
                ws.Cell(row, 2).SetValue(overloadsCnt);
                ws.Cell(row, 2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.NumericDB);
            }

            ++row;

            /*Actual - Observed*/
            Frequency actualFMin = rec.LoBand;
            // The Actual range shows the record's own low and high bands.
            Frequency actualFMax = rec.HiBand;
            var actualFMinStr = rec.GetRT60TriggerSourceAsString(actualFMin);
            var actualFMaxStr = rec.GetRT60TriggerSourceAsString(actualFMax);
            var actualStr = $"   {"Actual"}";

            //Frequency Range - Requirement
            measureGrade = "Frequency Range";
            AddSectionHeadingRow(ws, ++row, col, measureGrade, DefaultColumnWidth);
            ws.Cell(++row, 1).SetValue(actualStr);
            ws.Cell(row, 2).SetValue($"{actualFMinStr} - {actualFMaxStr}");

            /*Required*/
            var letterGrade = prevMeasurementGrade;
            // The Required range depends on bandwidth. With full-octave bandwidth, grades at or
            // above A are raised to AA and the octave limits are used. Otherwise they are raised
            // to AAA and the third-octave limits are used. Lower grades keep the grade returned
            // above.
            if (rec.Rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_FULL)
            {
                if (prevMeasurementGrade >= Rt60MeasurementGrade.RT60_MEASUREMENT_GRADE_A) letterGrade = Rt60MeasurementGrade.RT60_MEASUREMENT_GRADE_AA;
                isoGradeIndex = rec.GetRT60GradeIndex(letterGrade);

                actualFMin = SlmConstants.IsoGrades[isoGradeIndex].loOctave;
                actualFMax = SlmConstants.IsoGrades[isoGradeIndex].hiOctave;
            }
            else
            {
                if (prevMeasurementGrade >= Rt60MeasurementGrade.RT60_MEASUREMENT_GRADE_A) letterGrade = Rt60MeasurementGrade.RT60_MEASUREMENT_GRADE_AAA;
                isoGradeIndex = rec.GetRT60GradeIndex(letterGrade);

                // isoGradeIndex now refers to the required grade; the Positions and Decays rows
                // below read their required values from this same entry.
                actualFMin = SlmConstants.IsoGrades[isoGradeIndex].loThird;
                actualFMax = SlmConstants.IsoGrades[isoGradeIndex].hiThird;
            }
            actualFMinStr = rec.GetRT60TriggerSourceAsString(actualFMin);
            actualFMaxStr = rec.GetRT60TriggerSourceAsString(actualFMax);
            var requiredStr = $"   {"Required"}";

            ws.Cell(++row, 1).SetValue(requiredStr);
            ws.Cell(row, 2).SetValue($"{actualFMinStr} - {actualFMaxStr}");

            ws.Cell(++row, 1).SetValue("Positions");
            ws.Cell(++row, 1).SetValue(actualStr);
            // firstRow marks the top of the count block formatted as whole numbers after the
            // Decays row.
            ws.Cell(row, 2).SetValue(ctlRow);
            firstRow = row;
            firstCol = 2;
            ws.Cell(++row, 1).SetValue(requiredStr);
            ws.Cell(row, 2).SetValue(SlmConstants.IsoGrades[isoGradeIndex].srcMicPos);

            ws.Cell(++row, 1).SetValue("Decays/Position");
            ws.Cell(++row, 1).SetValue(actualStr);
            ws.Cell(row, 2).SetValue(ctlCol);
            ws.Cell(++row, 1).SetValue(requiredStr);
            ws.Cell(row, 2).SetValue(SlmConstants.IsoGrades[isoGradeIndex].decays);

            ++row;
            ws.Cell(++row, 1).SetValue("Total Positions");
            // The same position count sizes both the Position header row and the Decays row.
            var positions = rec.GetRT60Positions();
            ws.Cell(row, 2).SetValue(positions);
            
            //set position row#
            ws.Cell(++row, 1).SetValue("Position");
            col = 2;
            // Writes one column per position, capped at MaxDecaysPerPosition. With 3 positions,
            // columns 2 to 4 get 1, 2 and 3.
            for (int idx = 0; idx < positions && idx < SlmConstants.MaxDecaysPerPosition; idx++)
            {
                ws.Cell(row, col).SetValue(idx + 1);
                col++;
            }

            //set data row
            ws.Cell(++row, 1).SetValue("Decays");
            col = 2;
            for (int idx = 0; idx < positions && idx < SlmConstants.MaxDecaysPerPosition; idx++)
            {
                // Each column below a position number holds that position's decay count, indexed
                // from 0.
                ws.Cell(row, col).SetValue(rec.GetRT60DecaysPerPosition(idx));
                col++;
            }
            // lastCol is one past the last column written, since col was incremented after each
            // write.
            lastRow = row;
            lastCol = col;
            // Applies the whole-number format to every cell from the Actual positions row down to
            // the Decays row.
            ws.Range(firstRow, firstCol, lastRow, lastCol).Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.NumericDB));


            ++row;
            sPlural = "s";
            // OBA overload count and duration are always written, even when zero.
            ws.Cell(++row, 1).SetValue("# OBA Overloads");
            ws.Cell(row, 2).SetValue(rec.OverLoads.OBAcount);
            ws.Cell(row, 2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.NumericDB);
            ws.Cell(++row, 1).SetValue("OBA Overloads Duration");
            ws.Cell(row, 2)
              .SetValue(rec.OverLoads.OBAduration)
              .Style
              .NumberFormat
              .SetFormat(SlmCore.GetExcelFormatString(FormatType.Numeric1DB));
            // Column 3 holds the unit label next to the value.
            ws.Cell(row, 3).SetValue(sPlural);
            ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            ++row;

            ++row;
            //Need to dynamically manage our columns for under-range spectra.
            col = 1;
            // An under-range section is written only when the OBA option bit is purchased and that
            // spectrum has a positive bandwidth. WriteUnderRangeSpectra moves row and col by ref.
            if ((rec.PurOptions & (uint)SlmAvailableOptions.OptOBA) > 0 && rec.FullOctaveSpectra.bandWidth > 0)
            {
                measureGrade = "1/1 OBA Under Range";
                AddSectionHeadingRow(ws, ++row, col, measureGrade, DefaultColumnWidth);
                ++row;
                WriteUnderRangeSpectra(ws, rec, ObaBandwidth.FullOctave, ref row, ref col);
                row++;
            }
            // The 1/3 section follows on whatever row and column the 1/1 section left.
            if ((rec.PurOptions & (uint)SlmAvailableOptions.Opt13OBA) > 0 && rec.ThirdOctaveSpectra.bandWidth > 0)
            {
                measureGrade = "1/3 OBA Under Range";
                AddSectionHeadingRow(ws, ++row, col, measureGrade, DefaultColumnWidth);
                ++row;
                WriteUnderRangeSpectra(ws, rec, ObaBandwidth.ThirdOctave, ref row, ref col);
                row++;
            }

            //Overall Settings
            measureGrade = "Overall Settings";
            AddSectionHeadingRow(ws, ++row, col, measureGrade, DefaultColumnWidth);

            // Overall Settings lists trigger, noise source, sample period and decay counts, each
            // label in column 1 and value in column 2.
            var thd = rec.GetRT60TriggerMethodAsString();
            ws.Cell(++row, 1).SetValue("Trigger Method");
            ws.Cell(row, 2).SetValue(thd);
            var trigSourceStr = rec.GetRT60TriggerSourceAsString();
            ws.Cell(++row, 1).SetValue("Trigger Source");
            ws.Cell(row, 2).SetValue(trigSourceStr);

            sPlural = "dB";
            var trigLevel = rec.Rt60TriggerLevel;
            ws.Cell(++row, 1).SetValue("Trigger Level");
            // Trigger level gets 1 decimal place with dB in column 3.
            ws.Cell(row, 2).SetValue(trigLevel)
              .Style
              .NumberFormat
              .SetFormat(SlmCore.GetExcelFormatString(FormatType.Numeric1DB));
            ws.Cell(row, 3).SetValue(sPlural);
            ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            var noiseSource = rec.GetRT60NoiseSourceAsString();
            ws.Cell(++row, 1).SetValue("Noise Source");
            ws.Cell(row, 2).SetValue(noiseSource);

            sPlural = "ms";
            var samplePeriod = rec.GetRT60SamplePeriodAsString();
            ws.Cell(++row, 1).SetValue("Sample Period");
            // The sample period comes as a string; setting DataType to Number next makes Excel
            // store it as a number so the 1-decimal format applies.
            ws.Cell(row, 2).SetValue($"{samplePeriod}")
              .Style
              .NumberFormat
              .SetFormat(SlmCore.GetExcelFormatString(FormatType.Numeric1DB));
            ws.Cell(row, 2).DataType = XLDataType.Number;
            ws.Cell(row, 3).SetValue(sPlural);
            ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            // Decay Count is the total; the next row shows how many went into the ensemble.
            var decayCount = rec.GetRT60TotalCount();
            var decayAverageCount = rec.GetRT60AverageCount();
            ws.Cell(++row, 1).SetValue("Decay Count");
            ws.Cell(row, 2).SetValue(decayCount);
            ws.Cell(row, 2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.NumericDB);

            ws.Cell(++row, 1).SetValue("Decays used in ensemble");
            ws.Cell(row, 2).SetValue(decayAverageCount);
            ws.Cell(row, 2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.NumericDB);

            ++row;

            var purOptions = rec.PurOptions;
            if ((purOptions & (uint)SlmAvailableOptions.OptOBA) > 0 || 
                (purOptions & (uint)SlmAvailableOptions.Opt13OBA) > 0)
            {
                ws.Cell(++row, 1).SetValue("OBA Range");
                // The range is read from the full-octave spectrum only: 0 shows Normal, any other
                // value Low.
                string OBARangeStr = rec.FullOctaveSpectra.range == 0 ? "Normal" : "Low";
                ws.Cell(row, 2).SetValue($"{OBARangeStr}");



                ws.Cell(++row, 1).SetValue("OBA Bandwidth");
                var OBAOption = "None";
                // Bandwidth values other than the three listed leave the text as None.
                switch ((int)rec.ObaBandWidth)
                {
                    case (int)ObaBandwidth.FullOctave:
                        OBAOption = "1/1 Octave";
                        break;
                    case (int)ObaBandwidth.ThirdOctave:
                        OBAOption = "1/3 Octave";
                        break;
                    case (int)ObaBandwidth.BothOctaves:
                        OBAOption = "1/1 and 1/3";
                        break;
                }
                ws.Cell(row, 2).SetValue($"{OBAOption}");
            }
            sPlural = "dB";

            if (rec.Is831())
            {
                ws.Cell(++row, 1).SetValue("Gain");
                // Gain is shown as 0 when SlmGain is 0, otherwise as 20, with dB as the unit.
                int gVal = rec.SlmGain == 0 ? 0 : 20;
                ws.Cell(row, 2).SetValue(gVal);
                ws.Cell(row, 2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.NumericDB);

                ws.Cell(row, 3).SetValue(sPlural);
                ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            }
            ++row;
            ++row;
            // Greys any cell at or within 2e-05 above InvalidVal. RangeUsed is evaluated now, so
            // the calibration sections added after this are not covered.
            ws.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05f)
              .Font
              .SetFontColor(XLColor.LightGray);
            #region Create XRInformation
            col = 1;
            // The calibration history section is added only when valid history exists; the helper
            // advances row.
            if (rec.IsValidCalHistoryAvailable())
            {
                AddCalHistorySection(rec, ws, ref row, col);
                ++row;
            }
            #endregion //DoXRInformation

            col = 1;
            // Calibration check history follows the same pattern.
            if (rec.IsValidCalCheckHistoryAvailable())
            {
                AddCalCheckHistorySection(rec, ws, ref row, col);
                row++;
            }

            // Column widths are set last so they fit every section written above.
            AdjustColumnWidths(ws);

            #endregion //worksheet
        }

        /// <summary>
        /// Standalone variant: a new blank workbook (not the styled template) with only the RT60
        /// Detail sheet, saved to a temp .xlsx whose path is returned.
        /// </summary>
        public string CreateDetailExport(SlmRecord rec)
        {
            string xlfile = SlmCore.GetTempFileName(".xlsx");

            // XLEventTracking.Disabled stops ClosedXML tracking cell events during the write.
            using (var wb = new XLWorkbook(XLEventTracking.Disabled))
            {
                // Add a new worksheet to the workbook
                CreateDetailExport(rec, wb);

                wb.SaveAs(xlfile); //create file
            }
            return xlfile;
        }


        public string CreateByTimeAverageExport(SlmRecord rec)
        {
            string xlfile = SlmCore.GetTempFileName(".xlsx");

            using (var wb = new XLWorkbook(XLEventTracking.Disabled))
            {
                // Add a new worksheet to the workbook
                CreateByTimeAverageExport(rec, wb);

                wb.SaveAs(xlfile);
            }
            return xlfile;
        }


        public string CreateDetailTimeSeriesExport(SlmRecord rec)
        {
            string xlfile = SlmCore.GetTempFileName(".xlsx");

            using (var wb = new XLWorkbook(XLEventTracking.Disabled))
            {
                // Add a new worksheet to the workbook
                CreateDetailTimeSeriesExport(rec, wb);

                wb.SaveAs(xlfile);
            }
            return xlfile;
        }
        #region Sheet Creation

        /// <summary>
        /// Writes one row per frequency band per event. Each event's first row carries the decay
        /// number, date, time, overload and position. The table is pasted at A1 and formatted like
        /// the Summary ensemble table.
        /// </summary>
        public void CreateDetailExport(SlmRecord rec, XLWorkbook wb)
        {
            IXLWorksheet ws = wb.Worksheets.Add("RT60 Detail");
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            int row = 0;
            // Clears entries from the Summary build; the Detail columns are at different indexes.
            Rt60Format.Clear();

            IList<string[]> rowParms = new List<string[]>();
            IXLRange rng = null;
            // The 7 fixed columns come first, so RT60 values start at column 8 and Rt60Format
            // entries point at 8 and beyond.
            var dt = BuildRt60DetailDataTable(rec);
            BuildRt60DetailDataRecords(rec, dt);
            rowParms.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            
            ws.Cell(++row, 1).InsertData(rowParms);
            ws.Row(row).Style.Font.Bold = true;

            ws.Row(row).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Data starts on row 2, under the header row.
            rng = ws.Cell(++row, 1).InsertData(dt.AsEnumerable());

            #region Dimensions
            
            /*****************
             * Dimensions
             ****************/
            int firstRow = row;
            // Reset for each Rt60Format entry in the loop below.
            int firstCol = 2;
            int lastRow = rng.LastRow().RowNumber();
            int lastCol = rng.LastColumn().ColumnNumber();

            // Column 1 (decay number) and column 5 (position) are whole numbers.
            ws.Range(firstRow, 1, lastRow, 1).Style.NumberFormat
              .SetFormat(SlmCore.GetExcelFormatString(FormatType.NumericDB));
            ws.Range(firstRow, 5, lastRow, 5).Style.NumberFormat
              .SetFormat(SlmCore.GetExcelFormatString(FormatType.NumericDB));
            // Columns 8 to 10 are the first three RT60 value columns and get 1 decimal place; the
            // per-column formats below may overwrite them.
            ws.Range(firstRow, 8, lastRow, 10).Style.NumberFormat
              .SetFormat(SlmCore.GetExcelFormatString(FormatType.Numeric1DB));
            #endregion //Dimemsions

            #region Conditional Formats

            /*************************
             * Set Format Sections
             ***********************/
            foreach (LDConditionalFormat cf in Rt60Format)
            {
                firstCol = cf.ColFirst;
                lastCol = cf.ColLast;
                /*
                 * RowFirst/Last exist because they have to be recorded when creating the DataTable
                 * But they are at the mercy of each CreateXXX method to take care of them. If
                 * CreateSummaryExport runs before CreateDetailExport, they will hold invalid 
                 * values.
                 */
                cf.RowFirst = firstRow;
                cf.RowLast = lastRow;
                // Same format switch as the Summary sheet, now on the Detail rows and columns.
                rng = ws.Range(firstRow, firstCol, lastRow, lastCol);
                switch ((Rt60RecType)cf.Id)
                {
                    case Rt60RecType.T20_BkdB:
                    case Rt60RecType.T30_BkdB:
                        SetQualityFormat(ws, cf);
                        rng.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        rng.Cells().Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Numeric1DB, false);
                        break;

                    case Rt60RecType.RT60_BK:
                    case Rt60RecType.T20_0586Slope:
                    case Rt60RecType.T20_0586Error:
                    case Rt60RecType.T20_0586Percent:
                    case Rt60RecType.RT30_BK:
                    case Rt60RecType.T30_0586Slope:
                    case Rt60RecType.T30_0586Error:
                    case Rt60RecType.T30_0586Percent:
                        SetQualityFormat(ws, cf);
                        rng.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        rng.Cells().Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Numeric2DB, false);
                        break;

                    case Rt60RecType.MxError:
                    case Rt60RecType.MxPercent:
                        rng.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        rng.Cells().Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.NumericDB);
                        var infVals = rng.Cells()
                                         .Where(cell => cell.GetValue<float>() <= SlmConstants.InvalidVal + 2e-05f)
                                         .ToList();
                        infVals.ForEach(cell => cell.Style.Font
                                                    .SetFontColor(XLColor.DarkGray)
                                                    .NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.Numeric2DB, false));

                        break;
                }
            }
            #endregion //ConditionalFormats


            // The Exclude column's X marks are bold.
            rng = ws.Range(firstRow, ExcludeCol, lastRow, ExcludeCol);
            rng.Style.Font.Bold = true;
            

            rng = ws.Range(firstRow, FreqCol, lastRow, FreqCol);

            /********************************
             * Set the first column format
             *******************************/
            
            //First column is one-based index.
            ws.Column(1).Style.Font.Bold = true;
            // Whole-column formats also reach the header row, which holds text and is unaffected.
            ws.Column(1).Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.NumericDB));
            // Columns 2 and 3 both receive the same start DateTime; they differ only by date
            // versus time format.
            ws.Column(2).Style.DateFormat.Format = PreferredDateFormat;
            ws.Column(3).Style.DateFormat.Format = PreferredTimeFormat;
            ws.Column(5).Style.Font.Bold = true;
            ws.Column(5).Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.NumericDB));

            // Fits every column to its widest content, headers included.
            ws.Columns().AdjustToContents();
        }


        /// <summary>
        /// Writes the ensemble decay time series: a time column in 4-decimal format, then one
        /// 1-decimal column per in-range band. Cells at or near InvalidVal are grey.
        /// </summary>
        public void CreateByTimeAverageExport(SlmRecord rec, XLWorkbook wb)
        {
            IXLWorksheet ws = wb.Worksheets.Add("Ensemble RT60 Time Series");
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // 1 decimal place is the sheet default; column 1 then overrides it.
            ws.Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.Numeric1DB));
            ws.Column(1).Style.NumberFormat
                        .SetFormat(SlmCore.GetExcelFormatString(FormatType.Numeric4DB));
            // This greying rule is added at sheet level, so it covers the sheet's cells.
            ws.AddConditionalFormat()
              .WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05f)
              .Font.SetFontColor(XLColor.LightGray);

            int row = 0;
            // No RT60 summary columns are used here, so the list stays empty after clearing.
            Rt60Format.Clear();

            IList<string[]> rowParms = new List<string[]>();
            var dt = BuildByTimeAverageDataTable(rec);
            BuildByTimeAverageDataRecords(rec, dt);
            rowParms.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());



            ws.Cell(++row, 1).InsertData(rowParms);
            ws.Row(row).Style.Font.Bold = true;

            ws.Row(row).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // One pasted row per sample, below the header.
            ws.Cell(++row, 1).InsertData(dt.AsEnumerable());


            AdjustColumnWidths(ws);
        }


        /// <summary>
        /// Writes each event's decay time history: a Decay label on its first row, a 1-based record
        /// number, the time, then one value per in-range band.
        /// </summary>
        public void CreateDetailTimeSeriesExport(SlmRecord rec, XLWorkbook wb)
        {
            IXLWorksheet ws = wb.Worksheets.Add("RT60 Detail Time Series");
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // 1 decimal place is the sheet default; column 2 (record #) and column 3 (time)
            // override it.
            ws.Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.Numeric1DB));

            ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Column(2).Style.Font.Bold = true;
            ws.Column(2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Record numbers are whole numbers.
            ws.Column(2).Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.NumericDB));
            ws.Column(3).Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.Numeric4DB));
            ws.AddConditionalFormat()
              .WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05f)
              .Font.SetFontColor(XLColor.LightGray);


            int row = 0;
            // Clears the list; the time-series columns add no entries.
            Rt60Format.Clear();

            IList<string[]> rowParms = new List<string[]>();
            var dt = BuildRt60DetailTimeSeriesDataTable(rec);
            BuildRt60DetailTimeSeriesDataRecords(rec, dt);
            rowParms.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());



            ws.Cell(++row, 1).InsertData(rowParms);
            ws.Row(row).Style.Font.Bold = true;

            ws.Row(row).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(++row, 1).InsertData(dt.AsEnumerable());

            AdjustColumnWidths(ws);

        }

        #endregion //Sheet Creation
        #region DataTables

        private DataTable BuildSummaryEnsembleDataTable(SlmRecord rec)
        {
            var dt = new DataTable();
            // The label column header comes from the RT60_NORECORD column name.
            var label = rec.GetRT60ColumnName(Rt60RecType.RT60_NORECORD, true, false);
            dt.Columns.Add(label, typeof(string));
            //first column index (1 based)
            FreqCol = dt.Columns.Count;
            // RT60 columns start at column 2 because the label column is first.
            BuildRt60DataTable(rec, dt);

            return dt;
        }
        /// <summary>
        /// Fixed columns: decay number, date, time, overload, position, exclude, frequency label,
        /// in that order, then the RT60 value columns.
        /// </summary>
        private DataTable BuildRt60DetailDataTable(SlmRecord rec)
        {
            var dt = new DataTable();
            string label = "Decay #";
            dt.Columns.Add(label, typeof(int)); // [1 based, count]
            label = "Date";
            dt.Columns.Add(label, typeof(DateTime));//[2]
            label = "Time";
            dt.Columns.Add(label, typeof(DateTime));//[3]
            label = "Overload";
            dt.Columns.Add(label, typeof(string));//[4]
            label = "Position";
            dt.Columns.Add(label, typeof(int));//[5]
            label = "Exclude";
            dt.Columns.Add(label, typeof(string));//[6]
            // Read after the Exclude column is added, so it holds that column's 1-based index, 6.
            ExcludeCol = dt.Columns.Count;
            label = rec.GetRT60ColumnName(Rt60RecType.RT60_NORECORD, true, false);
            dt.Columns.Add(label, typeof(string));//[7]
            // Read after the label column is added, so it holds 7.
            FreqCol = dt.Columns.Count;

            BuildRt60DataTable(rec, dt);

            return dt;
        }

        /// <summary>
        /// Add RT60 columns defined by SlmConstants.Rt60SumAll based on user's RT60 Summary settings.
        /// </summary>
        /// <param name="rec"></param>
        /// <param name="dt"></param>
        private void BuildRt60DataTable(SlmRecord rec, DataTable dt)
        {
            // Receives a new LDConditionalFormat for each RT60 column.
            LDConditionalFormat condFormat = null;
            Rt60RecType colId = Rt60RecType.RT60_NORECORD;
            string label = "";


            // Walks the first colCnt entries of colOrder, so reordering colOrder reorders both
            // columns and formats.
            for (int idx = 0; idx < Rt60SumColumns.colCnt; idx++)
            {
                colId = Rt60SumColumns.colOrder[idx].id;
                // Blank entries produce no column and no format entry, which keeps column indexes
                // dense.
                if (colId == Rt60RecType.RT60_NORECORD) continue;
                /*******************************
                 *  Appending the field to the DataTable
                 ******************************/
                label = rec.GetRT60ColumnName(colId, true, true);
                // Every RT60 value column is float; BuildRt60DataRecord writes floats in the same
                // order.
                dt.Columns.Add(label, typeof(float));

                /********************************************
                 * Conditional formatting section
                 *******************************************/
                condFormat = new LDConditionalFormat();
                condFormat.Id = (int)colId;
                // Columns.Count after the add gives the new column's 1-based index, e.g. 2 for the
                // first RT60 column on Summary or 8 on Detail.
                condFormat.ColFirst = dt.Columns.Count;
                condFormat.ColLast = dt.Columns.Count;
                // Sets the colour threshold ValOne (and ValTwo for banded checks) and the display
                // format for each column type. Types not listed keep the defaults of a new
                // LDConditionalFormat.
                switch (colId)
                {
                    case Rt60RecType.MxError:
                    case Rt60RecType.MxPercent:
                        condFormat.fmtId = FormatType.NumericDB;
                        break;

                    case Rt60RecType.RT60_BK:
                    case Rt60RecType.RT30_BK:
                        // Single threshold: SetQualityFormat colours below, equal to and above it.
                        condFormat.ValOne = SlmConstants.BtLowLimit;
                        condFormat.fmtId = FormatType.Numeric2DB;
                        break;

                    case Rt60RecType.T20_BkdB:
                        condFormat.ValOne = SlmConstants.T20BkLowLimitdB;
                        condFormat.fmtId = FormatType.Numeric1DB;
                        break;

                    case Rt60RecType.T30_BkdB:
                        condFormat.ValOne = SlmConstants.T30BkLowLimitdB;
                        condFormat.fmtId = FormatType.Numeric1DB;
                        break;

                    case Rt60RecType.T30_0586Slope:
                    case Rt60RecType.T20_0586Slope:
                        // Slope columns use two per-mil limits; SetQualityFormat uses them as band
                        // edges.
                        condFormat.ValOne = SlmConstants.Permil05;
                        condFormat.ValTwo = SlmConstants.Permil10;
                        condFormat.fmtId = FormatType.Numeric2DB;
                        break;

                    case Rt60RecType.T30_0586Percent:
                    case Rt60RecType.T20_0586Percent:
                    case Rt60RecType.T30_0586Error:
                    case Rt60RecType.T20_0586Error:
                       // The limits are scaled by 100 to match values that BuildRt60DataRecord
                       // multiplies by 100 for Percent-format columns.
                       condFormat.ValOne = SlmConstants.Percent05 * 100;
                        condFormat.ValTwo = SlmConstants.Percent10 * 100;
                        condFormat.fmtId = FormatType.Numeric2DB;
                        break;


                }

                // The entry is added even for types left unconfigured, so the list matches the
                // RT60 columns one to one.
                Rt60Format.Add(condFormat);
            }
        }
        /// <summary>
        /// Adds one row per frequency band that falls within the record's band limits: the band
        /// label, then the values from BuildRt60DataRecord.
        /// </summary>
        private void BuildSummaryEnsembleDataRecords(SlmRecord rec, DataTable dt)
        {
            var theBand = Frequency.BAND_FULL_2ND;
            // Band limits are compared after subtracting 2 from LoBand and HiBand.
            var freqMin = rec.LoBand - 2;
            var freqMax = rec.HiBand - 2;

            var rt60Bandwidth = rec.GetRT60Bandwidth();
            // leftCol is the number of bins: the third- or full-octave bin count, or 0 for any
            // other bandwidth, in which case no rows are added.
            var leftCol = rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_THIRD ? SlmConstants.ThirdOctaveBins : (rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_FULL ? SlmConstants.FullOctaveBins : 0);
            var offset = 0;
            var incr = 0;
            // Maps a bin to a band index. Full octave uses 3 × bin + 1 (bin 0 gives 1, bin 2 gives
            // 7); third octave uses the bin number itself.
            offset = leftCol == SlmConstants.FullOctaveBins ? 1 : 0;
            incr = leftCol == SlmConstants.FullOctaveBins ? 3 : 1;
            for (int fb = 0; fb < leftCol; fb++)
            {
                theBand = (Frequency)((fb * incr) + offset);
                // Out-of-range bands are skipped, but the bin number, not the band, is what the
                // data calls below receive.
                if (theBand < freqMin || theBand > freqMax) continue;

                DataRow row = dt.NewRow();
                int col = 0;
                // The first cell is the band label text for this bin.
                row[col++] = rec.GetRT60DataAsString(Rt60RecType.RT60_NORECORD, fb, rec.Rt60TriggerMethod);
                // This overload reads the record's ensemble data; col continues from 1.
                BuildRt60DataRecord(rec, fb, row, ref col);
                dt.Rows.Add(row);
            }
        }

        /// <summary>
        /// Adds one row per in-range band for every event, with the event's details on the first
        /// row only.
        /// </summary>
        private void BuildRt60DetailDataRecords(SlmRecord rec, DataTable dt)
        {
            Frequency theBand = Frequency.BAND_FULL_2ND;
            Frequency freqMin = (Frequency)rec.LoBand - 2;
            Frequency freqMax = (Frequency)rec.HiBand - 2;

            var rt60Bandwidth = rec.GetRT60Bandwidth();
            var leftCol = rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_THIRD ? SlmConstants.ThirdOctaveBins : (rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_FULL ? SlmConstants.FullOctaveBins : 0);
            var offset = leftCol == SlmConstants.FullOctaveBins ? 1 : 0;
            var incr = leftCol == SlmConstants.FullOctaveBins ? 3 : 1;

            // Null events are skipped but still advance idx, so decay numbers follow each event's
            // place in the list.
            for (int idx = 0; idx < rec.Events.Count; idx++)
            {
                var e = rec.Events[idx];
                // StartTime counts seconds from SlmConstants.Epoch.
                if (e == null) continue;
                //e.StartTime, calculated seconds since the epoch
                var filterDate = SlmConstants.Epoch.AddSeconds(e.StartTime);

                // Marks the first in-range band row of this event.
                bool isFirst = true;

                var recOffset = 0;
                DateTime exStartDate = DateTime.Now;
                DateTime exStartTime = DateTime.Now;
                string isOverloadStr = string.Empty;
                int position = 0;
                string isExcludeStr = string.Empty;

                // Uses the same bin-to-band mapping and band limits as the Summary rows.
                for (var fb = 0; fb < leftCol; fb++)
                {
                    theBand = (Frequency)((fb * incr) + offset);
                    if (theBand < freqMin || theBand > freqMax) continue;
                    if (isFirst)
                    {
                        // Decay number is the 1-based index in rec.Events.
                        recOffset = idx + 1;
                        // Plug the first row of Overload and Position by each event
                        exStartDate = filterDate;
                        exStartTime = filterDate;
                        isOverloadStr = e.ObaOverLoad ? "Yes" : "No";
                        position = e.T2.Position;
                    }
                    // Only add a characters to Exclude when FALSE
                    isExcludeStr = e.T2.IncludeInAvg ? string.Empty : "X";

                    DataRow row = dt.NewRow();

                    int col = 0;
                    // Later rows skip the five leading cells, leaving them empty so each event's
                    // details appear once.
                    if (isFirst)
                    {
                        row[col++] = recOffset;
                        row[col++] = exStartDate;
                        row[col++] = exStartTime;
                        row[col++] = isOverloadStr;
                        row[col++] = position;
                        isFirst = false;
                    }
                    else
                    {
                        col++;
                        col++;
                        col++;
                        col++;
                        col++;
                    }
                    row[col++] = isExcludeStr;
                    // Frequency label written as text with one decimal place.
                    row[col++] = $"{rec.GetRT60Data(e.T2, Rt60RecType.RT60_NORECORD, fb, rec.Rt60TriggerMethod):F1}";

                    // The values come from this event's own data rather than the ensemble.
                    BuildRt60DataRecord(rec, e.T2, fb, row, ref col);

                    dt.Rows.Add(row);
                }

            }

        }

        /// <summary>
        /// Ensemble overload: reads the values from rec.P1.Rx.T2.
        /// </summary>
        private void BuildRt60DataRecord(SlmRecord rec, int bin, DataRow row, ref int col)
        {
            BuildRt60DataRecord(rec, rec.P1.Rx.T2, bin, row, ref col);
        }

        /// <summary>
        /// Appends one float per non-blank Rt60SumColumns entry, in the same order as the columns
        /// added by BuildRt60DataTable. Values are first scaled to their display unit, then clamped
        /// so anything below InvalidVal becomes InvalidVal.
        /// </summary>
        private void BuildRt60DataRecord(SlmRecord rec, MeasureRt60 t2, int bin, DataRow row, ref int col)
        {

            for (int idx = 0; idx < Rt60SumColumns.colCnt; idx++)
            {
                Rt60RecType colId = (Rt60RecType)Rt60SumColumns.colOrder[idx].id;

                //Skip the blank column
                if (colId == Rt60RecType.RT60_NORECORD) continue;

                // Raw value for this column type and bin, using the record's trigger method.
                float ftVal = rec.GetRT60Data(t2, colId, bin, rec.Rt60TriggerMethod);

                // Column info supplies the display format that decides the scaling below.
                var t = SlmConstants.GetRt60ColumnInfo(colId);
                switch (colId)
                {

                    case Rt60RecType.MxError:
                    case Rt60RecType.MxPercent:
                        // Milli format scales by 1000, e.g. 0.0123 becomes 12.3.
                        if (t.fmtId == FormatType.Milli)
                        {
                            ftVal *= 1000.0f;
                        }
                        //show dashes
                        if (ftVal < SlmConstants.InvalidVal || ftVal == 0.0f)
                        {
                            // For Mx and BK columns an exact zero is also treated as missing and
                            // set to InvalidVal.
                            ftVal = SlmConstants.InvalidVal;
                        }
                        break;

                    case Rt60RecType.RT60_BK:
                    case Rt60RecType.RT30_BK:
                        if (ftVal < SlmConstants.InvalidVal || ftVal == 0.0f)
                        {
                            ftVal = SlmConstants.InvalidVal;
                        }
                        break;

                    case Rt60RecType.T20_BkdB:
                    case Rt60RecType.T30_BkdB:
                        // For background dB columns only values below InvalidVal are replaced;
                        // zero stays.
                        if (ftVal < SlmConstants.InvalidVal)
                        {
                            ftVal = SlmConstants.InvalidVal;
                        }
                        break;

                    case Rt60RecType.T30_0586Slope:
                    case Rt60RecType.T20_0586Slope:
                        // Per-mil format scales by 1000 before the check.
                        if (t.fmtId == FormatType.Permil)
                        {
                            ftVal *= 1000.0f;
                        }
                        if (ftVal < SlmConstants.InvalidVal)
                        {
                            ftVal = SlmConstants.InvalidVal;
                        }
                        break;

                    case Rt60RecType.T30_0586Percent:
                    case Rt60RecType.T20_0586Percent:
                    case Rt60RecType.T30_0586Error:
                    case Rt60RecType.T20_0586Error:
                        // Percent format scales by 100, e.g. 0.05 becomes 5, matching the
                        // thresholds scaled in BuildRt60DataTable.
                        if (t.fmtId == FormatType.Percent)
                        {
                            ftVal *= 100.0f;
                        }
                        if (ftVal < SlmConstants.InvalidVal)
                        {
                            ftVal = SlmConstants.InvalidVal;
                        }
                        break;
                }
                // col is advanced by ref, so the caller's index stays in step with the columns
                // written.
                row[col++] = ftVal;
            }
        }


        /// <summary>
        /// Adds pink, yellow and green fill rules to one column's data range, using cf's row and
        /// column bounds and its thresholds. RowFirst and RowLast must be set before this call.
        /// </summary>
        private void SetQualityFormat(IXLWorksheet ws, LDConditionalFormat cf)
        {
            IXLRange rng = ws.Range(cf.RowFirst, cf.ColFirst, cf.RowLast, cf.ColLast);
            var rt60ReqType = (Rt60RecType)cf.Id;

            float redVal = 0.0f;
            // posVal is ValOne, negVal is ValTwo, absVal is ValOne negated.
            float posVal = cf.ValOne;
            float negVal = cf.ValTwo;
            float absVal = cf.ValOne * -1.0f;

            XLColor red = XLColor.Pink;
            XLColor yellow = XLColor.LightGoldenrodYellow;
            XLColor green = XLColor.LightGreen;

            switch (rt60ReqType)
            {
                case Rt60RecType.RT60_BK:
                case Rt60RecType.RT30_BK:
                    // Single-threshold check: below ValOne pink, equal yellow, above green.
                    rng.AddConditionalFormat().WhenLessThan(posVal).Fill.SetBackgroundColor(red);
                    rng.AddConditionalFormat().WhenEquals(posVal).Fill.SetBackgroundColor(yellow);
                    rng.AddConditionalFormat().WhenGreaterThan(posVal).Fill.SetBackgroundColor(green);
                    break;

                case Rt60RecType.T20_BkdB:
                case Rt60RecType.T30_BkdB:
                    rng.AddConditionalFormat().WhenLessThan(posVal).Fill.SetBackgroundColor(red);
                    rng.AddConditionalFormat().WhenEquals(posVal).Fill.SetBackgroundColor(yellow);
                    rng.AddConditionalFormat().WhenGreaterThan(posVal).Fill.SetBackgroundColor(green);
                    break;

                case Rt60RecType.T30_0586Slope:
                case Rt60RecType.T20_0586Slope:
                case Rt60RecType.T20_0586Percent:
                case Rt60RecType.T30_0586Percent:
                    // Two-limit check: outside 0 to ValTwo pink, ValOne to ValTwo yellow, 0 to
                    // ValOne green. With limits 5 and 10, a value of 7 is yellow and 12 is pink.
                    rng.AddConditionalFormat().WhenNotBetween(redVal, negVal).Fill.SetBackgroundColor(red);
                    rng.AddConditionalFormat().WhenBetween(posVal, negVal).Fill.SetBackgroundColor(yellow);
                    rng.AddConditionalFormat().WhenBetween(redVal, posVal).Fill.SetBackgroundColor(green);
                    break;

                case Rt60RecType.T20_0586Error:
                case Rt60RecType.T30_0586Error:
                    // For error columns the two variables swap colours, so yellow holds light
                    // green and green holds light goldenrod yellow.
                    yellow = XLColor.LightGreen;
                    green = XLColor.LightGoldenrodYellow;
                    // Error values can be negative, so the outer band runs from -ValOne to ValTwo.
                    // Outside it is pink, 0 to ValOne light green, and -ValOne to ValTwo light
                    // goldenrod yellow.
                    rng.AddConditionalFormat().WhenNotBetween(absVal, negVal).Fill.SetBackgroundColor(red);
                    rng.AddConditionalFormat().WhenBetween(redVal, posVal).Fill.SetBackgroundColor(yellow);
                    rng.AddConditionalFormat().WhenBetween(absVal, negVal).Fill.SetBackgroundColor(green);
                    break;

            }
        }


        /*******************
         * By Time DataTables
         *******************/

        private DataTable BuildByTimeAverageDataTable(SlmRecord rec)
        {
            var dt = new DataTable();
            string label = "Time";
            // Sample time column, followed by one column per in-range band.
            dt.Columns.Add(label, typeof(float));
            BuildRt60TimeSeriesDataTable(rec, dt);
            return dt;
        }

        private DataTable BuildRt60DetailTimeSeriesDataTable(SlmRecord rec)
        {
            // Decay label, record number and time come first, then the band columns.
            var dt = new DataTable();
            string label = "Decay";
            dt.Columns.Add(label, typeof(string));
            label = "Record #";
            dt.Columns.Add(label, typeof(int));
            label = "Time";
            dt.Columns.Add(label, typeof(float));
            
            BuildRt60TimeSeriesDataTable(rec, dt);
            return dt;
        }

        /// <summary>
        /// Adds one float column per bin in range, headed by its band label, using the same
        /// bin-to-band mapping and limits as the other tables.
        /// </summary>
        private void BuildRt60TimeSeriesDataTable(SlmRecord rec, DataTable dt)
        {
            var theBand = Frequency.BAND_FULL_2ND;
            var freqMin = rec.LoBand - 2;
            var freqMax = rec.HiBand - 2;
            string hdr = string.Empty;

            var rt60Bandwidth = rec.GetRT60Bandwidth();
            var leftCol = rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_THIRD ? SlmConstants.ThirdOctaveBins : (rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_FULL ? SlmConstants.FullOctaveBins : 0);
            var offset = leftCol == SlmConstants.FullOctaveBins ? 1 : 0;
            var incr = leftCol == SlmConstants.FullOctaveBins ? 3 : 1;

            for (int fb = 0; fb < leftCol; fb++)
            {
                theBand = (Frequency)((fb * incr) + offset);
                if (theBand < freqMin || theBand > freqMax) continue;
                hdr = rec.GetRT60DataAsString(Rt60RecType.RT60_NORECORD, fb, rec.Rt60TriggerMethod);
                dt.Columns.Add(hdr, typeof(float));
            }
        }

        /// <summary>
        /// Adds one row per ensemble sample: the shifted sample time, then that sample's value for
        /// each in-range band.
        /// </summary>
        private void BuildByTimeAverageDataRecords(SlmRecord rec, DataTable dt)
        {
            float fVal = 0;
            // Every time is shifted down by 99 sample periods; with a 0.01 s period, 0.99 is
            // subtracted and a sample at 1.00 shows as 0.01.
            float initialTime = 99 * rec.GetRT60SamplePeriod();

            for (var timeIdx = 0; timeIdx < rec.GetRT60SampleCount(); timeIdx++)
            {
                DataRow row = dt.NewRow();
                var col = 0;
                fVal = rec.GetRT60SampleTime(timeIdx);
                fVal -= initialTime;
                row[col++] = fVal;

                var theBand = Frequency.BAND_FULL_2ND;
                var freqMin = rec.LoBand - 2;
                var freqMax = rec.HiBand - 2;
                var rt60Bandwidth = rec.GetRT60Bandwidth();
                var leftCol = rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_THIRD ? SlmConstants.ThirdOctaveBins : (rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_FULL ? SlmConstants.FullOctaveBins : 0);
                var offset = leftCol == SlmConstants.FullOctaveBins ? 1 : 0;
                var incr = leftCol == SlmConstants.FullOctaveBins ? 3 : 1;

                // Also stops once the row is full, so the writes never go past the columns created
                // by BuildRt60TimeSeriesDataTable.
                for (var fb = 0; fb < leftCol && col < row.Table.Columns.Count; fb++)
                {
                    theBand = (Frequency)((fb * incr) + offset);
                    if (theBand < freqMin || theBand > freqMax) continue;
                    // Values are indexed by sample and bin, not band.
                    row[col++] = rec.GetRT60SampleData(timeIdx, fb);
                }

                dt.Rows.Add(row);
            }
        }

        /// <summary>
        /// Adds one row per stored time-history sample for each event, with times relative to the
        /// event's trigger.
        /// </summary>
        private void BuildRt60DetailTimeSeriesDataRecords(SlmRecord rec, DataTable dt)
        {
            // One sample period for all events, derived from rec.ExcdTHPeriod.
            var period = rec.GetTimeHistorySamplePeriod(rec.ExcdTHPeriod);

            // Null events are skipped; decay labels still use the list index, so numbering follows
            // list positions.
            for (var n = 0; n < rec.Events.Count; n++)
            {
                var e = rec.Events[n];
                if (e == null) continue;

                var isFirst = true;
                var decayId = string.Empty;


                var tSampleOffset = 0;
                var timeVal = 0.0f;
                // timeVal starts at 0 for each event because it is declared inside the event loop.
                for (int idx = 0; idx < e.ETHData.NumSamples; idx++)
                {
                    DataRow row = dt.NewRow();
                    int col = 0;
                    // Record number is 1-based within the event.
                    tSampleOffset = idx + 1;
                    if (isFirst)
                    {
                        decayId = $"Decay {n + 1}";
                        // First sample sits before the trigger: with 10 pre-trigger samples and a
                        // 0.1 s period it is -1.0, then -0.9, and the 11th sample is at 0.0.
                        timeVal -= e.NumPreTrigTHSamples * period;

                        isFirst = false;
                    }
                    else
                    {
                        decayId = string.Empty;
                        // Each later sample adds one period; only the first row carries the Decay
                        // label.
                        timeVal += period;
                    }

                    row[col++] = decayId;
                    row[col++] = tSampleOffset;
                    row[col++] = timeVal;

                    var theBand = Frequency.BAND_FULL_2ND;
                    var freqMin = rec.LoBand - 2;
                    var freqMax = rec.HiBand - 2;
                    var rt60Bandwidth = rec.GetRT60Bandwidth();
                    var leftCol = rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_THIRD ? SlmConstants.ThirdOctaveBins : (rt60Bandwidth == Rt60Bandwidth.RT60_BANDWIDTH_FULL ? SlmConstants.FullOctaveBins : 0);
                    var offset = leftCol == SlmConstants.FullOctaveBins ? 1 : 0;
                    var incr = leftCol == SlmConstants.FullOctaveBins ? 3 : 1;
                    // Stops at whichever comes first: the bin count, the event's stored bin count
                    // (ObaSize) or the last column of the row.
                    for (var fb = 0; fb < leftCol && fb < e.ETHData.ObaSize && col < row.Table.Columns.Count; fb++)
                    {
                        theBand = (Frequency)((fb * incr) + offset);
                        if (theBand < freqMin || theBand > freqMax) continue;

                        // Reads sample idx of this event at bin fb.
                        row[col++] = e.ETHData.ETHRecs[idx].oba[fb];
                    }
                    dt.Rows.Add(row);
                    }
            }
       
        }

        #endregion //DataTables
    }
}
