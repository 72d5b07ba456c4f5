using System.Runtime.InteropServices;

namespace BrireTo.SDK.BraviRa.Base.Bluetooth
{
    /// <summary>
    /// Raw layout of the custom BLE advertising payload
    /// </summary>
    public struct CustomBleData
    {
        /// <summary>
        /// Serial number characters
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public char[] serial_num;

        /// <summary>
        /// Run time
        /// </summary>
        public uint run_time;

        /// <summary>
        /// Dose value
        /// </summary>
        public ushort dos1_dose;

        /// <summary>
        /// Leq value
        /// </summary>
        public ushort leq;

        /// <summary>
        /// Battery percentage
        /// </summary>
        public byte batt_perc;

        /// <summary>
        /// Status flags
        /// </summary>
        public byte status;
    }
}
