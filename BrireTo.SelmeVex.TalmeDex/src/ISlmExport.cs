/*
 * Declares the SLM-only exports: measurement history, event history, event time history and time
 * history. Each has a string-returning overload and one that writes into a given XLWorkbook. The
 * two time-history variants also pass back, through an out parameter, the DataTable they built.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System.Data;
using ClosedXML.Excel;

namespace BrireTo.SelmeVex.TalmeDex
{
    interface ISlmExport
    {

        // Slm-only methods

        // SLMmeasurementHistory
        string CreateMeasurementHistoryExport(SlmRecord rec);
        void CreateMeasurementHistoryExport(SlmRecord rec, XLWorkbook wb);

        // SLMeventHistory
        string CreateEventHistoryExport(SlmRecord rec);
        void CreateEventHistoryExport(SlmRecord rec, XLWorkbook wb);

        // SLMeventTimeHistory
        string CreateEventTimeHistoryExport(SlmRecord rec);
        void CreateEventTimeHistoryExport(SlmRecord rec, XLWorkbook wb, out DataTable dt);

        // SLMtimeHistory
        string CreateTimeHistoryExport(SlmRecord rec);
        void CreateTimeHistoryExport(SlmRecord rec, XLWorkbook wb, out DataTable dt);

    }
}
