/*
 * Declares the RT60 worksheet exports for an SlmRecord: detail, by-time average and detail time
 * series. Each has a string-returning overload and one that writes into a given XLWorkbook.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using ClosedXML.Excel;

namespace BrireTo.SelmeVex.TalmeDex
{
    interface IRt60Export
    {
        // RT60 detail
        string CreateDetailExport(SlmRecord rec);
        void CreateDetailExport(SlmRecord rec, XLWorkbook wb);

        string CreateByTimeAverageExport(SlmRecord rec);
        void CreateByTimeAverageExport(SlmRecord rec, XLWorkbook wb);

        string CreateDetailTimeSeriesExport(SlmRecord rec);
        void CreateDetailTimeSeriesExport(SlmRecord rec, XLWorkbook wb);
    }
}
