using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.TelvoTec
{
    public partial class SlmTranslator : TranslatorBase
    {
        #region properties
        #endregion //properties

        #region Constructor(s)
        #endregion //Constructor(s)

        #region public

        #region implements ILDTranslator
        #endregion //implements ILDTranslator
        #endregion //public

        #region private
        #region Metadata gathering
        /// <summary>
        /// Reads one metadata block of bi.dataLen bytes from the current stream position and stores
        /// it on the record; records that are not SlmRecord are left alone and nothing is read.
        /// </summary>
        private void ProcessMetaBlock(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            var rec = dataRec.Record as SlmRecord;

            if (rec != null)
            {
                var buf = new byte[bi.dataLen];
                // The position must end past this block even when deserialization fails, so the
                // read happens before the try.
                fs.Read(buf, 0, bi.dataLen);
                var jsonMetastring = LDConvert.ByteArrayToString(buf); ;

                try
                {
                    switch (bi.type)
                    {
                        case BlockTag.BLOCK_GENERAL:
                            {
                                // A block whose JSON holds no GeneralInfo makes the next line
                                // throw, and the catch then installs an empty block.
                                rec.MetaRec.GeneralBlock = JsonConvert.DeserializeObject<GeneralMetaBlock>(jsonMetastring);
                                rec.User = rec.MetaRec.GeneralBlock.GeneralInfo.User;
                                rec.Location = rec.MetaRec.GeneralBlock.GeneralInfo.Location;
                                rec.JobDescription = rec.MetaRec.GeneralBlock.GeneralInfo.JobDescription;
                                // The file's note is put in front of any note already on the
                                // record; Trim drops the spacing left when either side is empty.
                                rec.Note = (rec.MetaRec.GeneralBlock.GeneralInfo.Note + rec.Note).Trim();
                                break;
                            }

                        case BlockTag.BLOCK_EDIT_BAND:
                            {
                                var newEditBandMetaBlock = JsonConvert.DeserializeObject<EditBandMetaBlock>(jsonMetastring);
                                // Needs ManifestBlock to be filled before this block is read,
                                // because the version check inside reads it.
                                rec.MetaRec.EditBandBlock = FixKeysAndIDs(newEditBandMetaBlock, rec.MetaRec.ManifestBlock);
                                break;
                            }

                        case BlockTag.BLOCK_COMMENT:
                            rec.MetaRec.CommentBlock = JsonConvert.DeserializeObject<CommentMetaBlock>(jsonMetastring);
                            break;

                        case BlockTag.BLOCK_RT60_DECAY:
                            rec.MetaRec.Rt60DecayBlock = JsonConvert.DeserializeObject<Rt60DecayMetaBlock>(jsonMetastring);
                            break;

                        case BlockTag.BLOCK_CHART:
                            rec.MetaRec.ChartBlock = JsonConvert.DeserializeObject<ChartMetaBlock>(jsonMetastring);
                            break;

                        case BlockTag.BLOCK_SOUND_RECORD:
                            rec.MetaRec.SoundRecordBlock = JsonConvert.DeserializeObject<SoundRecordMetaBlock>(jsonMetastring);
                            break;

                        case BlockTag.BLOCK_STOP:
                            {
                                //stop reading.  likely a "one off" read where we want to process the header only.
                                fs.Position = fs.Length;
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    var err = ex.ToFullExceptionString();
                    Debug.WriteLine(err);

                    // Something bad happened, add a new block tag so the user has something to work with
                    switch (bi.type)
                    {
                        case BlockTag.BLOCK_GENERAL:
                            {
                                // Keeps User, Location, JobDescription and Note in step with a
                                // default block so callers still get values.
                                rec.MetaRec.GeneralBlock = new GeneralMetaBlock();
                                rec.User = rec.MetaRec.GeneralBlock.GeneralInfo.User;
                                rec.Location = rec.MetaRec.GeneralBlock.GeneralInfo.Location;
                                rec.JobDescription = rec.MetaRec.GeneralBlock.GeneralInfo.JobDescription;
                                rec.Note = (rec.MetaRec.GeneralBlock.GeneralInfo.Note + rec.Note).Trim();
                                break;
                            }

                        case BlockTag.BLOCK_EDIT_BAND:
                            rec.MetaRec.EditBandBlock = new EditBandMetaBlock();
                            break;

                        case BlockTag.BLOCK_COMMENT:
                            rec.MetaRec.CommentBlock = new CommentMetaBlock();
                            break;

                        case BlockTag.BLOCK_CHART:
                            rec.MetaRec.ChartBlock = new ChartMetaBlock();
                            break;

                        case BlockTag.BLOCK_SOUND_RECORD:
                            rec.MetaRec.SoundRecordBlock = new SoundRecordMetaBlock();
                            break;

                        case BlockTag.BLOCK_STOP:
                            {
                                //stop reading.  likely a "one off" read where we want to process the header only.
                                fs.Position = fs.Length;
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// In Band-Edit History (EBHistory), stop and start indices weren’t correctly adjusted to account for the offset
        /// caused by inserting excluded values. There is also a 'two sample shift' issue and this will fix that as well.
        /// </summary>
        /// <param name="ebBlock">edit band meta data</param>
        /// <returns></returns>
        private IEditBandMetaBlock FixKeysAndIDs(IEditBandMetaBlock ebBlock, ManifestMetaBlock manifestBlock)
        {
            // Returns a new block with keys renumbered 0..n-1 in enumeration order; each value's
            // Id is set to its new key, so gaps or duplicate-looking ids in the file are
            // flattened.
            var i = 0;
            IEditBandMetaBlock meta = new EditBandMetaBlock();
            var fixEbBug = manifestBlock.Version != null && //hack for ebbug
                           !manifestBlock.Version.VersionGreaterOrEqualTo(4, 0, 8, 0) &&
                           !ebBlock.EndAdjusted;

            foreach (var kvp in ebBlock.EditBands)
            {
                kvp.Value.Id = i; // inserting the id here for version 2 and earlier and correct the ids which don't conform to the key

                if (fixEbBug)
                {
                    // Hack to fix two sample offset issue with files written by older versions.
                    kvp.Value.End += 1;
                }

                meta.EditBands.Add(i++, kvp.Value);
            }

            if (fixEbBug)
            {
                //hack to indicate the indices have been offset already
                meta.EndAdjusted = true;
            }

            return meta;
        }

        /// <summary>
        /// Records where this block sits in the file; when unique, every earlier entry with the
        /// same tag is removed first, so the list keeps one entry per tag.
        /// </summary>
        private void AddManifestMetaBlock(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi, bool unique = true)
        {
            var rec = dataRec.Record as SlmRecord;

            if (rec != null)
            {
                MetaBlockInfo maniEntry = null;

                if (unique)
                {
                    var mbi = rec.MetaRec.ManifestBlock.BlockList;

                    //just in case meta data contains multiple entries with this tag, delete them and start fresh
                    do
                    {
                        // Removes one match per pass until none is left, which avoids changing the
                        // list while enumerating it.
                        maniEntry = mbi.FirstOrDefault(x => { return x.BlockTag == bi.type; });

                        if (maniEntry != null)
                        {
                            mbi.Remove(maniEntry);
                        }
                    } while (maniEntry != null);
                }

                maniEntry = new MetaBlockInfo()
                {
                    BlockTag = bi.type,
                    Offset = bi.start,
                    Length = bi.len
                };

                rec.MetaRec.ManifestBlock.BlockList.Add(maniEntry);
            }
        }
        #endregion //Metadata gathering


        #region Parsing Spectra data
        /// <summary>
        ///     load spectral data
        /// </summary>
        /// <param name="spectra">user point for the spectra values</param>
        /// <param name="detector">detector option</param>
        /// <param name="nDx">array storage index</param>
        /// <param name="det"></param>
        /// <param name="integration"></param>
        private void LoadSpectraData(ref SpectraInfo_t Spectra, DetectorId detector, int nDx, Detector_t Det, IntegrationMethod integration)
        {
            // Picks min and max from the chosen detector; unknown detector ids fall back to Fast.
            Level_t level;

            switch (detector)
            {
                case DetectorId.Impulse:
                    {
                        level = Det.impulse;
                        break;
                    }
                case DetectorId.Fast:
                    {
                        level = Det.fast;
                        break;
                    }
                case DetectorId.Slow:
                    {
                        level = Det.slow;
                        break;
                    }
                default:
                    {
                        level = Det.fast;
                        break;
                    }
            }

            Level_t ovLevel;

            // With linear integration only the overall level comes from the linear detector, while
            // min and max still come from the chosen one.
            if (integration == IntegrationMethod.LinearIntegrationType)
            {
                ovLevel = Det.linear;
            }
            else
            {
                ovLevel = level;
            }

            // All three arrays must hold at least nDx+1 entries.
            Spectra.minSpectra[nDx] = SlmConvert.ToDecibels(level.min, true);
            Spectra.overallSpectra[nDx] = SlmConvert.ToDecibels(ovLevel.level, true);
            Spectra.maxSpectra[nDx] = SlmConvert.ToDecibels(level.max, true);
        }

        /// <summary>
        ///     calculate number of spectra
        /// </summary>
        /// <returns>number of spectra</returns>
        private int CalcNumSpectra(int spectra, int bandwidth)
        {
            int nSpectra = 0;

            // Any bandwidth other than 1, including values outside the enum, is counted as
            // third-octave; zero or negative inputs give 0.
            if (spectra > 0 && bandwidth > 0)
            {
                nSpectra = bandwidth == 1 ? SlmConstants.FullOctaveBins : SlmConstants.ThirdOctaveBins; //just in case the enum is not in range
            }

            return nSpectra;
        }
        #endregion //Parsing Spectra data

        /// <summary>
        /// The byte offset of the percentile settings is the sum of the marshalled sizes of the
        /// settings that come before them, so the counts below must follow the field order of the
        /// settings layout.
        /// </summary>
        private long GetPercentileOffset()
        {
            long val = 0;

            // The sizes come from marshalling, so changing a struct's packing or field types moves
            // this offset.
            var uintSize = Marshal.SizeOf<set_UnsignedInt>(default(set_UnsignedInt));
            var intSize = Marshal.SizeOf<set_Int>(default(set_Int));
            var floatSize = Marshal.SizeOf<set_Float>(default(set_Float));
            var enumSize = Marshal.SizeOf<set_Enum>(default(set_Enum));
            var stringSize = Marshal.SizeOf<set_String>(default(set_String));

            //calc the initial offset
            val += uintSize * 19 +
                   stringSize +
                   floatSize * 2 +
                   enumSize * 16;

            //calc the marker ids
            val += stringSize * SlmConstants.NumMarkers;

            //calc the marker types
            val += enumSize * SlmConstants.NumMarkers;

            //calc the remaining settings
            val += uintSize * 8 +
                   floatSize * 2 +
                   enumSize * 8 +
                   stringSize +
                   intSize;

            return val;
        }

        private MeterType GetMeterType(string val)
        {
            MeterType type = default(MeterType);

            // "831C" has to be tested before "831", and "LxT se" before "LxT", because each longer
            // name also starts with the shorter prefix.
            if (val.StartsWith("831C", StringComparison.OrdinalIgnoreCase))
            {
                type = MeterType.Meter831C;
            }
            else if (val.StartsWith("831", StringComparison.OrdinalIgnoreCase))
            {
                type = MeterType.Meter831;
            }
            else if (val.StartsWith("LxT se", StringComparison.OrdinalIgnoreCase))
            {
                type = MeterType.MeterLxTse;
            }
            else if (val.StartsWith("LxT", StringComparison.OrdinalIgnoreCase))
            {
                type = MeterType.MeterLxT;
            }

            // An unknown model string gives the enum default; a null string throws.
            return type;
        }
        #endregion //private

        #region static

        /// <summary>
        /// Add an embedded audio record to a converted SLM
        /// This would be a file that was not recorded on the instrument but has been converted
        /// to SLM format so that it can be listened to
        /// </summary>
        /// <param name="slmRec">the record data type</param>
        /// <param name="wavFileBytes">the wav file bytes array</param>
        public static void InsertAudioIntoSlmRecord(SlmRecord slmRec, byte[] wavFileBytes)
        {
            // Reads the whole WAV as the audio of record 0 and marks it as the first record, so it
            // becomes the record's initial audio block.
            var ms = new MemoryStream(wavFileBytes);

            var dataRec = new DataRecordInfo(slmRec);
            // An empty BlockInfo is passed, so ProcessBlockAudio gets no position or length from
            // it.
            var bi = new BlockInfo();
            var audioBlock = new AudioBlockInfo();

            //filling data as needed
            audioBlock.firstRec = true;
            audioBlock.audioRecord = 0;
            audioBlock.valid = true;

            ProcessBlockAudio(ms, dataRec, bi, ref audioBlock);
        }
        #endregion //static

        #region nested class
        #region Parsing Enums
        #endregion //Parsing Enums
        #endregion //nested class

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            try
            {
                // This class holds nothing of its own to free; it only sets the flag, and the base
                // call in finally always runs.
                if (!_isDisposed)
                {
                    _isDisposed = true;
                }
            }
            finally
            {
                // Call base class implementation.
                base.Dispose(disposing);
            }
        }
        #endregion //Dispose
    }
}
