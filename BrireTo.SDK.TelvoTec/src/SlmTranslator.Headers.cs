using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Base;
namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Channel translation
    ///
    /// Setup the language translation strings to use when reading a file and convert legacy data to a SlmRecord.
    ///
    /// The language translation strings come from the current folder contents .  For the strings to change,
    /// the user must change the language in the BrireTo application and click on data in a different folder.
    ///
    /// The pre.w files that occur in the .ldc folders represent the languages that were used
    /// to create the entries in the meter.
    ///
    ///
    /// Functionality
    ///
    /// 1. Find and read the data file header that indices how many blocks are in the file.
    /// 2. Read each block header that holds a block tag and how many bytes are in the data for the block.
    /// 3. Process each block according to the tag type.
    /// 4. Validate the SlmRecord start data against the upper and lower time limits.
    /// 5. For a legacy; file ensure that the file had valid bodies.
    ///
    /// Validation
    ///
    /// For a 24 hour meter file, the start and stop dates will be ignored if they are the same date.  If the start
    /// date is before the first body date then the start dates is set to the date at body index 0.
    ///
    /// Similarly the stop date is validated against the bodies date at body index 0.  If it is after the last
    /// body's date, then the stop date is set to the body at the last index with a time of 23:59:59.  Note that the
    /// meter treats a stop date the next day at 00:00:00.   Then the header stop date isset to that date.
    ///
    /// For summed logged files, dates are not validated since the previous read process saves spare bodies after
    /// each sum.
    /// </summary>
    public partial class SlmTranslator : TranslatorBase, ILDTranslator, IDisposable, ISlmTranslator
    {
        /// <summary>
        /// Setup and return a critical data group for sort order used to read the binary file
        /// </summary>
        /// <param name="dict">dictionary to fill</param>
        void InitializeTagOrderDictionary(Dictionary<BlockTag, Tuple<int,string>> dict, ILDRecord record, DataFileHeader_t dfh)
        {
            // Nothing is registered for a record that is not an SlmRecord, which leaves the
            // dictionary empty. dict.Add throws if a tag is already present, so the dictionary
            // must start without these keys.
            if (record is SlmRecord slm)
            {
                PurchasedOption purchOtions = (PurchasedOption)slm.PurOptions;
                PurchasedOption userOptions = (PurchasedOption)slm.UserProperties.OptionsMask.data;
                int idx = 1;
                // A section only exists when the option was purchased, enabled by the user, and
                // its history switch in the measurement properties is on. All three must hold.
                bool bContainsFftMeasurements = purchOtions.HasFlag(PurchasedOption.Fft) && userOptions.HasFlag(PurchasedOption.Fft) && slm.MeasProperties.MeasurementHistoryEnable.data > 0;
                bool bContainsMeasurements = (purchOtions.HasFlag(PurchasedOption.Log) || purchOtions.HasFlag(PurchasedOption.Log1s)) &&
                                              (userOptions.HasFlag(PurchasedOption.Log) || userOptions.HasFlag(PurchasedOption.Log1s)) && slm.MeasProperties.TimeHistoryEnable.data > 0;

                bool bContainsEvents = purchOtions.HasFlag(PurchasedOption.Event) && userOptions.HasFlag(PurchasedOption.Event) && slm.MeasProperties.ExceedanceHistoryEnable.data > 0;
                // Event time history also needs events, so it can never be registered without the
                // events entry.
                bool bContainsEventMeasurements = bContainsEvents && slm.MeasProperties.ExceedanceTimeHistoryEnable.data > 0;



                //  Register a unique sort key for every tag even if the tags are not in the binary file
                dict.Add(BlockTag.Summary, new Tuple<int, string>(idx++, "Summary"));
                dict.Add(BlockTag.ContinuousMeasurements, new Tuple<int, string>(idx++, "Summary"));
                dict.Add(BlockTag.TimeHistoryIndex, new Tuple<int, string>(idx++, "Summary"));
                dict.Add(BlockTag.Calibration, new Tuple<int, string>(idx++, "Calibration"));
                dict.Add(BlockTag.NoiseFloor, new Tuple<int, string>(idx++, "Summary"));
                dict.Add(BlockTag.VoiceIndex, new Tuple<int, string>(idx++, "Summary"));
                dict.Add(BlockTag.Gps, new Tuple<int, string>(idx++, "GPS"));
                dict.Add(BlockTag.NoiseFloors, new Tuple<int, string>(idx++, "Noise Floors"));
                dict.Add(BlockTag.CalibrationHistoryIndex, new Tuple<int, string>(idx++, "Calibration History"));
                dict.Add(BlockTag.SoundRecordIndex, new Tuple<int, string>(idx++, "Summary"));
                dict.Add(BlockTag.Dosimetry, new Tuple<int, string>(idx++, "Dosimetry"));
                dict.Add(BlockTag.LegacyNumbersStore96, new Tuple<int, string>(idx++, "LN Table"));
                // Events comes before the indexed and history blocks here, while its index is only
                // added further down.
                if (bContainsEvents) // VerifyLostSegments adds lost segments events. Do not remove unless you modify VerifyLostSegments.
                {
                    dict.Add(BlockTag.Events, new Tuple<int, string>(idx++, "Events"));
                }
                dict.Add(BlockTag.NoiseFloorIndex, new Tuple<int, string>(idx++, "Summary"));
                dict.Add(BlockTag.DailyNoise, new Tuple<int, string>(idx++, "Daily Noise"));
                dict.Add(BlockTag.Weather, new Tuple<int, string>(idx++, "Weather"));
                dict.Add(BlockTag.CalibrationCheck, new Tuple<int, string>(idx++, "Calibration Check"));
                dict.Add(BlockTag.PreAmp, new Tuple<int, string>(idx++, "Preamplifier"));
                dict.Add(BlockTag.PreAmpIndex, new Tuple<int, string>(idx++, "SummaryPreamplifier"));
                dict.Add(BlockTag.SpectralLnSTore, new Tuple<int, string>(idx++, "Spectral LN"));

                dict.Add(BlockTag.LogEntryIndex, new Tuple<int, string>(idx++, "Session Log"));


                // Voice and sound record entries are added only when the file header counts at
                // least one such item.
                if (dfh.numvoice > 0)
                {
                    dict.Add(BlockTag.VoiceAbv, new Tuple<int, string>(idx++, "Voice Record"));
                }
                if (bContainsMeasurements)
                {
                    dict.Add(BlockTag.TimeHistory, new Tuple<int, string>(idx++, "Time History"));
                }
                if (bContainsEvents)
                {
                    dict.Add(BlockTag.EventIndex, new Tuple<int, string>(idx++, "Events"));
                }
                if (bContainsFftMeasurements)
                {
                    dict.Add(BlockTag.MeasurementsHistory, new Tuple<int, string>(idx++, "Measurement History"));
                    // The model check is case-insensitive and matches any model containing that
                    // text.
                    if (record.Model.ToLower().Contains("lxt")) // lxt meters store ln index at the end.
                    {
                        dict.Add(BlockTag.MeasurementsHistoryIndex, new Tuple<int, string>(idx++, "Measurement History"));

                    }
                }
                if (bContainsEventMeasurements)
                {
                    dict.Add(BlockTag.EventTimehistory, new Tuple<int, string>(idx++, "Event Time History"));
                }
                if (dfh.numaudio > 0)
                {
                    dict.Add(BlockTag.SoundRecord, new Tuple<int, string>(idx++, "Sound Record"));
                }
                // FFT tags are registered only when the record is in FFT mode, independent of the
                // purchased options.
                if (InstrumentMode.Fft == slm.Mode)
                {
                    dict.Add(BlockTag.FftOverallSpectra, new Tuple<int, string>(idx++, "FFT Overall Spectra"));
                    dict.Add(BlockTag.FftOverallTrigger, new Tuple<int, string>(idx++, "FFT Overall Trigger"));
                    dict.Add(BlockTag.FftMeasurementHistory, new Tuple<int, string>(idx++, "FFT Measurement History"));
                }
                dict.Add(BlockTag.XlsGeneralInformation, new Tuple<int, string>(idx++, "General Information"));
                dict.Add(BlockTag.XlsEditBands, new Tuple<int, string>(idx++, "Edit Bands"));
                dict.Add(BlockTag.XlsComment, new Tuple<int, string>(idx++, "Comments"));
                dict.Add(BlockTag.XlsBlockRt60Decay, new Tuple<int, string>(idx++, "Rt60Decay"));
                dict.Add(BlockTag.XlsChartInformation, new Tuple<int, string>(idx++, "Chart Information"));
                dict.Add(BlockTag.XlsBlockSoundRecords, new Tuple<int, string>(idx++, "Sound Records"));
            }

        }
        /// <summary>
        /// Read the data file header, limited to the size of the header structure
        /// </summary>
        /// <param name="fs">fileStream</param>
        /// <param name="startPos">start of the data files header</param>
        /// <param name="dfh">reference to data file header</param>
        /// <returns>true if able to read data file structure</returns>
        bool ReadDataFileHeader(FileStream fs, long startPos, ref DataFileHeader_t dfh)
        {
            bool passed = false;
            // read header size
            byte[] bufSize = new byte[IntSize];
            fs.Position = startPos;
            fs.Read(bufSize, 0, IntSize);
            int byteCount = BitConverter.ToInt32(bufSize, 0);

            // Reading is capped at the structure size so a longer header from a newer file does
            // not overrun the struct. A shorter header leaves the remaining fields to whatever
            // ByteArrayToStruct builds from the short buffer.
            int maxLength = Math.Min(byteCount, Marshal.SizeOf(dfh));

            // A zero or negative size word means no usable header; nothing further is read.
            if (maxLength <= 0)
            {
                return false;
            }
            byte[] buf = new byte[maxLength];

            // The read restarts at startPos, so the size word is also the first field of the
            // structure.
            fs.Position = startPos;
            fs.Read(buf, 0, maxLength);

            // Any header bytes beyond the structure are skipped so the stream ends up at the first
            // block header. For example, with byteCount 120 and a 100 byte structure, 20 bytes are
            // skipped.
            if (byteCount > maxLength)
            {
                fs.Seek(byteCount - maxLength, SeekOrigin.Current);
            }


            // A failed conversion is reported as false instead of an exception. dfh keeps its
            // earlier value in that case.
            try
            {
                // Build structure from byte array
                dfh = LDConvert.ByteArrayToStruct<DataFileHeader_t>(buf, 0);
                passed = true;
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString(int.MaxValue);
                passed = false;
            }

            return passed;
        }

        /// <summary>
        /// Read the block header and do one time validation checks on tags and length size
        /// </summary>
        /// <param name="fs">FileStream</param>
        /// <param name="bh">reference to block header</param>
        /// <param name="lastTag">last block tag</param>
        /// <returns>true if the block header data has been validated</returns>
        bool ReadBlockHeader(FileStream fs, ref BlockHeader_t bh, int bhSize, BlockTag lastTag = BlockTag.SystemSettings)
        {
            byte[] buf = new byte[bhSize];
            fs.Read(buf, 0, bhSize);
            // Build structure from byte array
            bh = LDConvert.ByteArrayToStruct<BlockHeader_t>(buf, 0);
            // The checks short-circuit left to right, so ValidLength only runs for a tag that
            // passed, and it relies on the stream already being past the header just read.
            return ValidTag((BlockTag)bh.tag, lastTag) && ValidLength(fs, bh) && ValidRecords(bh) && ValidVersion(bh.ver);
        }

        /// <summary>
        /// Validate that the tag is valid regarding the previous tag order
        /// If the file was produced on a linux machine, only a portion of the tag will be complete with a second more valid tag a the end
        /// </summary>
        /// <param name="tag">tag</param>
        /// <param name="lastTag">last processed block tag</param>
        /// <returns>true if the tag is expected</returns>
        bool ValidTag(BlockTag tag, BlockTag lastTag)
        {

            bool ret;
            // A tag above 49 is also tried with 10000 taken off, so a tag carrying that offset
            // passes if either its raw value or its reduced value falls in 0 to 48.
            BlockTag lowTag = ((int)tag > 49) ? (tag - 10000) : tag;
            // The allowed next tag depends on the previous one: after a voice or sound record
            // block only voice or sound record blocks may follow, after event time history only
            // more event time history or those two, and after XlsLast only XlsLast or Last.
            switch (lastTag)
            {
                case BlockTag.VoiceAbv:
                case BlockTag.SoundRecord:
                    ret = (BlockTag.SoundRecord == tag || BlockTag.VoiceAbv == tag);
                    break;
                case BlockTag.EventTimehistory:
                    ret = (BlockTag.EventTimehistory == tag || BlockTag.SoundRecord == tag || BlockTag.VoiceAbv == tag);
                    break;
                case BlockTag.XlsLast:
                    ret = ((int)BlockTag.XlsLast == (int)tag || BlockTag.Last == tag);
                    break;
                default:
                    // For any other previous tag the check is a range test only, not an order
                    // test. 49 itself is rejected on both the raw and the reduced value.
                    ret = ((int)tag >= 0 && (int)tag < 49) ||
                          ((int)lowTag >= 0 && (int)lowTag < 49);
                    break;
            }


            return ret;
        }

        /// <summary>
        /// Check the length of the block
        /// </summary>
        /// <param name="fs">FileStream</param>
        /// <param name="bh">block header</param>
        /// <returns>true if the length of the data has been validated</returns>
        bool ValidLength(FileStream fs, BlockHeader_t bh)
        {
            int bhSize = Marshal.SizeOf(bh);
            // fs.Position is already past the header, so subtracting the header size gives the
            // offset where the block ends. For example, position 1000, length 200 and a 16 byte
            // header give 1184, which must be at most the file length.
            long sizeBody = fs.Position + bh.length - bhSize;
            int min = bhSize;
            // length must cover at least the header itself, and this_prev must not be negative
            // when read as a signed value.
            return (int)(bh.this_prev) >= 0 && (int)bh.length >= min && sizeBody >= min && sizeBody <= fs.Length;
        }

        /// <summary>
        /// Check the number of records are reasonable
        /// </summary>
        /// <param name="bh">block header</param>
        /// <returns>true if records has been validated for bounds check</returns>
        bool ValidRecords(BlockHeader_t bh)
        {
            // Zero records is rejected, and the record count must stay below the byte length, as a
            // sanity bound.
            return bh.records > 0 && bh.records < bh.length;
        }

        /// <summary>
        /// Check that the block structure version is greater than 0 and less the bounds check
        /// </summary>
        /// <param name="ver">version</param>
        /// <returns>true if the version has been verified</returns>
        bool ValidVersion(uint ver)
        {
            // The version is cast to int, so a value with the top bit set counts as negative and
            // fails.
            return ((int)ver) > 0 &&
                    ((int)ver) < SlmConstants.MaxStructVersion;
        }

        /// <summary>
        /// Process a system settings block
        /// </summary>
        /// <param name="fs">FileStream</param>
        /// <param name="dataRec">record information holding the SlmRecord</param>
        /// <param name="bi">block information</param>
        void ProcessBlockSystem(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            if (dataRec.Record is SlmRecord mr)
            {
                SystemSettings_t sys = new SystemSettings_t();
                // Same cap-and-skip rule as the file header: read at most the structure size, then
                // skip the rest of dataLen so the stream stays aligned on the next block header.
                int maxLength = Math.Min(Marshal.SizeOf(sys), bi.dataLen);
                byte[] buf = new byte[maxLength];
                fs.Read(buf, 0, maxLength);
                if (bi.dataLen > maxLength)
                {
                    fs.Seek(bi.dataLen - maxLength, SeekOrigin.Current);
                }


                // Build structure from byte array
                sys = LDConvert.ByteArrayToStruct<SystemSettings_t>(buf, 0);

                //  Transfer the system settings
                mr.SysProperties = sys;
                // Version and the on-disk length are kept with the record, since dataLen may
                // differ from the structure size.
                mr.SysPropsVersion = bi.ver;
                mr.SysPropsStructSize = bi.dataLen;
                mr.XducerEnable = sys.XducerEnable.data != 0;
                mr.XducerUnits = sys.XducerUnits.data;
                mr.XducerUnitsCustom = sys.XducerUnitsCustom.ToString();
                mr.XducerSensitivity = sys.XducerSensitivity.data;
                mr.VoltageCalibration = sys.VoltageCalibration;
                mr.RangeCalibration = sys.RangeCalibration;
                mr.ObaLowRangeCalibration = sys.ObaLowRangeCalibration;
                mr.GainCalibration = sys.GainCalibration;
            }
        }

        /// <summary>
        /// Process a user preferences block
        /// </summary>
        /// <param name="fs">FileStream</param>
        /// <param name="dataRec">record information holding the SlmRecord</param>
        /// <param name="bi">block information</param>
        void ProcessBlockPreference(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            if (dataRec.Record is SlmRecord mr)
            {
                UserPreferences_t pref = new UserPreferences_t();

                // Capped read as for system settings; the stream is left at the end of this block
                // whatever its length.
                int maxLength = Math.Min(Marshal.SizeOf(pref), bi.dataLen);
                byte[] buf = new byte[maxLength];

                fs.Read(buf, 0, maxLength);

                if (bi.dataLen > maxLength)
                {
                    fs.Seek(bi.dataLen - maxLength, SeekOrigin.Current);
                }

                pref = LDConvert.ByteArrayToStruct<UserPreferences_t>(buf, 0);

                // Check for anomalous scaling caused by a value in the wrong place
                int sysConvert = mr.SysProperties.XducerUnits.data >> 16;
                int prefConvert = pref.FftUserXducerUnits.data >> 16;
                if (sysConvert != prefConvert)
                {
                    pref.FftUserXducerUnits.data = mr.SysProperties.XducerUnits.data;
                }

                // Transfer the preferences
                mr.UserProperties = pref;
                mr.UserPropsVersion = bi.ver;
                mr.UserPropsStructSize = bi.dataLen;
                mr.DateFormat = pref.DateFormat.data;
                mr.DecimalFormat = pref.DecimalFormat.data;
                mr.Language = pref.Language.data;
                mr.TaktMetricEnable = pref.TaktMetricEnable.data;
                mr.GPSControl = pref.GPSMode.data;
                // The raw preference values are cast straight into the enums without a range
                // check.
                mr.UnitsSystem = (UnitConversion)((int)pref.UnitsSystem.data);
                mr.RICorrection = (RandomCorrection)((int)pref.RICorrection.data);

                // The copy runs for the fixed bin counts, so both the preference arrays and the
                // record arrays must hold at least that many entries.
                for (int i = 0; i < SlmConstants.FullOctaveBins; ++i)
                {
                    mr.FullOctaveReferenceSpectra1[i] = pref.FullOctaveReferenceSpectra1.data[i];
                    mr.FullOctaveReferenceSpectra2[i] = pref.FullOctaveReferenceSpectra2.data[i];
                    mr.FullOctaveReferenceSpectra3[i] = pref.FullOctaveReferenceSpectra3.data[i];
                    mr.FullOctaveReferenceSpectra4[i] = pref.FullOctaveReferenceSpectra4.data[i];
                }

                for (int i = 0; i < SlmConstants.ThirdOctaveBins; ++i)
                {
                    mr.ThirdOctaveReferenceSpectra1[i] = pref.ThirdOctaveReferenceSpectra1.data[i];
                    mr.ThirdOctaveReferenceSpectra2[i] = pref.ThirdOctaveReferenceSpectra2.data[i];
                    mr.ThirdOctaveReferenceSpectra3[i] = pref.ThirdOctaveReferenceSpectra3.data[i];
                    mr.ThirdOctaveReferenceSpectra4[i] = pref.ThirdOctaveReferenceSpectra4.data[i];
                }

                mr.FullOctaveReferenceSpectra1Name = pref.FullOctaveReferenceSpectra1Name.data;
                mr.FullOctaveReferenceSpectra2Name = pref.FullOctaveReferenceSpectra2Name.data;
                mr.FullOctaveReferenceSpectra3Name = pref.FullOctaveReferenceSpectra3Name.data;
                mr.FullOctaveReferenceSpectra4Name = pref.FullOctaveReferenceSpectra4Name.data;
                mr.ThirdOctaveReferenceSpectra1Name = pref.ThirdOctaveReferenceSpectra1Name.data;
                mr.ThirdOctaveReferenceSpectra2Name = pref.ThirdOctaveReferenceSpectra2Name.data;
                mr.ThirdOctaveReferenceSpectra3Name = pref.ThirdOctaveReferenceSpectra3Name.data;
                mr.ThirdOctaveReferenceSpectra4Name = pref.ThirdOctaveReferenceSpectra4Name.data;
            }
        }

        /// <summary>
        /// Force controls to be only a single type (LxT specific)
        /// No known files available to test LxT meter type decoding
        /// SLMLOG-54 logged files have only one measurement type
        /// </summary>
        /// <param name="dataRec">datRecord provides model string</param>
        /// <param name="controls">structure to fix</param>
        void CorrectControlsForModel(IDataRecordInfo dataRec, ref MeasControls_t controls)
        {
            if (dataRec.Record is SlmRecord r)
            {
                // Model names are compared exactly and are case-sensitive. Only these five models
                // have their spectral LN mode forced to 0; other models and non-SlmRecord records
                // are left unchanged.
                if (r.Model == "LxT1" || r.Model == "LxT2" || r.Model == "LxT SE" ||
                    r.Model == LDConvert.GetModelFromMeterType(MeterType.Lx) || r.Model == LDConvert.GetModelFromMeterType(MeterType.Lx2))
                {
                    controls.SpectralLnMode.data = 0;
                }
            }
        }
    }
}
