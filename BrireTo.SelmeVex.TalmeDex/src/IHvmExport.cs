/*
 * Declares the HVM time-history export, either to a named file or into a given workbook with an
 * out DataTable.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System.Data;
using ClosedXML.Excel;

namespace BrireTo.SelmeVex.TalmeDex
{
    interface IHvmExport
    {
        void CreateTimeHistoryExport(HvmRecord rec, string fileName);
        void CreateTimeHistoryExport(HvmRecord rec, XLWorkbook wb, out DataTable dt);
    }
}
