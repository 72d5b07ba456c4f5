using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;
// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo
// ReSharper disable NotAccessedField.Global

// These are segments of spartan file, not class

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// File header at the start of a file. Layout is sequential, so field order and the 16-char
    /// name size fix the byte layout and must match the stored files.
    /// </summary>
    [Serializable]
    public struct FileInfoHeaderSpartan_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Marshalled as a fixed 16-char inline buffer. Longer names are cut when written, and
        /// shorter ones are padded.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string name;
        public int tag;
        public int ver;
        public int size;
        public int crc;

        /// <summary>
        /// Stored tags carry an offset of 730000000. Subtracting it gives the FileTagSpartan value,
        /// so 730000005 prints as enum value 5.
        /// </summary>
        public override string ToString() 
            => $"Name: {name}, {(FileTagSpartan)(tag - 730000000)} - version: {ver}, size: {size}, crc: {crc}";
    }

    /// <summary>
    /// Comes before each data block. length counts only the data bytes, not this header or the
    /// footer.
    /// </summary>
    [Serializable]
    public struct BlockHeaderSpartan_t : ISupportByteArrayConversion
    {
        public int     starttag;	// 7 words
        public int ver;		
        public int  length;		// length in bytes of data

        /// <summary>
        /// Removes the same 730000000 tag offset as the file header before naming the tag.
        /// </summary>
        public override string ToString() => $"{(FileTagSpartan)(starttag - 730000000)} - version:{ver}, length: {length}";
    }

    /// <summary>
    /// Follows each block's data. crc covers the data field only.
    /// </summary>
    [Serializable]
    public struct BlockFooterSpartan_t : ISupportByteArrayConversion
    {
        public int crc;		    // CRC for the data field
        public int endtag;		// 2 words

        public override string ToString() => $"{(FileTagSpartan)(endtag - -730000000)} - crc:{crc}";
    }

    /// <summary>
    /// One entry per block, locating it by byte offset from the start of the file.
    /// </summary>
    [Serializable]
    public struct ManifestEntrySpartan_t : ISupportByteArrayConversion
    {
        public int    tag;   // Type of block 
        public int    startOffset; // in bytes from start of file 
        public int    length;    // in bytes(normally all but TAG_DATA_HEADER and TAG_DATA_MEASUREMENTS won't be present)
        public int    number;    // Generally unused, but could be block number

        /// <summary>
        /// Unlike the headers, tag is cast to FileTagSpartan directly, with no offset removed.
        /// </summary>
        public override string ToString() => $"{(FileTagSpartan)tag} -@{startOffset} {length} bytes";
    }

    /// <summary>
    /// Octave-band results. The marshalled size is fixed at 9 detectors, and changing SizeConst
    /// changes the record length.
    /// </summary>
    [Serializable]
    public struct ObaDataSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public DetectorTs_t[] oba;

        /// <summary>
        /// Keeps only the first 9 bins of the 48-bin layout. v.oba must hold at least 9 entries; a
        /// null or shorter array throws.
        /// </summary>
        public static explicit operator ObaDataSpartan_t(ObaData48Bins_t v)
        {
            ObaDataSpartan_t reVal = new ObaDataSpartan_t { oba = new DetectorTs_t[9] };
            for (int index = 0; index < 9; index++)
            {
                // Copies each element into a new array, so the result does not share its array
                // with v.
                reVal.oba[index] = v.oba[index];
            }

            return reVal;

        }
    }

    /// <summary>
    /// Current overall-results layout. Compared with v1, it adds pauseCount, numThEntries,
    /// numMeasHistEntries and preampType, which changes field offsets after overallCount.
    /// </summary>
    [Serializable]
    public struct OverallDataSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public DetectorTs_t[] detectors; // Spl1/2/3

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Twa_t[] twa;

        public uint overallFlags;	        // For flags
        public uint startTime;           // epoch seconds
        public uint stopTime;                // epoch seconds
        public uint overallCount;	        // total samples
        public uint pauseCount;
        public uint overallMotionCount;	    // debounced total of motion count
        public uint overallBumpCount;	    // total of bumps
        public uint overloadCount;	        // overall mike overload counter
        public uint overloadDuration;	    // overall mike overload duration
        public uint startBattRunTimeEst;     // Estmated runtime at start, from battery model
        public uint stopBattRunTimeEst;      // Estimated runtime when stopped, from battery model
        public uint numThEntries;            // number of Time histories logged
        public uint numMeasHistEntries;      // number of Measurement history entries
        public PreampType preampType;

        /// <summary>
        /// Upgrades v1 by copying fields by name through reflection.
        /// </summary>
        public static explicit operator OverallDataSpartan_t(OverallDataSpartanv1_t v)
        {
            // Both values are boxed on purpose. FieldInfo.SetValue on a boxed struct changes the
            // box, whereas on an unboxed local it would change a copy and be lost.
            object up = v;
            object down = new OverallDataSpartan_t();

            Type inType = typeof(OverallDataSpartanv1_t);
            var outType = typeof(OverallDataSpartan_t);

            // Every v1 field must exist under the same name here, or GetField returns null and the
            // copy throws. Fields found only in the current layout are left at their defaults, for
            // example pauseCount = 0.
            foreach (var upField in inType.GetFields())
            {
                outType.GetField(upField.Name).SetValue(down, upField.GetValue(up));
            }
            return (OverallDataSpartan_t)down;
        }
    }

    /// <summary>
    /// Older overall-results layout without the pause, history-count and preamp fields. Kept so
    /// older files can still be read.
    /// </summary>
    [Serializable]
    public struct OverallDataSpartanv1_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public DetectorTs_t[] detectors;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Twa_t[] twa;

        public uint overallFlags;	    // For flags
        public uint startTime;           // epoch seconds
        public uint stopTime;            // epoch seconds
        public uint overallCount;	    // total samples
        public uint overallMotionCount;	// debounced total of motion count
        public uint overallBumpCount;	// total of bumps
        public uint overloadCount;	    // overall mike overload counter
        public uint overloadDuration;	// overall mike overload duration
        public uint startBattRunTimeEst;  // Estmated runtime at start, from battery model
        public uint stopBattRunTimeEst;   // Estimated runtime when stopped, from battery model

        /// <summary>
        /// Downgrades by copying only the fields v1 has. Fields v1 lacks are dropped.
        /// </summary>
        public static explicit operator OverallDataSpartanv1_t(OverallDataSpartan_t v)
        {
            // Boxed for the same reason as the upgrade: SetValue must act on the boxed copy that
            // gets returned.
            object up = v;
            object down = new OverallDataSpartanv1_t();

            Type inType = typeof(OverallDataSpartanv1_t);
            var outType = typeof(OverallDataSpartan_t);

            foreach (var upField in inType.GetFields())
            {
                var downField = outType.GetField(upField.Name);
                upField.SetValue(down, downField.GetValue(up));
            }
            return (OverallDataSpartanv1_t)down;
        }
    }
}
