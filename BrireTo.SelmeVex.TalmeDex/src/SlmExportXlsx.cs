namespace BrireTo.SelmeVex.TalmeDex
{
    using System;
    using System.Data;
    using System.Collections.Generic;

    using ClosedXML.Excel;

    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.TelvoTec;

    /// <summary>
    /// Export <see cref="SlmRecord"/> to Microsoft Excel XLSX formatted export files.
    /// </summary>
    public sealed partial class SlmExportXlsx : BaseExportXlsx, ISlmExport
    {
        #region Private members

        /// <summary>
        /// Measured SPL versus time data point.
        /// </summary>
        private int SoundRecordColumn;
        private bool _tmsEnabled;
        private bool _eventTms;
        #endregion

        /// <summary>
        /// Track progress of spreadsheet creation with the 'ProgressEvent' event.
        /// </summary>
        public event ProgressBarHandler ProgressEvent;

        /// <summary>
        /// Gets or sets the GustCol.
        /// </summary>
        public int GustCol { get; set; }

        /// <summary>
        /// Gets or sets the GustVals.
        /// </summary>
        public IList<string> GustVals { get; set; }

        /// <summary>
        /// Gets or sets the AwdCol.
        /// </summary>
        public int AwdCol { get; set; }

        /// <summary>
        /// Gets or sets the AwdVals.
        /// </summary>
        public IList<string> AwdVals { get; set; }

        /// <summary>
        /// Gets or sets the StartTime.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the SpreadsheetName.
        /// </summary>
        public string SpreadsheetName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the ShowTimeHistoryObaOverloadColumn.
        /// </summary>
        public bool ShowTimeHistoryObaOverloadColumn { get; set; }

        /// <summary>
        /// Gets or sets the DateTime column or columns containing DateTime data
        /// </summary>
        public IList<int> DateTimeColumns = new List<int>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SlmExportXlsx"/> class.
        /// </summary>
        /// <param name="spreadsheetName">
        /// The spreadsheet Name.
        /// </param>
        public SlmExportXlsx(string spreadsheetName)
        {
            // Zero column indexes and empty value lists are the starting state until a caller
            // assigns gust and AWD data.
            GustCol = 0;
            AwdCol = 0;
            GustVals = new List<string>();
            AwdVals = new List<string>();
            SpreadsheetName = spreadsheetName;
        }

        /// <summary>
        /// Create Flat file from <paramref name="rec"/> record.
        /// </summary>
        /// <param name="rec">
        /// <see cref="SlmRecord"/> record
        /// </param>
        /// <returns>
        /// path and filename of XLSX file.
        /// </returns>
        public override string CreateWorkbook(SlmRecord rec, object saxLock)
        {
            // Weighting and detector strings and under-range arrays are set before any sheet is
            // built, since the sheet builders in this class can read them.
            SlmRecord = rec;
            RmsWeight = rec.GetRmsWeightString();
            PeakWeight = rec.GetPeakWeightString();
            Detector = rec.GetDetectorString(false);
            DetectorLong = rec.GetDetectorString(true);
            InitUnderRangeArrays(rec);

            // Filled only through the out parameters of the ClosedXML time-history steps, and read
            // later by the streaming writers; each stays null when its history is absent.
            DataTable dTEventTimeHistory = null, dTTimeHistory = null;
            // Read once here so the ClosedXML pass and the later streaming pass agree on which
            // time-history sheets exist.
            var bHasEventTimeHistory = rec.IsEventTimeHistoryAvailable();
            var bHasTimeHistory      = rec.IsTimeHistoryAvailable();

            // Create Spreadsheet
            var filename = CreateEmptySpreadsheetWithCustomStyles("", false);

            // Excel OpenXML Save/Open struggles with large data table containing non-displayable control codes in cells.
            // Use ClosedXML instead.
            using (XLWorkbook xlWorkbook = new XLWorkbook(filename, XLEventTracking.Disabled))
            {
                CreateSummaryExport(rec, xlWorkbook);

                // Spectral Ln depends on octave-band data, so it is only tried when OBA data is
                // present.
                if (rec.IsObaAvailable())
                {
                    CreateObaExport(rec, xlWorkbook);

                    // Spectral Ln export is skipped for any model whose name contains "lxt" in any
                    // letter case, even when spectral Ln data is available.
                    if (rec.IsSpectralLnAvailable() && !rec.Model.ToLower().Contains("lxt"))
                    {
                        CreateSpectralLnExport(rec, xlWorkbook);
                    }
                }

                CreateSessionLogExport(rec, xlWorkbook);

                if (rec.IsStatisticsAvailable())
                {
                    CreateStatisticsExport(rec, xlWorkbook);
                }

                if (rec.IsMeasurementHistoryAvailable())
                {
                    CreateMeasurementHistoryExport(rec, xlWorkbook);

                    // The measurement-history spectral Ln sheet is only created alongside the
                    // measurement history sheet.
                    if (rec.IsMeasSpectralLnAvailable())
                    {
                        CreateMHSpectralLnExport(rec, xlWorkbook);
                    }
                }

                if (rec.IsEventHistoryAvailable())
                {
                    CreateEventHistoryExport(rec, xlWorkbook);
                }

                if (bHasEventTimeHistory)
                {
                    CreateEventTimeHistoryExport(rec, xlWorkbook, out dTEventTimeHistory);
                }

                if (bHasTimeHistory)
                {
                    CreateTimeHistoryExport(rec, xlWorkbook, out dTTimeHistory);
                }

                // Saves over the file that was opened, so the later steps work on the finished
                // sheet set.
                xlWorkbook.SaveAs(filename);
            }

            // Heavy processing workbook info in helper method
            if (IsLocalized)
            {
                // Works on the saved file rather than the open workbook, so it must come after
                // SaveAs and after the using block has disposed the workbook.
                UpdateConditionalFormatting(filename);
            }

            // Freeze appropriate sheets
            SetPaneForSheetsWithFrozenRows(filename);

            // Write Event Time History and/or Time History to the spreadsheet object model
            if (bHasEventTimeHistory | bHasTimeHistory)
            {
                // Time-history rows go into the saved file only while holding the caller's lock,
                // so concurrent exports never stream into files at the same time; without a lock
                // the sheets keep only what CreateEventTimeHistoryExport and
                // CreateTimeHistoryExport wrote through ClosedXML.
                if (saxLock != null)
                {
                    lock (saxLock)
                    {
                        if (bHasEventTimeHistory)
                        {
                            WriteEventTimeHistoryViaSax(rec, dTEventTimeHistory, filename);
                        }

                        if (bHasTimeHistory)
                        {
                            WriteTimeHistoryViaSax(rec, dTTimeHistory, filename);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("CreateWorkbook() called for SlmExport without proper 'slmLock' defined.");
                }
            }

            return filename;
        }
    }
}
