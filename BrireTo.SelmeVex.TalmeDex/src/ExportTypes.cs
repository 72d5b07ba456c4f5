using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SelmeVex.TalmeDex
{
    /// <summary>
    /// Which table a SAX writer streams; it picks the styles of the leading columns. The time
    /// history is one of the histories: its leading columns are the record number and type, the
    /// date, the time and the TMS column the Histories styles name.
    /// </summary>
    public enum ExportType
    {
        Detail,
        Histories,
        TimeHistory = Histories,
        EventTimeHistory
    }

    /// <summary>
    /// Indices of the cell formats (cellXfs) in Resources/SpreadsheetStyles.xml that the SAX
    /// writers name in a cell's s attribute: whole numbers (record numbers), a date with its time,
    /// a time of day.
    /// </summary>
    public enum StyleIndex : uint
    {
        General = 0,
        ZeroFloatRow = 1,
        ZeroIntRow = 2,
        DateTime1 = 3,
        Time1 = 4
    }

    /// <summary>
    /// The HVM time-history tabs, by index into HvmConstants.TabNames.
    /// </summary>
    public enum SpreadsheetTab
    {
        TimeHistory = 0,
        TimeHistoryOBAFull = 1,
        TimeHistoryOBAThird = 2,
        TimeHistoryOBAFullX = 3,
        TimeHistoryOBAThirdX = 4
    }

    /// <summary>
    /// The FFT sheet whose summary block is written.
    /// </summary>
    public enum FftExportSheet
    {
        SUM,
        OVERALL,
        TONALITY
    }

    /// <summary>
    /// A block of cells (columns ColFirst..ColLast, rows RowFirst..RowLast, 1-based) that gets
    /// conditional shading against the limits ValOne/ValTwo and the number format fmtId; Id names
    /// what the columns hold.
    /// </summary>
    public class LDConditionalFormat
    {
        public int ColFirst { get; set; }
        public int ColLast { get; set; }
        public int RowFirst { get; set; }
        public int RowLast { get; set; }
        public float ValOne { get; set; }
        public float ValTwo { get; set; }
        public int Id { get; set; }
        public FormatType fmtId { get; set; } = FormatType.General;
    }

    /// <summary>
    /// A zero-based (column, row) position of a cell within a table.
    /// </summary>
    public class CellReference
    {
        public CellReference(int col, int row)
        {
            NumColumn = col;
            NumRow = row;
        }

        public int NumColumn { get; }
        public int NumRow { get; }
    }
}
