using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Noise-floor block: the under-range limits and noise floors (mean square, as the exporters
    /// turn them into dB) of each weighting (A, C, Z) and of each octave and third-octave band.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NoiseFloor_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumWeights)] public float[] underRangeRms;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumWeights)] public float[] underRangePeak;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumWeights)] public float[] noiseFloor;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.FullOctaveBins)] public float[] underRangeOctave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] underRangeThirdOctave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.FullOctaveBins)] public float[] noiseFloorOctave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] noiseFloorThirdOctave;
    }
}
