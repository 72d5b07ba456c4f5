/*
 * Parses one recorded measurement from a sound level meter data file. It reads the file header,
 * turns its version string into a number, copies the header fields into the record, and then walks
 * the tagged blocks that follow. Each block goes to its own processor and is registered with
 * AddManifestMetaBlock. When a block header cannot be read, FindNextValidBlockHeader scans forward
 * for the next one, and AnalyzeBlockHeaderFailure builds a message naming the sections that may be
 * missing. The Got* flags and blkHdrFailureMsgList are instance fields that persist between calls.
 * At the end, the header's record counts are compared with what was parsed, and the outcome is
 * reduced to a ParseResult plus a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SelmeVex.VelmeRa.Exceptions;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using System.IO;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Base;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.TelvoTec
{
    public partial class SlmTranslator : TranslatorBase, ILDTranslator, ISlmTranslator
    {
        #region Private Methods
        /// <summary>
        /// Returns the parse outcome and an accumulated message for the record spanning
        /// dataRec.StartPos to dataRec.EndPos. The Got* flags are read but not reset here, so their
        /// values on entry decide which once-only blocks are processed. propsOnly stops parsing
        /// once the system, preference, measurement and trigger properties are in. overallOnly
        /// stops once the overall properties are also in. It throws LDObsoleteFirmwareException for
        /// old firmware, and otherwise reports problems through the returned tuple and the record's
        /// Note.
        /// </summary>
        private (ParseResult, string) ParseRecord(FileStream fs, IDataRecordInfo dataRec, bool propsOnly = false, bool overallOnly = false)
        {
            // NoResult means nothing has gone wrong yet; the final switch turns it into Success.
            ParseResult parseResult = ParseResult.NoResult;
            DataFileHeader_t dataFileHeader_T = new DataFileHeader_t();
            BlockHeader_t blockHeader = new BlockHeader_t();
            BlockInfo block = new BlockInfo();
            AudioBlockInfo audioBlockInfo = new AudioBlockInfo();
            string errMsg = string.Empty;
            // Stays set once any time history block reports bad data, because it is combined with
            // |= across blocks.
            bool badTimeHistoryData = false;
            // Guards InitializeTagOrderDictionary so the expected block order is built only once
            // per call.
            bool gotFirstValidBlkOrder = false;
            // Maps each block tag to its expected position in the file and a display name.
            // AnalyzeBlockHeaderFailure uses it to name possibly missing sections. It stays empty
            // until the three core property blocks have been read.
            Dictionary<BlockTag, Tuple<int, string>> tagOrderDict = new Dictionary<BlockTag, Tuple<int, string>>();

            // Stored on the instance so the early-exit check below and code elsewhere in the class
            // see the same mode.
            PropsOnly = propsOnly;

            // Set read position to beginning of record
            fs.Position = dataRec.StartPos;

            // Read DataFileHeader on first pass
            if (!ReadDataFileHeader(fs, dataRec.StartPos, ref dataFileHeader_T))
                return (ParseResult.BadFileHeader, Resources.GIDS_foundBadFileHeader);

            // Splits the header version on every non-digit character. The first piece is rejoined
            // with a dot and the rest are concatenated, so "2.1.0" becomes "2.10" and parses as
            // 2.1.
            string[] versionElements = System.Text.RegularExpressions.Regex.Split(dataFileHeader_T.version, @"[^\d]");
            System.Text.StringBuilder tmpVersionSb = new System.Text.StringBuilder();
            bool firstPass = true;
            foreach (var entry in versionElements)
            {
                tmpVersionSb.Append(entry);
                if (firstPass)
                {
                    firstPass = false;
                    tmpVersionSb.Append(".");
                }
            }
            // If parsing fails, fwVersion stays 0, which the obsolete check below treats as
            // unknown rather than old.
            float.TryParse(tmpVersionSb.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float fwVersion);

            // Firmware reading above zero and below 2.2 is rejected, unless the header tag matches
            // the one value exempted here.
            if (dataFileHeader_T.IDtag != 942879043u && fwVersion > 0.0F && fwVersion < 2.2F)
            {
                throw new LDObsoleteFirmwareException("Firmware is obsolete. Unable to translate.");
            }

            // Update record with Dataheader information
            if (dataRec.Record is SlmRecord record)
            {
                // The version is stored both as a float and as text with three decimals, e.g. 2.1
                // becomes "2.100".
                record.FWVersion = fwVersion;
                record.FwVersion = fwVersion.ToString("F3");
                record.FirmwareRev = dataFileHeader_T.version;
                record.SerialNumber = $"{dataFileHeader_T.serialnum:0000000}";
                record.SerialNum = int.Parse(dataFileHeader_T.serialnum);
                record.StartTime = dataFileHeader_T.began;
                record.EndTime = dataFileHeader_T.ended;
                record.RunTime = dataFileHeader_T.runtime;
                record.DataFileName = dataFileHeader_T.longname;
                record.Model = dataFileHeader_T.model;
                record.PurOptions = dataFileHeader_T.options;
                record.MeterType = LDConvert.GetMeterTypeFromModel(dataFileHeader_T.model);
                // Outside the 831C model, props-only parsing does not wait for an EventTriggers
                // block. Marking the trigger properties as already obtained lets the early-exit
                // condition succeed without one.
                if (PropsOnly && !record.Is831C())
                    GotEventTriggerProps = true;

                record.MetaRec.ManifestBlock.Version = record.FirmwareRev;
            }

            // Read blocks of data
            bool contLoop = true;
            // pos always holds the file offset of the header about to be read; the next block's
            // position is computed from it.
            long pos = fs.Position;
            long nextHdrPos = 0;
            long blkStartPos = 0;
            // The marshalled size of BlockHeader_t is the number of bytes one header occupies in
            // the file. It is used to locate each block's data and to step back onto a header.
            int szBlkHeader = Marshal.SizeOf(blockHeader);
            // Non-zero only after a header failed to read. It holds the last good tag until the
            // next good header lets the failure be described.
            BlockTag savBlkTag = 0;

            // Default BlockInfo attributes
            block.lastType = 0;
            block.type = 0;
            block.len = 0;
            block.dataLen = 0;
            block.numRecords = 0;
            block.ver = 0;
            block.start = 0;
            block.dataStart = 0;
            block.boundary = 0;

            // Default AudioBlockInfo attributes
            audioBlockInfo.firstRec = true;
            audioBlockInfo.audioRecord = 0;

            // The loop limit is the larger of the record end and the file length minus the
            // manifest token offset, so blocks up to the manifest area are still reached.
            long endPosOfLastNonManifestBlock = Math.Max(dataRec.EndPos, (fs.Length - Math.Abs(_manifestTokenOffset)));

            bool fftHistoryCountError = false;
            while ((pos < endPosOfLastNonManifestBlock) & contLoop)
            {
                // On success, the stream sits just past the header, at the start of the block's
                // data.
                if (ReadBlockHeader(fs, ref blockHeader, szBlkHeader))
                {
                    block.dataStart = fs.Position;
                    // Block length includes the header, so the data length is len minus the header
                    // size and the block starts one header back from the data.
                    block.start = block.dataStart - szBlkHeader;

                    block.type = (BlockTag)blockHeader.tag;
                    block.len = (int)blockHeader.length;
                    block.dataLen = block.len - szBlkHeader;
                    block.numRecords = (int)blockHeader.records;
                    block.ver = (int)blockHeader.ver;
                    // Clamps the block's end to the record end. For example, start 1000, length
                    // 200 and record end 1150 give a boundary of 1150.
                    block.boundary = ((block.start + block.len) <= dataRec.EndPos ? (block.start + block.len) : dataRec.EndPos);
                    // A block no longer than its header has no payload and is skipped without
                    // dispatching.
                    if (block.len > szBlkHeader)
                    {
                        switch (block.type)
                        {
                            case BlockTag.System:
                                // System, Preferences, Meas_Props, Overall and SessionLog blocks
                                // are processed only the first time. Later copies are skipped and
                                // are also not added to the manifest.
                                if (!GotSysProps)
                                {
                                    ProcessBlockSystem(fs, dataRec, block);
                                    GotSysProps = true;
                                    AddManifestMetaBlock(fs, dataRec, block, true);
                                }
                                break;
                            case BlockTag.Preferences:
                                if (!GotUserProps)
                                {
                                    ProcessBlockPreference(fs, dataRec, block);
                                    GotUserProps = true;
                                    AddManifestMetaBlock(fs, dataRec, block, true);
                                }
                                break;
                            case BlockTag.Meas_Props:
                                if (!GotMeasProps)
                                {
                                    ProcessBlockControls(fs, dataRec, block);
                                    GotMeasProps = true;
                                    AddManifestMetaBlock(fs, dataRec, block, true);
                                }
                                break;
                            case BlockTag.Cal_Props:
                                ProcessBlockCal(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.Overall:
                                if (!GotOverallProps)
                                {
                                    SlmRecord slmRec = (SlmRecord)dataRec.Record;
                                    // Overall data is read in the FFT layout only when the record
                                    // is in FFT mode and the transducer enable value is 1; every
                                    // other case uses the standard overall layout.
                                    if (InstrumentMode.FFT == slmRec.Mode && 1 == slmRec.SysProperties.XducerEnable.data)
                                        ProcessBlockOverallFFT(fs, dataRec, block);
                                    else
                                        ProcessBlockOverall(fs, dataRec, block);
                                    GotOverallProps = true;
                                    AddManifestMetaBlock(fs, dataRec, block, true);
                                }
                                break;
                            case BlockTag.Dose_Props:
                                ProcessBlockDose(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.LnTable:
                                ProcessBlockLnTable(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.SessionLog:
                                if (!GotSessionLog)
                                {
                                    ProcessBlockSession(fs, dataRec, block);
                                    GotSessionLog = true;
                                    AddManifestMetaBlock(fs, dataRec, block, true);
                                }
                                break;
                            case BlockTag.Voice:
                                ProcessBlockVoice(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.Audio:
                                // Marked valid before processing, so the check after the switch
                                // treats it as bad only if ProcessBlockAudio clears the flag.
                                audioBlockInfo.valid = true;
                                try
                                {
                                    ProcessBlockAudio(fs, dataRec, block, ref audioBlockInfo);
                                }
                                catch (Exception e)
                                {
                                    e.ToFullExceptionString();
                                    // For the audio, events, time history, event record and event
                                    // time history blocks, a failing processor does not stop the
                                    // parse. The error is noted on the record, the result becomes
                                    // ParseError, and the block is still added to the manifest.
                                    dataRec.Record.Note += Environment.NewLine + "Error in Processing Audio";
                                    parseResult = ParseResult.ParseError;
                                }
                                audioBlockInfo.audioRecord++;
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.Events:
                                try
                                {
                                    ProcessBlockEvents(fs, dataRec, block);
                                }
                                catch (Exception e)
                                {
                                    e.ToFullExceptionString();
                                    dataRec.Record.Note += Environment.NewLine + "Error in Processing Exceedances";
                                    parseResult = ParseResult.ParseError;
                                }
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.TimeHistory:
                                try
                                {
                                    badTimeHistoryData |= ProcessBlockTimeHistory(fs, dataRec, block);
                                    // Once any time history block is bad, the result stays
                                    // ParseError even if later blocks read cleanly.
                                    parseResult = badTimeHistoryData ? ParseResult.ParseError : parseResult;
                                }
                                catch (Exception e)
                                {
                                    e.ToFullExceptionString();
                                    dataRec.Record.Note += Environment.NewLine + "Error in Processing Time History";
                                    parseResult = ParseResult.ParseError;
                                }
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.Interval:
                            case BlockTag.IntPrintRev4:
                                ProcessBlockIntervals(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.EventRecord:
                                try
                                {
                                    ProcessBlockEventRecord(fs, dataRec, block);
                                }
                                catch (Exception e)
                                {
                                    e.ToFullExceptionString();
                                    dataRec.Record.Note += Environment.NewLine + "Error in Processing Events";
                                    parseResult = ParseResult.ParseError;
                                }
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.EventTimeHist:
                                try
                                {
                                    // blkStartPos is the running total length of the event time
                                    // history blocks seen before this one. It is passed so the
                                    // processor knows its offset within that sequence.
                                    ProcessBlockEventTimeHistory(fs, dataRec, block, blkStartPos);
                                }
                                catch (Exception e)
                                {
                                    e.ToFullExceptionString();
                                    dataRec.Record.Note += Environment.NewLine + "Error in Processing Event Time History";
                                    parseResult = ParseResult.ParseError;
                                }
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                // Advanced after processing so the next event time history block
                                // receives the total of all earlier ones.
                                blkStartPos += block.len;
                                break;
                            case BlockTag.OverloadInfo:
                                ProcessBlockOverload(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.DailyNoise:
                                ProcessBlockDailyNoise(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.GPS:
                                ProcessBlockGPS(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.SpectralLn:
                                ProcessBlockSpectralLn(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.NoiseFloor:
                                ProcessBlockNoiseFloor(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.Weather:
                                ProcessBlockWeather(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.CalHistory:
                                ProcessBlockCalHistory(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.CalCheckHistory:
                                ProcessBlockCalCheckHistory(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.EnvPreampInfo:
                                ProcessBlockEnvPreampInfo(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.EnvPreampData:
                                ProcessBlockEnvPreampData(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.RaT2:
                                ProcessBlockRaT2(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.RaRT60:
                                ProcessBlockRaRt60Record(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.RaABTSLeq:
                                ProcessBlockRaAbtsLevel(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.Fft_OverallData:
                                ProcessBlockFftOverallSpectraData(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.Fft_OverallTrigData:
                                ProcessBlockFftOverallTriggerData(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.Fft_MeasurementHistory:
                                // A false return only sets a flag; the note about excess FFT
                                // histories is added after the loop.
                                if (!ProcessBlockFftMeasurementHistoryData(fs, dataRec, block))
                                    fftHistoryCountError = true;
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.SystemMetrics:
                                ProcessBlockSystemMetricsData(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.EventTriggers:
                                ProcessBlockEventTriggers(fs, dataRec, block);
                                // Receiving this block satisfies the trigger-property part of both
                                // early-exit conditions.
                                GotEventTriggerProps = true;
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.PTBInfo:
                                ProcessBlockPTBInfo(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            case BlockTag.MetaNote:
                            case BlockTag.MetaImage:
                            case BlockTag.DoseData:
                            case BlockTag.MetaAudio:
                            case BlockTag.MetaVideo:
                            case BlockTag.MetaGeneric:
                                ProcessMetaBlock(fs, dataRec, block);
                                AddManifestMetaBlock(fs, dataRec, block, true);
                                break;
                            // Unknown tags are skipped. The positioning code below still moves to
                            // the next block using the header's length.
                            default:
                                break;
                        }

                        // An audio block left invalid is not trusted for its length. The stream is
                        // rescanned for the next valid header instead, and block.lastType is left
                        // unchanged because continue skips the update at the end of the loop.
                        if ((block.type == BlockTag.Audio) && !audioBlockInfo.valid)
                        {
                            if (FindNextValidBlockHeader(fs, ref blockHeader, block.lastType, endPosOfLastNonManifestBlock, out long newHdrPos))
                                fs.Seek((newHdrPos - szBlkHeader) - newHdrPos, SeekOrigin.Current);
                            pos = fs.Position;
                            continue;
                        }
                        else
                        {
                            // The next header sits block.len bytes after this one. For example, a
                            // header at 500 with length 64 puts the next at 564. The seek is done
                            // only when the processor left the stream elsewhere.
                            nextHdrPos = pos + block.len;
                            if (nextHdrPos != fs.Position)
                                fs.Seek(nextHdrPos, SeekOrigin.Begin);
                            pos = fs.Position;
                        }
                    }
                    else
                    {
                        // Header Length is too small!
                        pos = fs.Position;
                    }

                    // Build the expected block order once the essential property blocks have been read
                    if (!gotFirstValidBlkOrder && GotMeasProps && GotSysProps && GotUserProps)
                    {
                        // Needs the system, preference and measurement properties, because
                        // InitializeTagOrderDictionary receives the record together with the file
                        // header.
                        InitializeTagOrderDictionary(tagOrderDict, dataRec.Record, dataFileHeader_T);
                        gotFirstValidBlkOrder = true;
                    }

                    // If previous block was "bad", then this should be new location of block
                    if (savBlkTag != 0)
                    {
                        errMsg = AnalyzeBlockHeaderFailure(tagOrderDict, savBlkTag, errMsg, block.type);

                        LogFileStd.WriteLog($"Error occurred while translating {fs.Name}{Environment.NewLine}{errMsg}");
                        savBlkTag = 0;
                    }
                    block.lastType = block.type;
                }
                else
                {
                    // Remembers the last good tag so the failure can be described once the scan
                    // finds another header.
                    savBlkTag = block.lastType;
                    if (FindNextValidBlockHeader(fs, ref blockHeader, block.lastType, endPosOfLastNonManifestBlock, out long newHdrPos))
                    {
                        // As above, steps back by one header size so the main loop rereads the
                        // header the scan found.
                        fs.Seek((newHdrPos - szBlkHeader) - newHdrPos, SeekOrigin.Current);
                        pos = fs.Position;
                    }
                    else if (BlockTag.Audio == block.lastType || BlockTag.Voice == block.lastType)
                    {
                        pos = fs.Position;
                    }
                    else
                    {
                        // Any other unsuccessful scan ends parsing. The result becomes ParseError
                        // only if a message was produced; a DoseData tag clears it.
                        contLoop = false;
                        errMsg = AnalyzeBlockHeaderFailure(tagOrderDict, savBlkTag, errMsg);

                        parseResult = !string.IsNullOrEmpty(errMsg) ? ParseResult.ParseError : parseResult;
                    }
                }

                // If we're just looking for translator props, we can terminate the parsing
                if (PropsOnly && GotMeasProps && GotUserProps && GotSysProps && GotEventTriggerProps)
                    contLoop = false;

                // If we're just looking for overall props, we can terminate the parsing
                if (overallOnly && GotMeasProps && GotUserProps && GotSysProps && GotEventTriggerProps && GotOverallProps)
                    contLoop = false;
            }

            // Finally process deferred FFT count tracking
            if (fftHistoryCountError && _excessFftHistories > 0)
                dataRec.Record.Note += Environment.NewLine + $"{string.Format(Resources.GIDS_TOO_MANY_FFT_HISTORIES, _excessFftHistories + 500)}";

            switch (parseResult)
            {
                // A parse error becomes critical when any of the user, system or overall
                // properties or the session log is missing. The count checks then add more detail
                // to the message.
                case ParseResult.ParseError:
                    /*
                     * Escalate to a critical error when the user preferences,
                     * system properties, overall properties or session log
                     * could not be read:
                     */
                    if (!GotUserProps || !GotSysProps || !GotOverallProps || !GotSessionLog)
                        parseResult = ParseResult.CriticalError;

                    string tmpMsg = CheckOtherParseErrorConditions(dataRec.Record, dataFileHeader_T, badTimeHistoryData);

                    errMsg += tmpMsg;
                    break;
                case ParseResult.NoResult:
                    // No block changed the result, so the parse counts as successful.
                    parseResult = ParseResult.Success;
                    break;

                case ParseResult.Success:
                case ParseResult.BadFileHeader:
                default:
                    break;
            }

            return (parseResult, errMsg);
        }
        /// <summary>
        /// Scans from the current position for a header that ReadBlockHeader accepts in the context
        /// of lastTag. Each attempt first seeks back header size minus one bytes, so after a failed
        /// read of sz bytes the next try starts one byte later than the last. It returns true with
        /// the stream positioned just past the found header, and currPos is set to that position.
        /// It returns false once the position reaches endPos.
        /// </summary>
        private bool FindNextValidBlockHeader(FileStream fs, ref BlockHeader_t bh, BlockTag lastTag, long endPos, out long currPos)
        {
            bool validHdr = false;
            int sz = Marshal.SizeOf(bh);
            currPos = fs.Position;

            while (currPos < endPos && !validHdr)
            {
                fs.Seek(1 - sz, SeekOrigin.Current);
                validHdr = ReadBlockHeader(fs, ref bh, sz, lastTag);
                currPos = fs.Position;
            }
            return validHdr;
        }
        /// <summary>
        /// Builds a message from the expected tag order describing which sections may have lost
        /// data around a bad header. prevHdr is the last good tag. When nextHdr is 0, or stands for
        /// the end of the order, the function works out the neighbour itself. Messages already
        /// produced are skipped through AppendIfUnique. Any exception replaces the message with the
        /// exception text, and a generic log line is always written.
        /// </summary>
        private string AnalyzeBlockHeaderFailure(Dictionary<BlockTag, Tuple<int, string>> dict, BlockTag prevHdr, string msg, BlockTag nextHdr = 0)
        {
            string tmpMsg = string.Empty;
            try
            {
                // A failure right after DoseData is accepted as a normal case: the message is
                // cleared, so the caller records no error.
                if (prevHdr != BlockTag.DoseData)
                {
                    // The general heading is added only to an empty message, so it appears once at
                    // the front.
                    if (string.Empty == msg)
                        msg = "The downloaded file contained one or more bad blocks of data.";
                    if (dict.ContainsKey(prevHdr))
                    {
                        // When no next tag is given and prevHdr holds the highest order (equal to
                        // the dictionary count), both tags are treated as the same section.
                        // Otherwise nextHdr becomes the tag one order above prevHdr, even if a
                        // caller supplied one, and FirstOrDefault gives 0 when no such tag exists.
                        if (nextHdr == 0 && dict[prevHdr].Item1 == dict.Count)
                            nextHdr = prevHdr;
                        else
                            nextHdr = dict.FirstOrDefault(x => x.Value.Item1 == dict[prevHdr].Item1 + 1).Key;

                        if (nextHdr == 0)
                        {
                            // When the previous section is the session log and the next is voice
                            // or audio, the message points to the Session Log tab. Otherwise it
                            // names the previous section.
                            if (dict[prevHdr].Item2 == dict[BlockTag.SessionLog].Item2 &&
                                (dict[nextHdr].Item2 == dict[BlockTag.Voice].Item2 ||
                                 dict[nextHdr].Item2 == dict[BlockTag.Audio].Item2))
                            {
                                tmpMsg = Environment.NewLine + string.Format("There may be missing {0} data in the Session Log tab.", dict[nextHdr].Item2);
                                msg = AppendIfUnique(msg, tmpMsg);
                            }
                            else
                            {
                                tmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} section.", dict[prevHdr].Item2);
                                msg = AppendIfUnique(msg, tmpMsg);
                            }
                        }
                        else if (prevHdr == nextHdr)
                        {
                            tmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} section.", dict[prevHdr].Item2);
                            msg = AppendIfUnique(msg, tmpMsg);
                        }
                        else
                        {
                            int order1 = dict[prevHdr].Item1;
                            int order2 = dict[nextHdr].Item1;

                            // Adjacent orders (for example 4 and 5) name both sections.
                            if ((order2 - order1) == 1)
                            {
                                // cool, we're just skipping 1 section...
                                tmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} or {1} sections.", dict[prevHdr].Item2, dict[nextHdr].Item2);
                                msg = AppendIfUnique(msg, tmpMsg);
                            }
                            else
                            {
                                tmpMsg = Environment.NewLine + "There may be missing data in the ";
                                // Otherwise, every section with an order strictly between the two
                                // is listed. For orders 3 and 6, the sections at 4 and 5 are
                                // appended with trailing separators, which are trimmed off below.
                                for (int i = order1 + 1; i < order2; tmpMsg += string.Format("{0}, ", dict[dict.FirstOrDefault(x => x.Value.Item1 == i).Key].Item2), i++) ;
                                tmpMsg = tmpMsg.TrimEnd(new char[] { ',', ' ' });
                                tmpMsg += " sections.";
                                msg = AppendIfUnique(msg, tmpMsg);
                            }
                        }
                    }
                    else
                    {
                        // Happens when the order dictionary has not been built yet or lacks this
                        // tag; the message then keeps only the heading.
                        LogFileStd.WriteLog($"SlmTranslator.cs: AnalyzeBlockHeaderFailure(): Missing BlockTag in TagOrderDictionary: BlockTag = '{prevHdr}'");
                    }
                }
                else  // Handle scenario where prevHdr == BlockTag.DoseData tag as a valid possibility
                {
                    msg = string.Empty;
                }
            }
            catch (Exception e)
            { msg = e.ToFullExceptionString(); }

            LogFileStd.WriteLog($"Issue with Block Headers occurred while translating");
            return msg;
        }
        /// <summary>
        /// Appends tmpMsg only if an equal text, ignoring case, is not already in
        /// blkHdrFailureMsgList. The list is an instance field and is not cleared here, so a
        /// message reported earlier is not repeated.
        /// </summary>
        private string AppendIfUnique(string msg, string tmpMsg)
        {
            if (!blkHdrFailureMsgList.Exists(x => string.Equals(x, tmpMsg, StringComparison.OrdinalIgnoreCase)))
            {
                blkHdrFailureMsgList.Add(tmpMsg);
                msg += tmpMsg;
            }
            return msg;
        }
        /// <summary>
        /// Compares the record counts stored in the file header with what parsing collected: voice
        /// and audio session log entries, time history records, events and intervals. It adds one
        /// resource message per mismatch, plus one if bad time history data was seen. It returns an
        /// empty string for records that are not SlmRecord.
        /// </summary>
        private string CheckOtherParseErrorConditions(ILDRecord record, DataFileHeader_t dfh, bool badTimeHistoryData)
        {
            string errMsg = string.Empty;
            string newline = Environment.NewLine;

            if (record is SlmRecord slmRecord)
            {
                if (dfh.numvoice != slmRecord.SessionLog.VoiceData.Count)
                    errMsg += newline + Resources.GIDS_voiceRecordsMayBeMissing;

                if (dfh.numaudio != slmRecord.SessionLog.AudioData.Count)
                    errMsg += newline + Resources.GIDS_audioRecordsMayBeMissing;

                if (dfh.numtimehist != slmRecord.THMngr.NumTHRecords)
                    errMsg += newline + Resources.GIDS_timeHistoriesMayBeMissing;

                if (dfh.numexcd != slmRecord.Events.Count)
                    errMsg += newline + Resources.GIDS_eventsMayBeMissing;

                if (dfh.nummsmt != slmRecord.Intervals.Count)
                    errMsg += newline + Resources.GIDS_measurementsMayBeMissing;

                if (badTimeHistoryData)
                    errMsg += newline + Resources.GIDS_corrupTimeHistoryDetected;
            }

            return errMsg;
        }
        #endregion
    }
}
