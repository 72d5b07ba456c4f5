/*
 * Declares the FFT worksheet exports for an SlmRecord, each as a pair: one overload returns a
 * string, the other writes into an XLWorkbook the caller supplies.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using ClosedXML.Excel;

namespace BrireTo.SelmeVex.TalmeDex
{
    interface IFftExport
    {
        // FftOverall
        string CreateFftOverallExport(SlmRecord rec);
        void CreateFftOverallExport(SlmRecord rec, XLWorkbook wb);

        // FftHistory
        string CreateFftHistoryExport(SlmRecord rec, FftLevel level);
        /// <summary>
        /// The history export also takes an FftLevel, and both overloads receive it.
        /// </summary>
        void CreateFftHistoryExport(SlmRecord rec, FftLevel level, XLWorkbook wb);

        //FftTonality
        string CreateFftTonalityExport(SlmRecord rec);
        void CreateFftTonalityExport(SlmRecord rec, XLWorkbook wb);
    }
}
