using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Workbook helpers of the SLM data model: number formats, temp files, the thread culture.
    /// </summary>
    public static class SlmCore
    {
        /// <summary>
        /// The Excel number format of a FormatType. Excel stores formats with '.' as the decimal
        /// point whatever the culture; the German form swaps the decimal point and the group
        /// separator for display outside a workbook.
        /// </summary>
        public static string GetExcelFormatString(FormatType fmt, bool isGermanLocale = false)
        {
            string s;
            switch (fmt)
            {
                case FormatType.Text: s = "@"; break;
                case FormatType.Integer:
                case FormatType.Count:
                case FormatType.STANDARD_NDEC: s = "0"; break;
                // Serial numbers show seven digits, as the RT60 and FFT summaries write them.
                case FormatType.SlmDeviceSerialNumberFormat: s = "0000000"; break;
                case FormatType.Decimal:
                case FormatType.Float1:
                case FormatType.Value:
                case FormatType.NumericDB:
                case FormatType.Numeric1DB:
                case FormatType.SingleSigPlaceFormat:
                case FormatType.Percent:
                case FormatType.Permil:
                case FormatType.Milli:
                case FormatType.f1: s = "0.0"; break;
                case FormatType.Numeric2DB:
                case FormatType.Decimal2:
                case FormatType.TwoDecimal:
                case FormatType.TwoDecimals:
                case FormatType.STANDARD_2DEC:
                case FormatType.DoubleSigPlaceFormat:
                case FormatType.Time2:
                case FormatType.f2: s = "0.00"; break;
                case FormatType.TimeMS:
                case FormatType.T18defaultS: s = "0.000"; break;
                case FormatType.Numeric4DB: s = "0.0000"; break;
                case FormatType.Signed3UnitFormat: s = "+0.000;-0.000;0.000"; break;
                // Excel has no significant-digit format; General shows a number in its shortest
                // form, as %g does, without a trailing decimal point on whole numbers.
                default: s = "General"; break;
            }
            return isGermanLocale ? s.Replace('.', '\u0001').Replace(',', '.').Replace('\u0001', ',') : s;
        }

        /// <summary>
        /// A new, unused file name with the given extension in the system temp folder.
        /// </summary>
        public static string GetTempFileName(string ext)
        {
            if (!string.IsNullOrEmpty(ext) && !ext.StartsWith(".")) ext = "." + ext;
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        }

        /// <summary>
        /// Makes culture the culture (formatting and resources) of the calling thread.
        /// </summary>
        public static void SetDefaultCulture(CultureInfo culture)
        {
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
