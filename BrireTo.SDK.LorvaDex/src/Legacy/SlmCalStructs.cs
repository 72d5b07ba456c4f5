using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Overload counts and durations (seconds) of the broadband and the octave-band channels.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Overload_t : ISupportByteArrayConversion
    {
        public int count;
        public float duration;
        public int OBAcount;
        public float OBAduration;
    }

    /// <summary>
    /// One calibration: when (epoch seconds), the preamp, the reference level, the sensitivity it
    /// found (dB re. 1 V/Pa), its offset from the previous one, and the per-band values of a
    /// spectral calibration (bins tells how many are used).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalData2_t : ISupportByteArrayConversion
    {
        public uint calibrationDate;
        public int preampType;
        public float calLevel;
        public float sensitivity;
        public float offset;
        public int bins;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] spectralData;

        /// <summary>
        /// The sensitivity in dB re. 1 V/Pa.
        /// </summary>
        public float GetCalScale() => sensitivity;
    }

    /// <summary>
    /// Calibration history block: CalHists entries of each calibration type.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalHistory2_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalTypes * SlmConstants.CalHists)] public CalData2_t[] data;
    }

    /// <summary>
    /// Calibration check history: CalHists checks, then the standard level each was checked
    /// against.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalCheckHistory_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalHists)] public CalData2_t[] data;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalHists)] public float[] standardLevel;
    }
}
