/*
 * Builds text keys for meters from model and serial, and extends them with a connection type for
 * per-connection keys.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class MeterKeyProvider
    {
        public static String GetMeterKey(MeterType meterType, String serial)
        {
            return GetMeterKey(LDConvert.GetModelFromMeterType(meterType), serial);
        }

        public static String GetMeterKey(String model, String serial)
        {
            // A leading "M" is dropped and the rest trimmed, and a missing serial becomes "0", so
            // "M500 " with serial "" gives "500 0".
            if (model.StartsWith("M")) model = model.Substring(1);
            if (String.IsNullOrEmpty(serial)) serial = "0";
            return model.Trim() + " " + serial;
        }


        public static String GetConnectionKey(MeterType meterType, String serialNumber, ConnectionType connType)
        {
            // Appends the connection type's integer value after a space.
            return String.Format("{0} {1}", GetMeterKey(meterType, serialNumber), (int)connType);
        }

    }
}
