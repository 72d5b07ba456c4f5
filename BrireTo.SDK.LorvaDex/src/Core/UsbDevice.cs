/*
 * Represents a USB-attached meter as a device node. It adds an ID, a password, a catalog ID and a
 * model, and parses an optional last-connected timestamp.
 */
using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class UsbDevice : LDDeviceNode
    {
        public int DeviceID { get; set; }
        public string Password { get; set; }
        public int CatalogID { get; set; }
        public MeterType Model { get; set; }

        public UsbDevice(string serNum, MeterType type, string lastConnected, int devID, int catalogID, 
            string meterName = "", string password = "")
            : base(serNum, type)
        {
            DeviceID = devID;
            MeterName = meterName;
            Password = password;
            CatalogID = catalogID;
            Model = type;
            // LastConnected is set only when the text parses as a date; empty, null or unparseable
            // input leaves whatever value the base constructor gave it.
            if (!string.IsNullOrEmpty(lastConnected))
            {
                var tryDate = DateTime.Now;
                if (DateTime.TryParse(lastConnected, out tryDate))
                    LastConnected = tryDate;
            }
        }

        public override string ToString()
        {
            var model = MeterTypeString();
            // Yields the model text and the serial number, separated by one space.
            return string.Format("{0} {1}", model, SerialNumber);
        }
    }
}
