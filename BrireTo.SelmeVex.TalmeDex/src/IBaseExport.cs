using BrireTo.SDK.LorvaDex.Legacy;
using ClosedXML.Excel;


namespace BrireTo.SelmeVex.TalmeDex
{
    /// <summary>
    /// Common workbook entry point for the SLM, RT60 and FFT exporters, which are chosen by
    /// instrument mode.
    /// </summary>
    interface IBaseExport
    {
        /// <summary>
        /// saxLock serializes workbook writing across callers, and TranslateManager always passes
        /// its static lock.
        /// </summary>
        string CreateWorkbook(SlmRecord rec, object saxLock = null);

        // Integration report methods (BOTH SLM and RT60)
        string CreateSummaryExport(SlmRecord rec);
        /// <summary>
        /// Each overload pair either writes a standalone file and returns a string, or adds sheets
        /// to an existing workbook.
        /// </summary>
        void CreateSummaryExport(SlmRecord rec, XLWorkbook wb);

        // BOTH SLM and RT60
        string CreateObaExport(SlmRecord rec);
        void CreateObaExport(SlmRecord rec, XLWorkbook wb);

        // BOTH SLM and RT60
        string CreateSpectralLnExport(SlmRecord rec);
        void CreateSpectralLnExport(SlmRecord rec, XLWorkbook wb);

        // BOTH SLM and RT60
        string CreateSessionLogExport(SlmRecord rec);
        void CreateSessionLogExport(SlmRecord rec, XLWorkbook wb);

        // BOTH SLM and RT60
        string CreateStatisticsExport(SlmRecord rec);
        void CreateStatisticsExport(SlmRecord rec, XLWorkbook wb);

    }
}
