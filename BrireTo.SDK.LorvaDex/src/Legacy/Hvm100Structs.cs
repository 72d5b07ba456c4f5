using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The setup at the start of each HVM100 record (56 bytes): the settings as their enum codes,
    /// the start time in seconds since LDConstants.Epoch, the sum factors in hundredths and the
    /// 8.3 file name the meter gave the run (ASCII, at byte 28).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Hvm100Setup_t
    {
        public byte mode;
        public byte integration;
        public byte units;
        public byte dBReference;
        public byte accelerometer;
        public byte autoStore;
        public byte storePeak;
        public byte exposureRef;
        public byte weightX;
        public byte weightY;
        public byte weightZ;
        public byte gainX;
        public byte gainY;
        public byte gainZ;
        public byte acDcX;
        public byte acDcY;
        public byte acDcZ;
        public byte version;        // firmware version in tenths (12 is 1.2)
        public ushort intervalTime; // seconds, 0 = end of period
        public uint startTime;
        public byte sumX;
        public byte sumY;
        public byte sumZ;
        public byte reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] fileName;
        public float sensitivityX;
        public float sensitivityY;
        public float sensitivityZ;
        public uint serialNumber;
    }

    /// <summary>
    /// The overall results at the end of each HVM100 record, each as { X, Y, Z, Sum } in m/s²
    /// (VDV in m/s^1.75), then the exposure points and the over/under-range counts.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Hvm100Summary_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] aeq;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] amp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] amin;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] amax;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] vdv;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] cfmp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] a1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] a2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] a4;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] a8;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] a8Act;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] a8Exp;
        public float peSum;
        public int overUnder;
        public int overUnderTimeX;
        public int overUnderTimeY;
        public int overUnderTimeZ;
        public int overUnderOccurancesX;
        public int overUnderOccurancesY;
        public int overUnderOccurancesZ;
    }
}
