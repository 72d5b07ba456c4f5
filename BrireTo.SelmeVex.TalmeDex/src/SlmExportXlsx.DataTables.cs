/*
 * Builds the DataTables and fills the DataRows for three exports of a measurement record: event
 * history, event time history and the regular time history. Each table builder adds columns in a
 * fixed order, and the matching record builder writes values through a zero-based column index
 * passed by ref, so the two must test the same flags to stay aligned. Column positions are stored
 * as one-based numbers, taken from Columns.Count right after an add, in DateTimeColumns,
 * OverloadColumn, ObaOverloadColumn, SoundRecordColumn and the gust and average-direction out
 * parameters. Session-log rows set StartTime and reset the running duration, and later data rows
 * with small timestamps are placed relative to that start.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.TalmeDex
{
    public sealed partial class SlmExportXlsx : BaseExportXlsx, ISlmExport
    {
        /// <summary>
        /// Writes one event's values into row from col onward and leaves col just past the last one
        /// written. Columns are appended in sequence, so every condition here (record version above
        /// 3, the 512 option bit with weather enabled, audio snapshots, the two spectrum bits) adds
        /// or drops columns and must match the event table's headings.
        /// </summary>
        private void BuildEventHistoryDataRecord(SlmRecord rec, EventInfo ei, DataRow row, ref int col)
        {
            // Scratch value reused for the micro-second, wind and SEL results below.
            float v = 0.0f;
            DateTime time = SlmConstants.Epoch;

            // StartTime is in seconds from SlmConstants.Epoch; the same DateTime goes into two
            // consecutive columns.
            double span = ei.StartTime;
            time = SlmConstants.Epoch.AddSeconds(span);
            row[col++] = time;
            row[col++] = time;

            // Records of version 4 and up carry extra fields; older records skip their columns
            // entirely, so later columns shift left.
            if (ei.EventRecordVersion > 3)
            {
                v = ei.StartTimeMicro;
                // Magnitudes of 10000 or more are written as 0, e.g. 12000 becomes 0 while -9999.5
                // is kept.
                if (Math.Abs(v) >= 10000)
                {
                    v = 0.0f;
                }
                row[col++] = v;
            }

            // Duration is in seconds, e.g. 90 becomes 00:01:30.
            row[col++] = TimeSpan.FromSeconds(ei.Duration);
            row[col++] = ei.Leq;
            row[col++] = ei.MaxSPL;

            // Reuses span for the max-level time, also seconds from the epoch.
            span = ei.MaxSPLTime;
            row[col++] = SlmConstants.Epoch.AddSeconds(span);

            // Same version gate and 10000 limit as the start-time micro value.
            if (ei.EventRecordVersion > 3)
            {
                v = ei.MaxSPLTimeMicro;
                if (Math.Abs(v) >= 10000)
                {
                    v = 0.0f;
                }
                row[col++] = v;
            }

            row[col++] = ei.PeakMax;

            if (ei.EventRecordVersion > 3)
            {
                // Nine columns, eq, max and peak for each of the A, C and Z prefixed fields,
                // written only for version 4 and up.
                row[col++] = ei.LAeq;
                row[col++] = ei.LAmax;
                row[col++] = ei.LApeak;

                row[col++] = ei.LCeq;
                row[col++] = ei.LCmax;
                row[col++] = ei.LCpeak;

                row[col++] = ei.LZeq;
                row[col++] = ei.LZmax;
                row[col++] = ei.LZpeak;

                // Bit 512 is the same bit as 0x200 tested by the event time history builders; both
                // it and a weather option above None are needed for the four wind columns.
                if (((rec.PurOptions & 512) > 0) && (rec.WeatherOption > WeatherEnable.None))
                {
                    // Only values above InvalidVal are converted to preferred units, so the
                    // invalid marker is written unchanged.
                    v = ValidateWeatherValue(ei.LMaxWindSpeed);
                    if (v > SlmConstants.InvalidVal)
                    {
                        v = rec.ConvertToPreferredUnits(UnitType.Wind, v);
                    }
                    row[col++] = v;
                    string compassDir = string.Empty;
                    // ConvertWindDirection returns the numeric direction and fills compassDir
                    // through ref; compass mode writes the text, other modes the number.
                    v = SlmConvert.ConvertWindDirection(ei.LMaxWindDir, rec.WindDirection, ref compassDir);
                    if (rec.WindDirection == WindDirection.Compass)
                    {
                        row[col++] = compassDir;
                    }
                    else
                    {
                        row[col++] = v;
                    }

                    // Second wind pair from the MaxWindSpeed and MaxWindDir fields, handled
                    // exactly like the first.
                    v = ValidateWeatherValue(ei.MaxWindSpeed);
                    if (v > SlmConstants.InvalidVal)
                    {
                        v = rec.ConvertToPreferredUnits(UnitType.Wind, v);
                    }
                    row[col++] = v;
                    // Cleared so the previous compass text cannot leak into this conversion.
                    compassDir = string.Empty;
                    v = SlmConvert.ConvertWindDirection(ei.MaxWindDir, rec.WindDirection, ref compassDir);
                    if (rec.WindDirection == WindDirection.Compass)
                    {
                        row[col++] = compassDir;
                    }
                    else
                    {
                        row[col++] = v;
                    }
                }
            }//if v4
            // TrigLevel is written for every record version.
            row[col++] = ei.TrigLevel;

            if(rec.EnableExceedAudioSnapshot)
            {
                // col is zero-based, so col+1 stores the one-based position of the sound record
                // column written next.
                SoundRecordColumn = col+1;
                row[col++] = "Sound Record " + ei.SRNumber.ToString();
            }

            // Overload flags become "Yes" or "No" text.
            row[col++] = ei.OverLoad == true ? "Yes" : "No";

            row[col++] = ei.ObaOverLoad ? "Yes" : "No";
            
            // SEL from Leq and duration in seconds.
            v = rec.GetSEL(ei.Leq, ei.Duration);
            // GetSE gives Pa²h of the seconds it is given; the column is Pa²s, hence 3600 times them.
            float v1 = rec.GetSE(0, ei.Leq, ei.Duration * LDConstants.SecondsPerHour);

            // SEL precedes the SE value in the row.
            row[col++] = v;
            row[col++] = v1;

            int i;
            // Bit 0x02 with a positive bandwidth adds all full-octave Leq bins, then all LMax
            // bins, i.e. 2 × FullOctaveBins columns.
            if (((rec.PurOptions & 0x02) > 0) &&
                (rec.FullOctaveSpectra.bandWidth > 0)) // full octave spectra
            {
                for (i = 0; i < SlmConstants.FullOctaveBins; ++i)
                {
                    row[col++] = ei.FullOctaveLeq[i];
                }
                for (i = 0; i < SlmConstants.FullOctaveBins; ++i)
                {
                    row[col++] = ei.FullOctaveLMax[i];
                }
            }
            // Bit 0x01 with a positive bandwidth adds third-octave Leq then LMax bins in the same
            // way; both spectra can be present, full octave first.
            if (((rec.PurOptions & 0x01) > 0) &&
                (rec.ThirdOctaveSpectra.bandWidth > 0)) // 1/3 octave spectra
            {
                for (i = 0; i < SlmConstants.ThirdOctaveBins; ++i)
                {
                    row[col++] = ei.ThirdOctaveLeq[i];
                }
                
                for (i = 0; i < SlmConstants.ThirdOctaveBins; ++i)
                {
                    row[col++] = ei.ThirdOctaveLMax[i];
                }
            }
        }
        
        /// <summary>
        /// Creates the heading columns for the event time history: event, record number, time, the
        /// weighted eq level, optional gust speed and direction, then spectrum headings. Any
        /// exception is swallowed and the table is returned with the columns added so far.
        /// </summary>
        public DataTable BuildEventTimeHistoryDataTable(SlmRecord rec)
        {
            DataTable dtTH = new DataTable();

            // Failures, including a record with no entry at Events[0], end here and return the
            // columns built up to that point.
            try
            {
                /*#0 */
                string colName = "Event";
                dtTH.Columns.Add(colName, typeof(string));
                /*#1 */
                colName = "Record #";
                dtTH.Columns.Add(colName, typeof(int));
                /*#2 */
                colName = "Time";
                dtTH.Columns.Add(colName, typeof(float));
                /*#3 */
                int nWeight = (int)rec.RmsWeightIndex;
                // Linear averaging passes -1 as the detector, otherwise the detector index; the
                // heading uses the "eq" suffix.
                int det = rec.Integration == IntegrationMethod.LinearAveraging ? -1 : (int)rec.DetectorIndex;
                colName = SlmLegacy.MakeLWeightDetectorString(nWeight, det, "eq");
                dtTH.Columns.Add(colName, typeof(float));
                // Columns.Count right after the add is the one-based position of the eq column.
                AddBroadbandConditionalFormat(rec, dtTH.Columns.Count, nWeight, FormatType.Value);
                /*#4 */
                if(rec!=null && rec.Events[0].ETHData?.EventTHRecordVersion > 1 &&
                (rec.PurOptions & 0x200) > 0 &&
                 rec.WeatherOption > WeatherEnable.None)
                {
                    // Direction is numeric except in compass mode, where the column holds text.
                    Type dataType = typeof(float);
                    string unitsLbl = string.Empty;
                    // Any mode other than compass, percent or voltage is labelled in degrees.
                    switch (rec.WindDirection)
                    {
                        case WindDirection.Compass:
                            unitsLbl = " (Compass)";
                            dataType = typeof(string);
                            break;
                        case WindDirection.Percent:
                            unitsLbl = " (% Percent)";
                            break;
                        case WindDirection.Voltage:
                            unitsLbl = " (V Volts)";
                            break;
                        default:
                            unitsLbl = " (° Degrees)";
                            break;
                    }
                    string compassDir = string.Empty;
                    string colNameUnits = string.Empty;

                    colName = ("Gust Speed");
                    colNameUnits = " (" + rec.GetPreferredUnits(UnitType.Wind) + ")";
                    colName = colName + colNameUnits;
                    // Gust speed is always float, with the preferred wind unit in its heading.
                    dtTH.Columns.Add(colName, typeof(float));

                    colName = ("Gust Dir" + unitsLbl);
                    dtTH.Columns.Add(colName, dataType);
                }
                
                // OBA spectra..  
                int offset = 1;
                // Spectrum size is taken from the first event and applies to every event's rows.
                int size = rec.Events[0].ETHData.ObaSize;
                if (size > 0)
                {
                    // A size equal to FullOctaveBins selects full-octave headings; any other
                    // positive size selects third octave.
                    ObaBandwidth oba = SlmConstants.FullOctaveBins == size ? ObaBandwidth.FullOctave : ObaBandwidth.ThirdOctave;
                    AddObaHeadings(rec, dtTH, offset, oba);
                }
            }
            catch
            {
            }

            // Returned even when the try block failed partway.
            return dtTH;
        }

        /// <summary>
        /// Writes one sample of an event's time history at col: the level, then gust speed and
        /// direction under the same test the table builder uses, then ObaSize spectrum values,
        /// advancing col past each.
        /// </summary>
        private void BuildEventTimeHistoryDataRecord(SlmRecord rec, EventTimeHistoryManager ethm, DataRow row, int sample, ref int col)
        {
            float v = ethm.ETHRecs[sample].level;
            row[col++] = v;
            // Must match the condition in BuildEventTimeHistoryDataTable, or values land under the
            // wrong headings.
            if (ethm?.EventTHRecordVersion > 1 &&
                (rec.PurOptions & 0x200) > 0 &&
                 rec.WeatherOption > WeatherEnable.None)
            {
                // Values not above InvalidVal are kept as they are; valid ones are converted to
                // the preferred wind unit.
                v = ValidateWeatherValue(ethm.ETHRecs[sample].wind.max_speed);
                if (v > SlmConstants.InvalidVal)
                {
                    v = rec.ConvertToPreferredUnits(UnitType.Wind, v);
                }
                row[col++] = v;
                string compassDir = string.Empty;
                // Compass mode writes the text filled through ref into the string-typed column;
                // other modes write the number.
                v = SlmConvert.ConvertWindDirection(ethm.ETHRecs[sample].wind.direction, rec.WindDirection, ref compassDir);
                if (rec.WindDirection == WindDirection.Compass)
                {
                    row[col++] = compassDir;
                }
                else
                {
                    row[col++] = v;
                }
            }
            
            // OBA spectra.  oba should be populated in the ETHData.  
            for (int i = 0; i < ethm.ObaSize; ++i)
            {
                // Writes ObaSize values per sample, matching the spectrum headings built from the
                // first event's size.
                v = ethm.ETHRecs[sample].oba[i];
                row[col++] = v;
            }
        }

        /// <summary>
        /// Builds the time history columns: record number, record type, date, time, an optional Tms
        /// column, one or more columns per time history item, then OVLD, an optional OBA OVLD and
        /// Marker. It records one-based positions of date/time, gust, average direction and
        /// overload columns and collects conditional formats as it goes.
        /// </summary>
        public DataTable BuildTimeHistoryDataTable(SlmRecord rec, IList<stTHItemInfo_t> thItems, ref int gustCol, ref int awdCol)
        {
            DataTable dtTimeHistory = new DataTable();
            LDConditionalFormat cf = null;
            string colName = string.Empty;

            // ========================
            // Add non-dynamic columns

            // -- column0
            colName = "Record #";
            // The data and session-log record builders start writing at the record type column, so
            // this first column is left to the caller.
            dtTimeHistory.Columns.Add(colName, typeof(int));

            // -- column1
            colName = "Record Type";
            dtTimeHistory.Columns.Add(colName, typeof(string));

            // -- column2
            colName = ("Date");
            dtTimeHistory.Columns.Add(colName, typeof(DateTime));
            // After the add, Columns.Count is the one-based index of the new column, e.g. 3 for
            // Date.
            DateTimeColumns.Add(dtTimeHistory.Columns.Count);

            // -- column3
            colName = ("Time");
            dtTimeHistory.Columns.Add(colName, typeof(DateTime));
            DateTimeColumns.Add(dtTimeHistory.Columns.Count);


            // =======================
            // Check if there is a TMS column
            // TMS column is added if TMS is enabled.
            if (thItems.Where(x => x.id == THOptionId.TMS).Count() > 0)
            {
                // Only ever set to true here; a table without a TMS item leaves it as it was.
                _tmsEnabled = true;
                colName = "Tms";
                dtTimeHistory.Columns.Add(colName, typeof(int));
            }


            // ==========================
            // Dynamic TH columns

            int numTHItems = rec.THMngr.NumTimeHistoryItems();
            // Item count comes from the record's manager while items are read from thItems, so
            // thItems needs at least that many entries.
            for (int ndx = 0; ndx < numTHItems; ++ndx)
            {
                stTHItemInfo_t thItem = thItems[ndx];

                // The Tms column was already added above, so the item is skipped here.
                if (thItem.id == THOptionId.TMS)
                    continue;

                // ----------------------
                // Add OBA frequency columns
                // 
                Type dataType = typeof(float);
                string colLabel = string.Empty;
                string colUnitsLbl = string.Empty;
                cf = null;
                colName = string.Empty;
                // Spectrum items add one column per bin and continue, so they bypass the
                // duplicate-name loop and the broadband formats below.
                switch (thItem.type)
                {
                    case THOptionType.FullOctaveSpectra:
                        {
                            dataType = typeof(float);
                            for (int j = 0; j < SlmConstants.FullOctaveBins; ++j)
                            {
                                colLabel = SlmConstants.GetObaFrequencyLabel(ObaBandwidth.FullOctave, j);
                                // Heading is the item label, a space and the band label.
                                colName = string.Format("{0} {1}", thItem.label, colLabel);
                                dtTimeHistory.Columns.Add(colName, dataType);
                                AddObaConditionalFormat(ObaBandwidth.FullOctave, dtTimeHistory.Columns.Count, j, FormatType.Value);
                            }
                            continue;
                        }
                    case THOptionType.ThirdOctaveSpectra:
                        {
                            dataType = typeof(float);
                            for (int j = 0; j < SlmConstants.ThirdOctaveBins; ++j)
                            {
                                colLabel = SlmConstants.GetObaFrequencyLabel(ObaBandwidth.ThirdOctave, j);
                                colName = string.Format("{0} {1}", thItem.label, colLabel);
                                dtTimeHistory.Columns.Add(colName, dataType);
                                AddObaConditionalFormat(ObaBandwidth.ThirdOctave, dtTimeHistory.Columns.Count, j, FormatType.Value);
                            }
                            continue;
                        }
                }

                // ----------------------
                // Add other columns
                // 
                string colNameUnits = string.Empty;
                dataType = typeof(float);
                switch (thItem.id)
                {
                    case THOptionId.WIND_DIRECTION_1:
                    case THOptionId.GLOB_AWD:
                        // Direction headings carry the unit mode; compass mode switches the column
                        // to text to hold direction names.
                        switch (rec.WindDirection)
                        {
                            case WindDirection.Compass:
                                colNameUnits = " (Compass)";
                                dataType = (Type)(typeof(string));
                                break;
                            case WindDirection.Percent:
                                colNameUnits = " (% Percent)";
                                break;
                            case WindDirection.Voltage:
                                colNameUnits = " (V Volts)";
                                break;
                            default:
                                colNameUnits = " (° Degrees)";
                                break;
                        }

                        colName = thItem.label + colNameUnits;
                        break;

                    // Wind speed headings append the preferred wind unit in brackets.
                    case THOptionId.WEATHER_WIND_SPEED:
                    case THOptionId.GLOB_LMAX_WIND:
                        colNameUnits = " (" + rec.GetPreferredUnits(UnitType.Wind) + ")";
                        colName = thItem.label + colNameUnits;
                        break;

                    case THOptionId.GLOB_LN1:
                    case THOptionId.GLOB_LN2:
                    case THOptionId.GLOB_LN3:
                    case THOptionId.GLOB_LN4:
                    case THOptionId.GLOB_LN5:
                    case THOptionId.GLOB_LN6:
                        // Offset from GLOB_LN1 picks the Ln value, e.g. GLOB_LN3 gives 2 and uses
                        // LnValues[2].
                        int ndx2 = (int)TimeHistoryOptions.THOptions[thItem.ndx].id - (int)THOptionId.GLOB_LN1;
                        WeightingNdx nWeight = rec.RmsWeightIndex;
                        int det = rec.Integration == IntegrationMethod.LinearAveraging ? -1 : (int)rec.DetectorIndex;
                        string weight_res = SlmLegacy.MakeLWeightDetectorString((int)nWeight, det, "");
                        // Weight/detector text followed by the value with two decimals, e.g. 90
                        // becomes "…90.00".
                        colName = string.Format("{0}{1:F2}", weight_res, rec.LnValues[ndx2]);
                        break;

                    case THOptionId.DM_WX_WIND_SPEED:
                    case THOptionId.DM_WX_EXT_TEMPERATURE:
                    case THOptionId.DM_WX_HIGH_EXT_TEMPERATURE:
                    case THOptionId.DM_WX_LOW_EXT_TEMPERATURE:
                    case THOptionId.DM_WX_EXT_RH:
                    case THOptionId.DM_WX_HIGH_EXT_RH:
                    case THOptionId.DM_WX_LOW_EXT_RH:
                    case THOptionId.DM_WX_PRESSURE:
                    case THOptionId.DM_WX_MAX_PRESSURE:
                    case THOptionId.DM_WX_LOW_PRESSURE:
                        // Outside indoor weather mode no name is built and colName stays empty.
                        if (WeatherEnable.Indoor == rec.WeatherOption)
                        {
                            string colNameProperty = string.Empty;
                            colNameUnits = string.Empty;
                            switch (thItem.id)
                            {
                                case THOptionId.DM_WX_WIND_SPEED:
                                    colLabel = "Wind Speed";
                                    colNameUnits = " (" + rec.GetPreferredUnits(UnitType.Wind) + ")";
                                    break;
                                case THOptionId.DM_WX_EXT_TEMPERATURE:
                                case THOptionId.DM_WX_HIGH_EXT_TEMPERATURE:
                                case THOptionId.DM_WX_LOW_EXT_TEMPERATURE:
                                    colLabel = thItem.id.ToString();
                                    // Takes the word after the DM_WX_ prefix of the enum name as
                                    // the label prefix.
                                    colLabel = colLabel.Split('_')[2];
                                    colNameProperty = " Temp";
                                    colNameUnits = " (" + rec.GetPreferredUnits(UnitType.Temperature) + ")";
                                    break;
                                case THOptionId.DM_WX_EXT_RH:
                                case THOptionId.DM_WX_HIGH_EXT_RH:
                                case THOptionId.DM_WX_LOW_EXT_RH:
                                    colLabel = thItem.id.ToString();
                                    // Same word-after-prefix rule as for temperature, e.g.
                                    // DM_WX_HIGH_EXT_RH gives "HIGH Humidity".
                                    colLabel = colLabel.Split('_')[2];
                                    colNameProperty = " Humidity";
                                    colNameUnits = " (" + rec.GetPreferredUnits(UnitType.Humidity) + ")";
                                    break;
                                case THOptionId.DM_WX_PRESSURE:
                                case THOptionId.DM_WX_MAX_PRESSURE:
                                case THOptionId.DM_WX_LOW_PRESSURE:
                                    colLabel = thItem.id.ToString();
                                    // The plain pressure item has no prefix, giving "Pressure
                                    // (unit)"; DM_WX_MAX_PRESSURE gives "MAX Pressure (unit)".
                                    colLabel = thItem.id == THOptionId.DM_WX_PRESSURE ? string.Empty : colLabel.Split('_')[2] + " ";
                                    colNameProperty = "Pressure";
                                    colNameUnits = " (" + rec.GetPreferredUnits(UnitType.Pressure) + ")";
                                    break;
                            }
                            // e.g. DM_WX_LOW_EXT_TEMPERATURE becomes "LOW Temp (unit)".
                            colName = colLabel + colNameProperty + colNameUnits;
                        }
                        break;

                    default:
                        colName = thItem.label;
                        break;
                }

                // add other columns
                // need to check if duplicate exists
                bool done = false;
                // Columns.Add throws DuplicateNameException for a taken name; each retry prepends
                // one space, e.g. "Leq" then " Leq" then "  Leq", until the add succeeds.
                string incrementName = colName;
                do
                {
                    done = true;
                    try
                    {
                        dtTimeHistory.Columns.Add(incrementName, dataType);
                    }
                    catch (DuplicateNameException)
                    {
                        incrementName = " " + incrementName;
                        done = false;
                    }
                } while (!done);

                if (THOptionId.WIND_DIRECTION_1 == thItem.id)
                {
                    // One-based position of the column just added, handed back so callers can find
                    // the gust direction column.
                    gustCol = dtTimeHistory.Columns.Count;
                }
                else if (THOptionId.GLOB_AWD == thItem.id)
                {
                    awdCol = dtTimeHistory.Columns.Count;
                }

                // A format is created per item for the column just added; only non-null results
                // are kept.
                cf = AddTimeHistoryConditionalFormat(rec, thItem.id, dtTimeHistory.Columns.Count, FormatType.Value);
                if (cf != null)
                {
                    this.BroadbandUnderRangeFormat.Add(cf);
                }
            }

            // Enhancement 4099.  OVLD columns (and OBA OVLD) included in the DataTable to use for exports
            colName = "OVLD";
            dtTimeHistory.Columns.Add(colName, typeof(string));
            // One-based position of the OVLD column.
            OverloadColumn = dtTimeHistory.Columns.Count;
            // BuildTimeHistoryDataRecord tests the same property, so it must not change between
            // building the table and filling its rows.
            if (ShowTimeHistoryObaOverloadColumn)
            {
                colName = "OBA OVLD";
                dtTimeHistory.Columns.Add(colName, typeof(string));
                ObaOverloadColumn = dtTimeHistory.Columns.Count;
            }

            // Session Logs
            colName = "Marker";
            // Marker is always the last column.
            dtTimeHistory.Columns.Add(colName, typeof(string));

            return dtTimeHistory;
        }

        /// <summary>
        /// Fills the record type and two time columns for a session-log row when RecordNum indexes
        /// a run record; otherwise nothing is written and col is unchanged.
        /// </summary>
        public void BuildTimeHistorySessionLog(SlmRecord rec, TimeHistoryRecord thRec, DataRow row, ref int col, ref float dur)
        {
            int recordNumber = thRec.RecordNum;
            if (recordNumber >= 0 && recordNumber < rec.SessionLog.RunRecords.Count)
            {
                RunRecord run = rec.SessionLog.RunRecords[thRec.RecordNum];

                DateTime dt = SlmConstants.Epoch.AddSeconds(thRec.TimeStamp);
                // Timestamps under 100 are not taken as absolute times; for start and
                // start-from-pause runs the run's own date replaces them.
                if (thRec.TimeStamp < 100)
                {
                    if (ActionCause.Start == run.Type || ActionCause.StartFromPause == run.Type)
                    {
                        dt = SlmConstants.Epoch.AddSeconds(run.RecordDate);
                        // Sets the base time and zeroes the running duration that later data rows
                        // with small timestamps are offset from.
                        StartTime = dt;
                        dur = 0;
                    }
                }

                // Record type text, then the same DateTime in both date and time columns.
                row[col++] = SessionLog.GetLogType(run.Type);
                row[col++] = dt;
                row[col++] = dt;

            }
        }

        /// <summary>
        /// Fills one time history row from col in the order BuildTimeHistoryDataTable creates
        /// columns: empty record type, date, time, optional Tms, item values, overload flags and
        /// marker names. It also appends compass text to gustVals and awdVals and advances dur for
        /// rows placed relative to StartTime.
        /// </summary>
        public void BuildTimeHistoryDataRecord(SlmRecord rec, TimeHistoryRecord thRec,
            IList<stTHItemInfo_t> thItems,
            DataRow row, ref int col, ref float dur,
            IList<string> gustVals, IList<string> awdVals)
        {
            try
            {
                DateTime dt;
                try
                {
                    // AddSeconds throws for results out of DateTime's range; the epoch is used
                    // instead.
                    dt = SlmConstants.Epoch.AddSeconds(thRec.TimeStamp);
                }
                catch
                {
                    dt = SlmConstants.Epoch;
                }

                // Small timestamps are placed at StartTime plus the duration accumulated since the
                // last start row.
                if (thRec.TimeStamp < 100)
                {
                    try
                    {
                        // The rounded dur is used as milliseconds (10000 ticks each), e.g. dur
                        // 1500.6 rounds to 1501 and gives 1.501 s; the cast happens before the
                        // multiply.
                        TimeSpan ts = new TimeSpan((long)(dur + 0.5) * 10000);
                        dt = this.StartTime + ts;
                    }
                    catch
                    {
                        dt = SlmConstants.Epoch;
                    }

                    // A duration within 0.005 of the sample period is snapped to it, e.g. 0.997
                    // against 1.0 becomes 1.0, so small deviations do not pile up in dur; thRec
                    // itself is changed.
                    if (Math.Abs(thRec.Duration - rec.GetTimeHistorySamplePeriod()) < 0.005)
                    {
                        thRec.Duration = rec.GetTimeHistorySamplePeriod();
                    }
                    // Added after dt is computed, so each row shows the time at which it began.
                    dur += thRec.Duration;

                }

                // Data rows leave the record type empty; session-log rows put the log type there.
                row[col++] = string.Empty;
                row[col++] = dt;
                row[col++] = dt;

                // Same TMS test as the table builder, so the value goes into the Tms column it
                // created.
                if (thItems.Where(x => x.id == THOptionId.TMS).Count() > 0)
                {
                    float val = 0;
                    // An index outside THFloatVals leaves 0; values with magnitude above 10000 are
                    // also written as 0.
                    int tmsIndex = GetTmsIndex(rec, thRec, thItems);
                    if ((tmsIndex >= 0) && tmsIndex < thRec.THFloatVals.Length)
                    {
                        val = thRec.THFloatVals[tmsIndex];
                        if (Math.Abs(val) > 10000)
                        {
                            val = 0;
                        }
                    }
                    row[col++] = val;
                }

                // Read any THOptions
                int valNdx = 0;
                // octBin and thirdBin count spectrum items and pick the first index of the
                // two-dimensional spectrum arrays; valNdx moves only for TMS and non-spectrum
                // items.
                int octBin = 0;
                int thirdBin = 0;

                int numTHItems = rec.THMngr.NumTimeHistoryItems();
                for (int ndx = 0; ndx < numTHItems; ++ndx)
                {
                    stTHItemInfo_t thItem = thItems[ndx];
                    if (THOptionId.TMS == thItem.id)
                    {
                        // The TMS value occupies a slot in THFloatVals, so the index still
                        // advances.
                        ++valNdx;
                        continue;
                    }

                    float val = 0;
                    string compassDir = string.Empty;
                    THOptionId id = thItem.id;
                    THOptionType type = thItem.type;
                    switch (type)
                    {
                        case THOptionType.FullOctaveSpectra:
                            for (int i = 0; i < SlmConstants.FullOctaveBins; ++i)
                            {
                                // One value per full-octave bin, matching the bin columns added in
                                // the same item order.
                                val = thRec.THFullOctaveOba[octBin, i];
                                row[col++] = val;
                            }
                            octBin++;
                            continue;

                        case THOptionType.ThirdOctaveSpectra:
                            for (int i = 0; i < SlmConstants.ThirdOctaveBins; ++i)
                            {
                                val = thRec.THThirdOctaveOba[thirdBin, i];
                                row[col++] = val;
                            }
                            thirdBin++;
                            continue;
                    }


                    // Add float value for other columns

                    val = thRec.THFloatVals[valNdx];
                    // Magnitudes above 1000 become InvalidVal, a tighter limit than the 10000 used
                    // for Tms.
                    if (Math.Abs(val) > 1000)
                    {
                        val = SlmConstants.InvalidVal;
                    }

                    // add compass direction for WIND_DIRECTION_1 and GLOB_AWD (average wind direction)
                    if (THOptionId.WIND_DIRECTION_1 == id)
                    {
                        // compassDir is added to gustVals on every row, whatever the direction
                        // mode.
                        val = SlmConvert.ConvertWindDirection(val, rec.WindDirection, ref compassDir);
                        gustVals.Add(compassDir);
                    }
                    else if (THOptionId.GLOB_AWD == id)
                    {
                        val = SlmConvert.ConvertWindDirection(val, rec.WindDirection, ref compassDir);
                        awdVals.Add(compassDir);
                    }
                    else if (THOptionId.GLOB_LMAX_WIND == id || THOptionId.WEATHER_WIND_SPEED == id)
                    {
                        // Wind speed is converted for these two items without an indoor check.
                        val = SlmConvert.ConvertToPreferredUnits(rec.Units, UnitType.Wind, val);
                    }
                    else if (WeatherEnable.Indoor == rec.WeatherOption)
                    {
                        switch (id)
                        {
                            case THOptionId.DM_WX_EXT_TEMPERATURE:
                            case THOptionId.DM_WX_HIGH_EXT_TEMPERATURE:
                            case THOptionId.DM_WX_LOW_EXT_TEMPERATURE:
                                val = SlmConvert.ConvertToPreferredUnits(rec.Units, UnitType.Temperature, val);
                                break;

                            case THOptionId.DM_WX_EXT_RH:
                            case THOptionId.DM_WX_HIGH_EXT_RH:
                            case THOptionId.DM_WX_LOW_EXT_RH:
                                val = SlmConvert.ConvertToPreferredUnits(rec.Units, UnitType.Humidity, val);
                                break;

                            case THOptionId.DM_WX_PRESSURE:
                            case THOptionId.DM_WX_MAX_PRESSURE:
                            case THOptionId.DM_WX_LOW_PRESSURE:
                                val = SlmConvert.ConvertToPreferredUnits(rec.Units, UnitType.Pressure, val);
                                break;

                            case THOptionId.DM_WX_WIND_SPEED:
                            case THOptionId.DM_WX_MAX_WIND_SPEED:
                                val = SlmConvert.ConvertToPreferredUnits(rec.Units, UnitType.Wind, val);
                                break;
                        }
                    }

                    // The number is written first and replaced with compass text only for the two
                    // direction items in compass mode; col then advances once.
                    row[col] = val;
                    if (THOptionId.WIND_DIRECTION_1 == id || THOptionId.GLOB_AWD == id)
                    {
                        if (rec.WindDirection == WindDirection.Compass)
                        {
                            row[col] = compassDir;
                        }
                    }
                    col++;
                    valNdx++;
                }

                // Overload column
                row[col++] = (0 < (thRec.Flag & 0x400)) ? "Yes" : "No";
                
                // Enhancement 4099.  OVLD columns (and OBA OVLD) included in the DataTable to use for exports
                if (ShowTimeHistoryObaOverloadColumn)
                {
                    // OBA Overload column
                    row[col++] = ((thRec.Flag & 0x800) > 0) ? "Yes" : "No";
                }
                // Bit i of Flag selects MarkerNames[i], e.g. Flag 0b101 gives "name0;name2;"; bit
                // 0x8000 appends "Back Erase;".
                uint test = (uint)1;
                StringBuilder markerSB = new StringBuilder();
                for (int i = 0; i < SlmConstants.NumMarkers; ++i)
                {
                    if ((thRec.Flag & test) > 0)
                    {
                        markerSB.Append(string.Format("{0};", rec.MarkerNames[i]));
                    }
                    test <<= 1;
                }

                if ((thRec.Flag & 0x8000) > 0)
                {
                    markerSB.Append(string.Format("{0};", "Back Erase"));
                }

                row[col++] = markerSB.ToString();
            }
            catch(Exception e)
            {
                // The exception is caught and a fixed message is printed; the row keeps whatever
                // columns were written before the failure.
                string test = e.Message;
                Console.WriteLine(string.Format("Exception in BuldTimeHistoryDataRecord"));
            }
        }
    }
}
