namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The kind of number a workbook cell shows; SlmCore.GetExcelFormatString gives its Excel
    /// number format. Some kinds also mark how a value is scaled before it is written (Percent,
    /// Permil, Milli). The g/f members are the C-style forms (%.ng, %.nf).
    /// </summary>
    public enum FormatType
    {
        General,
        Text,
        Integer,
        Count,
        STANDARD_NDEC,
        SlmDeviceSerialNumberFormat,
        Decimal,
        Float1,
        Value,
        NumericDB,
        Numeric1DB,
        SingleSigPlaceFormat,
        Numeric2DB,
        Decimal2,
        TwoDecimal,
        TwoDecimals,
        STANDARD_2DEC,
        DoubleSigPlaceFormat,
        Time2,
        Numeric4DB,
        TimeMS,
        T18defaultS,
        Signed3UnitFormat,
        Percent,
        Permil,
        Milli,
        HeaderCell,
        f1,
        f2,
        g3,
        g4,
        g5,
        g9
    }
}
