/*
 * Builds the "Summary" worksheet of an XLSX export from one SlmRecord, writing label, value and
 * units cells down the sheet. A single row cursor, rowIdx, is advanced before each row is written,
 * and sections are gated by purchase-option bits, meter type and record flags. Some sections are
 * written inline and others by helper methods, which take the cursor by ref or return the next
 * row, so their order sets the layout. Conditional formats grey out invalid or under-range values
 * and highlight a failed seal, and column widths are fitted once all rows exist.
 */
using System;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.TalmeDex
{
    public sealed partial class SlmExportXlsx : BaseExportXlsx, ISlmExport
    {
        /// <summary>
        /// Fills a newly added "Summary" sheet in wb from rec. The fields UserRow, LocationRow,
        /// JobDescriptionRow and NoteRow on rec are overwritten with the rows where those values
        /// land.
        /// </summary>
        public override void CreateSummaryExport(SlmRecord rec, XLWorkbook wb)
        {
            var ws = wb.Worksheets.Add("Summary");
            // Sets sheet-wide defaults first: a two-place number format and right alignment.
            // Column 1 (labels) is then made left-aligned and bold, and column 3 (units)
            // left-aligned, so later rows only style exceptions.
            ws.Style.NumberFormat.SetFormat(SlmCore.GetExcelFormatString(FormatType.DoubleSigPlaceFormat, false)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            ws.Column(1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left).Font.SetBold();
            ws.Column(3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            // rowIdx is the one cursor shared by every section; each row is written at rowIdx
            // after an increment, and an extra increment leaves a blank spacer row.
            int rowIdx = 1;
            int colIdx = 1;
            // These scratch values are reused for every row, so each row must set the ones it
            // passes before calling AddSummaryRow.
            float fVal = 0.0f;
            string sVal = string.Empty;
            string descVal = string.Empty;
            string unitsVal = string.Empty;
            string formatVal = string.Empty;

            DefinedNames names = new DefinedNames();
            DefinedName nameCross = new DefinedName { Name = "SummaryInfo", Text = "Sheet1!$B$1:$B$11" };

            names.Append(nameCross);
            // Adds cells B1:B11 to the named range "SummaryInfo". That is the value column of the
            // heading row and the header rows that follow it.
            ws.Range(@"B1:B11").AddToNamed("SummaryInfo");

            // make summary section
            sVal = "Summary";
            // AddSectionHeadingRow writes the bold heading for a section. DefaultColumnWidth is
            // passed along to it.
            AddSectionHeadingRow(ws, rowIdx, 1, sVal, DefaultColumnWidth);

            //adding the next row, always start at beginning column
            rowIdx++;
            sVal = "File Name on Meter";
            descVal = rec.DataFileName;
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "File Name on PC";
            // The PC file name is prefixed with four spaces. Columns B to D of this row are then
            // merged and left-aligned, so a long name spreads across them instead of being cut off
            // by column C.
            descVal = "    " + rec.LdbinFileName;
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");
            ws.Range(rowIdx, colIdx + 1, rowIdx, colIdx + 3).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            rowIdx++;
            sVal = "Serial Number";
            fVal = rec.SerialNum;
            formatVal = SlmCore.GetExcelFormatString(FormatType.SlmDeviceSerialNumberFormat, false);

            // Written through the numeric overload of AddSummaryRow, so the serial number is
            // stored as a number and shown through the serial-number format string.
            AddSummaryRow(ws, rowIdx, colIdx, sVal, fVal, null, null, formatVal);

            rowIdx++;
            sVal = "Model";
            descVal = rec.GetFullModelString();
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Firmware Version";
            descVal = rec.FirmwareRev;
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "User";
            // Stores the sheet row of the User value on rec, so that row stays known after the
            // export.
            rec.UserRow = rowIdx;
            descVal = rec.User;
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Location";
            rec.LocationRow = rowIdx;
            descVal = rec.Location;
            rec.LocationRow = rowIdx;
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Job Description";
            rec.JobDescriptionRow = rowIdx;
            descVal = rec.JobDescription;
            rec.JobDescriptionRow = rowIdx;
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Note";
            rec.NoteRow = rowIdx;
            descVal = rec.Note;
            rec.NoteRow = rowIdx;
            // The Note row is left-aligned over columns 1 to 6, and B to F are merged with
            // wrapping, so a long note wraps inside the merged block.
            ws.Range(rowIdx, 1, rowIdx, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            ws.Range(rowIdx, 2, rowIdx, 6).Merge().Style.Alignment.WrapText = true;

            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;

            // ptb section
            if ((rec.PurOptions & 134217728u) > 0)
            {
                sVal = "PTB Info";
                AddSectionHeadingRow(ws, ++rowIdx, 1, sVal, DefaultColumnWidth);

                rowIdx++;
                sVal = "Manufacturer";
                descVal = "BrireTo";
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "Model";
                descVal = rec.GetFullModelString();
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "Firmware Version";
                descVal = rec.FirmwareRev;
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "Firmware Installed";
                // The install time is a Unix timestamp, formatted with offset 0 in the preferred
                // date-time format and marked " UTC" explicitly.
                descVal = LDConvert.GetUnixTimeAsString(rec.PTBInfo.timestamp, 0, PreferredDateTimeFormat);
                descVal += " UTC";
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "Preamp";
                descVal = rec.PreampName;
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "Microphone";
                descVal = rec.GetMicrophoneInfo();
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                Calibration calData;
                // GetPreCalData fills calData through an out parameter. Only its date-time string
                // is shown here.
                rec.GetPreCalData(out calData);
                sVal = "Last Calibration";
                descVal = calData.GetCalDateTimeString(PreferredDateTimeFormat);
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "Certified Mic Sensitivity";
                fVal = rec.PTBInfo.certifiedMicSensitivity;
                unitsVal = "mV/Pa";
                // Both sensitivities use the same signed three-place format, with units in mV/Pa.
                formatVal = SlmCore.GetExcelFormatString(FormatType.Signed3UnitFormat, false);
                AddSummaryRow(ws, rowIdx, colIdx, sVal, fVal, unitsVal, null, formatVal);

                rowIdx++;
                sVal = "Actual Mic Sensitivity";
                fVal = rec.PTBInfo.actualMicSensitivity;
                unitsVal = "mV/Pa";
                formatVal = SlmCore.GetExcelFormatString(FormatType.Signed3UnitFormat, false);
                AddSummaryRow(ws, rowIdx, colIdx, sVal, fVal, unitsVal, null, formatVal);

                rowIdx++;
                sVal = "PTB Seal";
                // The seal shows "Valid" only when sealStateFlags is zero and sealState equals
                // SlmConstants.ValidPTBSeal. Any other combination gives "Invalid".
                descVal = (rec.PTBInfo.sealStateFlags == 0 && SlmConstants.ValidPTBSeal == rec.PTBInfo.sealState ? "Valid" : "Invalid");
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");
                // A conditional format on the seal value cell fills it orange-red whenever it
                // contains "Invalid". The highlight follows the cell text if it is edited later.
                ws.Cell(rowIdx, colIdx + 1).AddConditionalFormat().WhenContains("Invalid").Fill.SetBackgroundColor(XLColor.OrangeRed);
                // After this increment, the pre-increment at the Measurement heading leaves one
                // blank row after the PTB block.
                rowIdx++;
            }

            // measure section
            sVal = "Measurement";
            AddSectionHeadingRow(ws, ++rowIdx, 1, sVal, DefaultColumnWidth);

            rowIdx++;
            sVal = "Description";
            descVal = rec.OverallTitle;
            ws.Range(rowIdx, 1, rowIdx, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            // Like the Note row, the Description spans merged columns B to F with wrapping, so a
            // long overall title stays readable.
            ws.Range(rowIdx, 2, rowIdx, 6).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            // GPS data
            if (((rec.PurOptions & (uint)PurchaseOption.LDSLM_PURCH_BIT11_CART_MODE) > 0) && (rec.GPSControl != GPSControl.GPSCtl_Off))
            {
                bool validGPS = false;
                if (rec.MeterType == MeterType.JR)
                {
                    // JR meters need a flags value of at least 3 to count as synchronized, while
                    // other meters accept any non-zero value. For example, flags = 2 is valid on a
                    // non-JR meter but shows "GPS Not Synchronized" on a JR.
                    validGPS = (rec.GPSData.flags >= 3 ? true : false);
                }
                else
                {
                    validGPS = (rec.GPSData.flags > 0 ? true : false);
                }

                rowIdx++;
                sVal = "Latitude";
                // Degrees are written whole and minutes to three decimals. For example, deg 45 and
                // min 12.3456 give 45° 12.346'.
                descVal = validGPS ? string.Format("{0}° {1:F3}'", rec.GPSData.latitude.deg, rec.GPSData.latitude.min) : "GPS Not Synchronized";
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "Longitude";
                descVal = validGPS ? string.Format("{0}° {1:F3}'", rec.GPSData.longitude.deg, rec.GPSData.longitude.min) : "GPS Not Synchronized";
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "Elevation";
                // Altitude is converted to the record's preferred units and written as text with
                // one decimal. The units cell is left empty when GPS is not synchronized.
                descVal = validGPS ? string.Format("{0:F1}", SlmConvert.ConvertToPreferredUnits(rec.Units, UnitType.Altitude, rec.GPSData.altitude)) : "GPS Not Synchronized";
                unitsVal = validGPS ? rec.GetPreferredUnits(UnitType.Altitude) : "";
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, unitsVal);
            }
            rowIdx++;

            // These helpers take rowIdx by ref and leave it at their last written row. The
            // increment between them adds a spacer row.
            AddMeasurementTimeSection(rec, ws, ref rowIdx, colIdx);
            rowIdx++;
            AddPrePostCalibrationSection(rec, ws, ref rowIdx, colIdx);

            // settings section
            rowIdx++;
            sVal = "Overall Settings";
            AddSectionHeadingRow(ws, rowIdx, 1, sVal, DefaultColumnWidth);

            rowIdx++;
            sVal = "RMS Weight";
            // The weighting enum's ToString output is followed by " Weighting".
            descVal = string.Format("{0} Weighting", rec.FrequencyWeighting.ToString());
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Peak Weight";
            descVal = string.Format("{0} Weighting", rec.PeakWeighting.ToString());
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Detector";
            descVal = rec.Detector.ToString();
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Preamp";
            descVal = rec.PreampName;
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Microphone Correction";
            // RICorrection is used only when it lies in 0 to 8; any other value falls back to
            // entry 0 of SlmConstants.RICorrections. For example, 12 or -1 both show the entry at
            // index 0.
            int index = (((int)rec.RICorrection >= 0) && ((int)rec.RICorrection < 9) ? (int)rec.RICorrection : 0);
            descVal = SlmConstants.RICorrections[index];
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            rowIdx++;
            sVal = "Integration Method";
            descVal = rec.Integration.ToString();
            AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

            // oba purchase options start of group
            if (((rec.PurOptions & (uint)PurchaseOption.LDSLM_PURCH_BIT1_OBA) > 0)
              || ((rec.PurOptions & (uint)PurchaseOption.LDSLM_PURCH_BIT0_FULLOBA) > 0))
            {
                rowIdx++;
                sVal = "OBA Range";
                // The same stored range value is named differently per meter type. On a JR, High
                // shows "High" and anything else "Normal". On other meters, High shows "Normal"
                // and anything else "Low".
                ObaRange obaRange = (ObaRange)rec.FullOctaveSpectra.range;
                if (rec.MeterType == MeterType.JR)
                {
                    descVal = (obaRange == ObaRange.High) ? "High" : "Normal";
                }
                else
                {
                    descVal = (obaRange == ObaRange.High) ? "Normal" : "Low";
                }
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "OBA Bandwidth";
                // Any bandwidth other than the three listed shows "None".
                switch (rec.ObaBandWidth)
                {
                    case ObaBandwidth.ObaBandWidth_1_1:
                        descVal = "1/1 Octave";
                        break;
                    case ObaBandwidth.ObaBandWidth_1_3:
                        descVal = "1/3 Octave";
                        break;
                    case ObaBandwidth.ObaBandWidth_Both:
                        descVal = "1/1 and 1/3";
                        break;
                    default:
                        descVal = "None";
                        break;
                }
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "OBA Freq. Weighting";
                // ObaWeightIndex is accepted only in 0 to 2, otherwise index 0 is used. This keeps
                // the lookup in SlmConstants.Weights within those three entries.
                index = (((int)rec.ObaWeightIndex >= 0) && ((int)rec.ObaWeightIndex <= 2) ? (int)rec.ObaWeightIndex : 0);
                descVal = string.Format("{0} Weighting", SlmConstants.Weights[index]);
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");

                rowIdx++;
                sVal = "OBA Max Spectrum";
                index = (((int)rec.ObaWeightIndex >= 0) && ((int)rec.ObaWeightIndex <= 2) ? (int)rec.ObaWeightIndex : 0);
                // An ObaMaxSpectra of 0 shows "At LMax", and every other value shows "Bin Max".
                descVal = (rec.ObaMaxSpectra == 0 ? "At LMax" : "Bin Max");
                AddSummaryRow(ws, rowIdx, colIdx, sVal, descVal, "");
                // oba purchase options end of group
            }

            // 831 specific settings
            if (rec.Is831())
            {
                rowIdx++;
                sVal = "Gain";
                fVal = (rec.SlmGain == 0) ? 0 : 20;
                unitsVal = UnitsType.Unit_dB;
                formatVal = SlmCore.GetExcelFormatString(FormatType.DoubleSigPlaceFormat, false);
                AddSummaryRow(ws, rowIdx, colIdx, sVal, fVal, unitsVal, null, formatVal);
            }
            rowIdx++;

            // narrowband snapshot values
            int i = 0;
            // colIdx is set to 0 so that colIdx + 1 addresses column 1 for the Overload row. The
            // loops below then reset it to 2 for value columns.
            colIdx = 0;
            fVal = 0.0f;
            unitsVal = UnitsType.Unit_dB;
            // The overload and under-range table is written only when NFWeighting is in 0 to 2.
            // Otherwise no rows are written, and colIdx stays 0 when it is passed on below.
            if ((rec.NFWeighting >= 0) && (rec.NFWeighting <= 2))
            {
                ws.Cell(rowIdx, colIdx + 1).SetValue("Overload");
                // The stored overload value is converted with SlmConvert.VsqTodB and shown in dB.
                fVal = SlmConvert.VsqTodB(rec.NFOverload);
                ws.Cell(rowIdx, colIdx + 2).SetValue(fVal);
                ws.Cell(rowIdx, colIdx + 3).SetValue(unitsVal);
                rowIdx++;
                i = 0;
                colIdx = 2;
                // A header row of weight names starts at column 2, one column per weight, and the
                // whole row is made bold and right-aligned.
                for (; i < SlmConstants.NumWeights; i++, colIdx++)
                {
                    ws.Cell(rowIdx, colIdx).SetValue(SlmConstants.Weights[i]);
                }
                ws.Row(rowIdx).Style.Font.Bold = true;
                ws.Row(rowIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                fVal = 0.0f;
                ws.Cell(++rowIdx, 1).SetValue("Under Range Peak");
                i = 0;
                colIdx = 2;
                for (; i < SlmConstants.NumWeights; i++, colIdx++)
                {
                    fVal = BroadbandUnderRangePeak[i];
                    ws.Cell(rowIdx, colIdx).SetValue(fVal);
                    ws.Cell(rowIdx, colIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    // The cell for the record's peak weighting is bolded, so the value that
                    // applies to this measurement stands out among the weights.
                    if ((int)rec.PeakWeightIndex == i)
                    {
                        ws.Cell(rowIdx, colIdx).Style.Font.Bold = true;
                    }
                }
                // After the loop, colIdx is one past the last weight column, so "dB" lands right
                // after the values. For example, with three weights the values fill columns 2 to 4
                // and the units go in column 5.
                ws.Cell(rowIdx, colIdx).SetValue(unitsVal);
                ws.Cell(rowIdx, colIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                fVal = 0.0f;
                ws.Cell(++rowIdx, 1).SetValue("Under Range Limit");
                i = 0;
                colIdx = 2;
                for (; i < SlmConstants.NumWeights; i++, colIdx++)
                {
                    // The Under Range Limit row uses BroadbandUnderRangeRms and bolds the RMS
                    // weighting's column. The same array later sets the grey-out threshold for the
                    // statistics values.
                    fVal = BroadbandUnderRangeRms[i];
                    ws.Cell(rowIdx, colIdx).SetValue(fVal);
                    ws.Cell(rowIdx, colIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    if ((int)rec.RmsWeightIndex == i)
                    {
                        ws.Cell(rowIdx, colIdx).Style.Font.Bold = true;
                    }
                }
                ws.Cell(rowIdx, colIdx).SetValue(unitsVal);
                ws.Cell(rowIdx, colIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                fVal = 0.0f;
                ws.Cell(++rowIdx, 1).SetValue("Noise Floor");
                i = 0;
                colIdx = 2;
                for (; i < SlmConstants.NumWeights; i++, colIdx++)
                {
                    // Noise floor values are written for every weight with no bold highlight.
                    fVal = BroadbandNoiseFloor[i];
                    ws.Cell(rowIdx, colIdx).SetValue(fVal);
                    ws.Cell(rowIdx, colIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
                ws.Cell(rowIdx, colIdx).SetValue(unitsVal);
                ws.Cell(rowIdx, colIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }

            // device dependent
            rowIdx++;
            // AddSystemMetricsSection returns the row cursor to continue from. It is called only
            // when the record reports system metrics.
            if (rec.IsSystemMetricsAvailable())
            {
                rowIdx = AddSystemMetricsSection(ws, rec, rowIdx);
            }

            rowIdx++;
            // measurement stats section
            rowIdx = AddMeasurementResultsSection(ws, rec, rowIdx, colIdx, unitsVal);

            // statistics section
            string labelText = string.Empty;
            // topRowIdx marks the first Ln row, so the conditional format below covers exactly the
            // statistics block.
            int topRowIdx = rowIdx;
            unitsVal = UnitsType.Unit_dB;
            sVal = "Statistics";
            AddSectionHeadingRow(ws, ++rowIdx, 1, sVal, DefaultColumnWidth);
            for (i = 0; i < SlmConstants.NumLns; i++)
            {
                // With French NF30 active, the label is "LNF" plus the Ln percentage to two
                // decimals, for example 10 gives "LNF 10.00". Otherwise the percentage is appended
                // to a weight and detector prefix built by SlmLegacy.
                if (rec.IsFrenchNf30Active())
                {
                    labelText = string.Format("LNF {0:F2}", rec.LnValues[i]);
                }
                else
                {
                    labelText = SlmLegacy.MakeLWeightDetectorString((int)rec.RmsWeightIndex, (int)rec.DetectorIndex, "");
                    labelText += string.Format("{0:F2}", rec.LnValues[i]);
                }

                ws.Cell(++rowIdx, 1).SetValue(labelText);

                fVal = rec.GetLn(i);
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                if (i == 0)
                {
                    topRowIdx = rowIdx;
                }
            }
            // Ln values between -99 and the under-range RMS limit of the selected weighting are
            // shaded light grey, marking results at or below the under-range level.
            ws.Range(topRowIdx, 2, rowIdx, 2).AddConditionalFormat().WhenBetween(-99.0, BroadbandUnderRangeRms[(int)rec.RmsWeightIndex]).Fill.SetBackgroundColor(XLColor.LightGray);
            rowIdx++;

            // weather section
            labelText = "";
            // Weather rows need both the weather purchase bit and a WeatherOption greater than
            // zero.
            if (((rec.PurOptions & (uint)PurchaseOption.LDSLM_PURCH_BIT9_WEATHER) > 0) && ((int)rec.WeatherOption > 0))
            {
                sVal = "Weather";
                AddSectionHeadingRow(ws, ++rowIdx, 1, sVal, DefaultColumnWidth);

                unitsVal = rec.GetPreferredUnits(UnitType.Wind);
                ws.Cell(++rowIdx, 1).SetValue("Avg Wind Speed");
                // Each reading passes through ValidateWeatherValue. Unit conversion is applied
                // only when the result is above SlmConstants.InvalidVal and the option is
                // WEATHER_ENABLE_VAISALA, so invalid markers stay unconverted and are greyed out
                // later.
                fVal = ValidateWeatherValue(rec.Weather.WindSpeedAvg);
                if ((fVal > SlmConstants.InvalidVal) && (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA))
                {
                    fVal = rec.ConvertToPreferredUnits(UnitType.Wind, fVal);
                }
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);
                // topRowIdx marks the first wind row, so the one-decimal format can be applied
                // from here down to the gust direction row.
                topRowIdx = rowIdx;

                ws.Cell(++rowIdx, 1).SetValue("Gust Speed");
                fVal = ValidateWeatherValue(rec.Weather.WindSpeedMax);
                if ((fVal > SlmConstants.InvalidVal) && (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA))
                {
                    fVal = rec.ConvertToPreferredUnits(UnitType.Wind, fVal);
                }
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                ws.Cell(++rowIdx, 1).SetValue("Min Wind Speed");
                fVal = ValidateWeatherValue(rec.Weather.WindSpeedMin);
                if ((fVal > SlmConstants.InvalidVal) && (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA))
                {
                    fVal = rec.ConvertToPreferredUnits(UnitType.Wind, fVal);
                }
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                labelText = string.Format("Gust Dir ({0})", SlmConstants.WindDirUnits[(int)rec.WindDirection]);
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                // ConvertWindDirection overwrites labelText and unitsVal through ref. Its text is
                // written first, and if it parses as a float the cell is rewritten as a number.
                // For example, "270" becomes numeric 270, while text that does not parse stays as
                // text.
                fVal = SlmConvert.ConvertWindDirection(rec.Weather.WindDirMax, rec.WindDirection, ref labelText, ref unitsVal);
                ws.Cell(rowIdx, 2).SetValue(labelText);
                if (float.TryParse(labelText, out fVal))
                {
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 2).SetDataType(XLDataType.Number);
                }
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                ws.Range(topRowIdx, 2, rowIdx, 2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.SingleSigPlaceFormat, false);

                ws.Cell(++rowIdx, 1).SetValue("Windy Dir");

                i = 0;
                colIdx = 2;
                for (; i < SlmConstants.WindDirStatsBins; i++, colIdx++)
                {
                    // Bin labels take every second entry of SlmConstants.WindDirs: bin i uses
                    // index i * 2, so bin 1 shows entry 2.
                    labelText = SlmConstants.WindDirs[i * 2];
                    ws.Cell(rowIdx, colIdx).SetValue(labelText);
                }
                ws.Range(rowIdx, 2, rowIdx, colIdx).Style.Font.Bold = true;
                ws.Range(rowIdx, 2, rowIdx, colIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                rowIdx++;
                i = 0;
                colIdx = 2;
                for (; i < SlmConstants.WindDirStatsBins; i++, colIdx++)
                {
                    // One percentage per bin, on the row below the labels, with two decimals and
                    // right alignment.
                    fVal = rec.GetWindyDirPercentage(i);
                    ws.Cell(rowIdx, colIdx).SetValue(fVal);
                }
                ws.Range(rowIdx, 2, rowIdx, colIdx).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.DoubleSigPlaceFormat, false);
                ws.Range(rowIdx, 2, rowIdx, colIdx).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                unitsVal = rec.GetPreferredUnits(UnitType.Temperature);
                fVal = ValidateWeatherValue(rec.Weather.ADC1Avg);
                // With Vaisala, the label is fixed and the value converted to preferred
                // temperature units. Otherwise the label comes from ADC1Description and the value
                // is written as validated. The units cell uses the preferred temperature units in
                // both cases.
                if (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA)
                {
                    labelText = "Avg Temp";
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Temperature, fVal);
                    }
                }
                else
                {
                    labelText = string.Format("{0} {1}", rec.ADC1Description, "Avg");
                }
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);
                // topRowIdx is reset to the first ADC row, so the one-decimal format at the end of
                // this section covers every reading row from here on.
                topRowIdx = rowIdx;

                fVal = ValidateWeatherValue(rec.Weather.ADC1Max);
                if (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA)
                {
                    labelText = "Max Temp";
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Temperature, fVal);
                    }
                }
                else
                {
                    labelText = string.Format("{0} {1}", rec.ADC1Description, "Max");
                }
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                fVal = ValidateWeatherValue(rec.Weather.ADC1Min);
                if (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA)
                {
                    labelText = "Min Temp";
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Temperature, fVal);
                    }
                }
                else
                {
                    labelText = string.Format("{0} {1}", rec.ADC1Description, "Min");
                }
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                // done with temperature, move to humidity
                unitsVal = rec.GetPreferredUnits(UnitType.Humidity);
                // The second channel follows the same pattern, with humidity units and
                // ADC2Description as the label source when not Vaisala.
                fVal = ValidateWeatherValue(rec.Weather.ADC2Avg);
                if (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA)
                {
                    labelText = "Avg Humidity";
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Humidity, fVal);
                    }
                }
                else
                {
                    labelText = string.Format("{0} {1}", rec.ADC2Description, "Avg");
                }
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                fVal = ValidateWeatherValue(rec.Weather.ADC2Max);
                if (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA)
                {
                    labelText = "Max Humidity";
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Humidity, fVal);
                    }
                }
                else
                {
                    labelText = string.Format("{0} {1}", rec.ADC2Description, "Max");
                }
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                fVal = ValidateWeatherValue(rec.Weather.ADC2Min);
                if (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA)
                {
                    labelText = "Min Humidity";
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Humidity, fVal);
                    }
                }
                else
                {
                    labelText = string.Format("{0} {1}", rec.ADC2Description, "Min");
                }
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                // vaisala only
                if (rec.WeatherOption == WeatherEnable.WEATHER_ENABLE_VAISALA)
                {

                    unitsVal = rec.GetPreferredUnits(UnitType.Barometer);
                    labelText = "Barometer Avg";
                    fVal = ValidateWeatherValue(rec.Weather.ADC3Avg);
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Barometer, fVal);
                    }
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);

                    labelText = "Barometer High";
                    fVal = ValidateWeatherValue(rec.Weather.ADC3Max);
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Barometer, fVal);
                    }
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);

                    labelText = "Barometer Low";
                    fVal = ValidateWeatherValue(rec.Weather.ADC3Min);
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Barometer, fVal);
                    }
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);

                    unitsVal = rec.GetPreferredUnits(UnitType.Precipitation);
                    labelText = "Rain Accumulation";
                    fVal = ValidateWeatherValue(rec.Weather.RainTotal);
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Precipitation, fVal);
                    }
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);

                    unitsVal = rec.GetPreferredUnits(UnitType.PrecipRate);
                    labelText = "Rain Max Rate";
                    fVal = ValidateWeatherValue(rec.Weather.RainMaxRate);
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.PrecipRate, fVal);
                    }
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);

                    // Durations are written in seconds without unit conversion.
                    unitsVal = "s";
                    labelText = "Rain Duration";
                    fVal = ValidateWeatherValue(rec.Weather.RainDuration);
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);

                    unitsVal = rec.GetPreferredUnits(UnitType.Hail);
                    labelText = "Hail Accumulation";
                    fVal = ValidateWeatherValue(rec.Weather.HailTotal);
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.Hail, fVal);
                    }
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);

                    unitsVal = rec.GetPreferredUnits(UnitType.HailRate);
                    labelText = "Hail Max Rate";
                    fVal = ValidateWeatherValue(rec.Weather.HailMaxRate);
                    if (fVal > SlmConstants.InvalidVal)
                    {
                        fVal = rec.ConvertToPreferredUnits(UnitType.HailRate, fVal);
                    }
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);

                    unitsVal = "s";
                    labelText = "Hail Duration";
                    fVal = ValidateWeatherValue(rec.Weather.HailDuration);
                    ws.Cell(++rowIdx, 1).SetValue(labelText);
                    ws.Cell(rowIdx, 2).SetValue(fVal);
                    ws.Cell(rowIdx, 3).SetValue(unitsVal);
                }
                // Applies one-decimal formatting to column B from the first ADC row through the
                // last weather row.
                ws.Range(topRowIdx, 2, rowIdx, 2).Style.NumberFormat.Format = SlmCore.GetExcelFormatString(FormatType.SingleSigPlaceFormat, false);
            }

            // preamp section
            if (rec.IsOutdoorPreampAvailable())
            {
                rowIdx++;
                // Model numbers 426 and 2102 are labelled "426A12", and 2103 and 8451 are labelled
                // "PRM2103".
                if ((rec.EnvPreampInfo.modelnum == 426) || (rec.EnvPreampInfo.modelnum == 2102))
                {
                    labelText = "426A12";
                }
                else if ((rec.EnvPreampInfo.modelnum == 2103) || (rec.EnvPreampInfo.modelnum == 8451))
                {
                    labelText = "PRM2103";
                }
                ws.Cell(++rowIdx, 1).SetValue(labelText);

                labelText = "Serial Number";
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                fVal = rec.EnvPreampInfo.serialnum;
                ws.Cell(rowIdx, 2).SetValue(fVal);
                // The "000000" format pads the serial to six digits, so 1234 is shown as 001234.
                ws.Cell(rowIdx, 2).Style.NumberFormat.Format = "000000";

                unitsVal = rec.GetPreferredUnits(UnitType.Temperature);
                labelText = "Temperature Max";
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                fVal = rec.EnvPreampData.TempMax;
                // Readings whose magnitude exceeds 1000 are replaced by SlmConstants.InvalidVal
                // instead of being converted. For example, 1500 becomes InvalidVal, while 25 is
                // converted to preferred temperature units.
                if (Math.Abs(fVal) > 1000.0f)
                {
                    fVal = SlmConstants.InvalidVal;
                }
                else
                {
                    fVal = rec.ConvertToPreferredUnits(UnitType.Temperature, fVal);
                }
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                labelText = "Dew Point Max";
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                fVal = rec.EnvPreampData.DewMax;
                if (Math.Abs(fVal) > 1000.0f)
                {
                    fVal = SlmConstants.InvalidVal;
                }
                else
                {
                    fVal = rec.ConvertToPreferredUnits(UnitType.Temperature, fVal);
                }
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                labelText = "Dew Point Min";
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                fVal = rec.EnvPreampData.DewMin;
                if (Math.Abs(fVal) > 1000.0f)
                {
                    fVal = SlmConstants.InvalidVal;
                }
                else
                {
                    fVal = rec.ConvertToPreferredUnits(UnitType.Temperature, fVal);
                }
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                unitsVal = rec.GetPreferredUnits(UnitType.Humidity);
                labelText = "Relative Humidity Max";
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                // Humidity readings get the same magnitude check but no unit conversion.
                fVal = rec.EnvPreampData.RHMax;
                if (Math.Abs(fVal) > 1000.0f)
                {
                    fVal = SlmConstants.InvalidVal;
                }
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);

                labelText = "Relative Humidity Min";
                ws.Cell(++rowIdx, 1).SetValue(labelText);
                fVal = rec.EnvPreampData.RHMin;
                if (Math.Abs(fVal) > 1000.0f)
                {
                    fVal = SlmConstants.InvalidVal;
                }
                ws.Cell(rowIdx, 2).SetValue(fVal);
                ws.Cell(rowIdx, 3).SetValue(unitsVal);
            }
            rowIdx++;
            rowIdx++;

            // Greys out every cell used so far whose value is at most InvalidVal plus 2e-05. The
            // small margin also catches marker values that shifted slightly through float storage.
            // Rows added after this call are outside the range.
            ws.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan(SlmConstants.InvalidVal + 2e-05).Font.SetFontColor(XLColor.LightGray);

            // colIdx goes back to 1, because the narrowband and weather loops may have left it at
            // a higher column.
            colIdx = 1;
            // cal history section
            if (rec.IsValidCalHistoryAvailable())
            {
                // Cal history and cal check history are written only when the record reports valid
                // data. Each helper advances rowIdx by ref, and a spacer row follows.
                AddCalHistorySection(rec, ws, ref rowIdx, colIdx);

                rowIdx++;
            }

            // cal check history section
            if (rec.IsValidCalCheckHistoryAvailable())
            {
                AddCalCheckHistorySection(rec, ws, ref rowIdx, colIdx);

                rowIdx++;
            }

            // Column widths are fitted once after all rows exist. Any exception from
            // AdjustToContents is swallowed, so the filled sheet is kept with its current widths.
            try
            {
                ws.Columns().AdjustToContents();
            }
            catch
            {
                // to protect against no row error
            }
        }
    }
}
