using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    // Binary layouts of an SLM data file (.ldbin). Each is read from the file with
    // LDConvert.ByteArrayToStruct and sized with Marshal.SizeOf; all are little-endian and
    // sequential. Levels are linear mean-square values (SlmConvert.ToDecibels turns them to dB),
    // times are epoch seconds.

    /// <summary>
    /// Header of one record: its own byte size first, then the meter and measurement identity and
    /// the counts of the record's voice, audio, time-history, exceedance and measurement blocks.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct DataFileHeader_t : ISupportByteArrayConversion
    {
        public int size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string version;
        public uint IDtag;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string serialnum;
        public uint began;
        public uint ended;
        public uint runtime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string longname;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string model;
        public uint options;
        public int numvoice;
        public int numaudio;
        public int numtimehist;
        public int numexcd;
        public int nummsmt;
    }

    /// <summary>
    /// Header in front of each block; length counts the header too.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BlockHeader_t : ISupportByteArrayConversion
    {
        public uint tag;
        public uint length;
        public uint records;
        public uint ver;
        public uint this_prev;
    }

    /// <summary>
    /// Level, maximum and minimum of one detector, without times.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Level_t : ISupportByteArrayConversion
    {
        public float level;
        public float max;
        public float min;
    }

    /// <summary>
    /// Levels of one band under each detector.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Detector_t : ISupportByteArrayConversion
    {
        public Level_t linear;
        public Level_t slow;
        public Level_t fast;
        public Level_t impulse;
    }

    /// <summary>
    /// Overall block: the A, C and Z levels of each detector, the octave and third-octave band
    /// levels, and the run's times (count is in tenths of a second).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct slm2 : ISupportByteArrayConversion
    {
        public DetectorTs_t a;
        public DetectorTs_t c;
        public DetectorTs_t z;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public Detector_t[] octave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public Detector_t[] third;
        public uint starttime;
        public uint endtime;
        public uint count;
        public uint pausetime;
        public uint flags;
        public uint runtime;
    }

    /// <summary>
    /// One spectrum of a record (full or third octave): range and band width settings and the
    /// overall, max and min band levels in dB, indexed by third-octave bin.
    /// </summary>
    [Serializable]
    public struct SpectraInfo_t
    {
        public int range;
        public int bandWidth;
        public int type;
        public float[] overallSpectra;
        public float[] maxSpectra;
        public float[] minSpectra;

        public static SpectraInfo_t Create(int type) => new SpectraInfo_t
        {
            type = type,
            overallSpectra = new float[SlmConstants.ThirdOctaveBins],
            maxSpectra = new float[SlmConstants.ThirdOctaveBins],
            minSpectra = new float[SlmConstants.ThirdOctaveBins]
        };
    }

    /// <summary>
    /// The record's level distribution: the sample count and the count of each 0.1 dB bin
    /// (bin n is baseDB + n / LnBinsPerdB dB).
    /// </summary>
    [Serializable]
    public struct LnInfo_t
    {
        public int version;
        public int status;
        public float baseDB;
        public int samples;
        public int[] lnTable;
    }
}
