/*
 * Decodes single data blocks of a sound level meter file into an SlmRecord. Each block handler
 * receives the stream positioned at the block payload, plus a BlockInfo whose dataLen, numRecords
 * and ver describe that payload. A handler does nothing when the record is not an SlmRecord.
 * Several handlers read at most a fixed structure size and then seek over the rest of dataLen, so
 * the caller can continue at the next block. ProcessBlockAudio carries an AudioBlockInfo across
 * calls to lock the audio format at the first block. The obsolete helpers at the end spread raw
 * level structures into an slm2 detector layout based on the meter's weighting and detector
 * settings.
 */
namespace BrireTo.SDK.TelvoTec
{
   using System;
   using System.IO;
   using System.Linq;
   using System.Runtime.InteropServices;
   using System.Text;

   using BrireTo.SDK.LorvaDex.Core;
   using BrireTo.SDK.LorvaDex.Legacy;
   using BrireTo.SDK.LorvaDex.Utilities;

   using BrireTo.SDK.TelvoTec.Base;
   using BrireTo.SDK.TelvoTec.Interface;

   public partial class SlmTranslator : TranslatorBase
   {
      #region private functions

      /// <summary>
      /// Fills the Ln statistics table of the record, then derives the overall Ln values from it.
      /// </summary>
      private void ProcessBlockLnTable(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
      {
         if (dataRec.Record is SlmRecord slm)
         {
            // Reads no more than the full table (NumStatBins ints), even when the block is longer;
            // a shorter block limits the read to dataLen.
            var tableBytes = Math.Min(IntSize * SlmConstants.NumStatBins, bi.dataLen);

            var lnTable = new byte[tableBytes];
            fs.Read(lnTable, count: tableBytes, offset: 0);
            if (bi.dataLen > tableBytes)
            {
               // Skips any bytes past the table so the stream ends at the end of the block.
               fs.Seek(offset: bi.dataLen - tableBytes, SeekOrigin.Current);
            }

            var v1 = slm.LnInfo;
            // The first int of the buffer serves as the sample count. For that reason bin 0 of the
            // table is forced to 0 rather than read, and the loop starts at index 1.
            v1.samples = BitConverter.ToInt32(value: lnTable, 0);
            v1.lnTable[0] = 0;
            for (var i = 1; i < SlmConstants.NumStatBins; ++i)
            {
               v1.lnTable[i] = BitConverter.ToInt32(value: lnTable, i * IntSize);
            }
            // baseDB is set to 0 and status to 1 here, so the table counts as loaded without an
            // offset.
            v1.baseDB = 0;
            v1.status = 1;
            // The modified copy is assigned back to LnInfo before GetLn is called, so the six
            // overall values below are computed from the new table.
            slm.LnInfo = v1;

            slm.OverallLns[0] = slm.GetLn(what: 0);
            slm.OverallLns[1] = slm.GetLn(what: 1);
            slm.OverallLns[2] = slm.GetLn(what: 2);
            slm.OverallLns[3] = slm.GetLn(what: 3);
            slm.OverallLns[4] = slm.GetLn(what: 4);
            slm.OverallLns[5] = slm.GetLn(what: 5);
         }
      }

      /// <summary>
      /// Appends every fixed-size session log entry of the block to slm.SessionLog as a run record.
      /// </summary>
      private void ProcessBlockSession(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
      {
         if (!(dataRec.Record is SlmRecord slm))
         {
            return;
         }

         SessionLog_t log = new SessionLog_t();
         Int32 sizeStruct = Marshal.SizeOf(log);

         // When the block has no records, or has fewer bytes than records (which would give a
         // record size of 0), the whole payload is skipped and nothing is added.
         if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords)
         {
            if (bi.dataLen > 0)
            {
               fs.Seek(offset: bi.dataLen, SeekOrigin.Current);
            }
            return;
         }

         // Record size is derived from the block rather than from the struct. For example, dataLen
         // 100 and numRecords 3 give recordSize 33 and max 3, so 99 bytes are consumed.
         Int32 recordSize = bi.dataLen / bi.numRecords;
         // Reads no more than SessionLog_t's marshalled size per record; any larger on-disk record
         // has its tail skipped below.
         Int32 readSize = Math.Min(val1: sizeStruct, recordSize);

         var logBytes = new byte[readSize];

         Int32 max = bi.dataLen / recordSize;
         for (var i = 0; i < max; ++i)
         {
            fs.Read(logBytes, count: readSize, offset: 0);
            log = LDConvert.ByteArrayToStruct<SessionLog_t>(data: logBytes, offset: 0);
            // Before version 3 the calibration level was kept only in count as a scaled integer.
            // It is rebuilt here: for Calibrate, count 940 gives 94.0; for CalibrateElec, count
            // 9400 gives 94.0.
            if (bi.ver < 3)
            {
               // The action cause is the low byte of flags.
               switch ((ActionCause)(UInt16)(log.flags & 0xFF))
               {
                  case ActionCause.Calibrate:
                     log.data.cal_level = log.count / 10f;
                     break;
                  case ActionCause.CalibrateElec:
                     log.data.cal_level = log.count / 100f;
                     break;
               }
            }

            if (recordSize > readSize)
            {
               fs.Seek(offset: recordSize - readSize, SeekOrigin.Current);
            }

            slm.SessionLog.AddRunRecord(log);
         }
      }

      /// <summary>
      /// Builds a mono 16-bit WAV sound record over the voice samples of the block and adds it to
      /// VoiceData.
      /// </summary>
      private void ProcessBlockVoice(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
      {
         if (dataRec.Record is SlmRecord slm)
         {
            // 44 bytes are RIFF header
            // 2 bytes per data point (16 bit)
            var dataSize = WaveAudio.HeaderSize + 2 * bi.numRecords;

            // The stream is not read ahead up front; samples are served later through the
            // SubStream below.
            var br = new BinaryReader(fs);

            // When the block is longer than a RIFF header plus the samples, the leading excess is
            // skipped, so that only the last dataSize bytes are used.
            if (dataSize < bi.dataLen)
            {
               fs.Seek(offset: bi.dataLen - dataSize, SeekOrigin.Current);
            }

            // The first record of the voice data block is the sample rate
            // per second.
            var sampleRate = br.ReadInt16();

            // DataOffset is the stream position right after the 16-bit sample rate, which is where
            // the substream below begins. DataSize excludes the header: for 1000 records it is
            // 2000 bytes.
            var soundRecord = new SoundRecord
            {
               SampleRate = sampleRate,
               Channels = 1,
               DataOffset = fs.Position,
               DataSize = dataSize - WaveAudio.HeaderSize,
               Gain = 5.0f,
               Id = -1,
               NumBitsPerSample = 16,
               NumSamples = bi.numRecords,
               PreRecord = 0,
               Format = AudioFormat.WAV16,
               Type = 9
            };

            // The playable stream pairs a header generated from the record fields with the raw
            // sample bytes taken directly from the file.
            var dataStream = new ConcatenatedStream();

            // add header
            dataStream.Add(WaveAudio.CreateHeader(sampleRate: soundRecord.SampleRate, numChannels: soundRecord.Channels,  numBitsPerSample: soundRecord.NumBitsPerSample, dataSize: soundRecord.DataSize));

            // add subclip to file
            dataStream.Add(new SubStream(fs, offset: fs.Position, length: dataSize - WaveAudio.HeaderSize));

            soundRecord.DataStream = dataStream;
            slm.SessionLog.VoiceData.Add(soundRecord);
         }
      }

      /// <summary>
      /// Adds one audio clip to AudioData, detected as OGG, RIFF/WAV or raw samples from its first
      /// four bytes. abi is shared across the blocks of a file: the first block fixes abi.format
      /// and abi.token, and a later block with a conflicting format sets abi.valid to false and
      /// returns without adding anything.
      /// </summary>
      public static void
         ProcessBlockAudio(Stream fs, IDataRecordInfo dataRec, BlockInfo bi, ref AudioBlockInfo abi)
      {
         if (dataRec.Record is SlmRecord slm)
         {
            // The stream must be seekable because the format token is peeked, and because
            // substreams later address absolute offsets.
            if (!fs.CanRead || !fs.CanSeek)
            {
               throw new ArgumentException("The stream must be readable and seekable.", paramName: nameof(fs));
            }

            var soundRecord = new SoundRecord();
            var br = new BinaryReader(fs);

            // tmp is the block start. Substreams and DataOffset are measured from it.
            var tmp = fs.Position;

            var token = br.ReadBytes(4);
            // Seeks back over the four peeked bytes so each format path reads its data from the
            // block start.
            _ = fs.Seek(-4, SeekOrigin.Current);
            // The token is compared in lower case, so "OggS" and "RIFF" match "oggs" and "riff".
            var audioType = Encoding.ASCII.GetString(bytes: token).ToLower();
            if ("oggs" == audioType)
            {
               if (abi.firstRec)
               {
                  abi.firstRec = false;
                  abi.format = AudioFormat.OGG;
                  abi.token = audioType;
               }

               // A format that was set without a token (the raw path leaves an empty token) is
               // switched to OGG instead of failing.
               if (AudioFormat.OGG != abi.format && string.IsNullOrEmpty(value: abi.token))
               {
                  // not inited and format does not match
                  abi.format = AudioFormat.OGG;
                  abi.token = audioType;
               }

               // Fails when the locked format is another one with a different token. For example,
               // WAV16 locked with "riff" makes an "oggs" block invalid.
               if (AudioFormat.OGG != abi.format && audioType != abi.token)
               {
                  abi.valid = false;
                  return;
               }

               soundRecord.Format = AudioFormat.OGG;
               // The OGG data is not parsed. The position moves past the whole block, and the clip
               // covers all dataLen bytes from tmp, including the "OggS" bytes.
               fs.Position = fs.Position + bi.dataLen;

               soundRecord.DataStream = new SubStream(innerStream: fs, offset: tmp, length: bi.dataLen);
            }
            // // -------------------------------------- WAV
            else
            {
               // Both the RIFF path and the raw path produce WAV16 records.
               soundRecord.Format = AudioFormat.WAV16;
               if ("riff" == audioType)
               {
                  if (abi.firstRec)
                  {
                     abi.firstRec = false;
                     abi.format = AudioFormat.WAV16;
                     abi.token = audioType;
                  }

                  if (AudioFormat.WAV16 != abi.format && string.IsNullOrEmpty(value: abi.token))
                  {
                     // not inited and format does not match
                     abi.format = AudioFormat.WAV16;
                     abi.token = audioType;
                  }

                  if (AudioFormat.WAV16 != abi.format && audioType != abi.token)
                  {
                     abi.valid = false;
                     return;
                  }

                  // ReadHeader consumes the RIFF header and returns the audio format and the byte
                  // length of the data.
                  WaveAudio.ReadHeader(reader: br, downSampleRate: out var sampleRate, out var numChannels, out var numBitsPerSample, out var datLen);

                  // Calculate NumSamples
                  soundRecord.NumSamples = datLen / numBitsPerSample * 8;
                  soundRecord.Type = 11;
                  soundRecord.SampleRate = sampleRate;
                  soundRecord.NumBitsPerSample = numBitsPerSample;
                  soundRecord.Channels = numChannels;

                  soundRecord.DataSize = datLen;

                  soundRecord.Id = 0;
                  soundRecord.Gain = 1f;

                  // Set the seek to take into account the wav header.
                  _ = fs.Seek(offset: tmp + datLen + WaveAudio.HeaderSize, SeekOrigin.Begin);

                  soundRecord.DataStream = new SubStream(innerStream: fs, offset: tmp, length: datLen + WaveAudio.HeaderSize);
               }
               // // -------------------------------------- RAW
               else
               {
                  // A raw first block locks WAV16 with an empty token. That lets a later OGG or
                  // RIFF block adopt its own format through the empty-token rule above.
                  if (abi.firstRec)
                  {
                     abi.firstRec = false;
                     abi.format = AudioFormat.WAV16;
                     abi.token = string.Empty;
                  }

                  // Raw data is refused only when a different format was locked with a real token.
                  if (AudioFormat.WAV16 != abi.format && !string.IsNullOrEmpty(value: abi.token))
                  {
                     abi.valid = false;
                     return;
                  }

                  // Five Int32 fields (20 bytes) come before the raw samples: pre-record count,
                  // sample count, type, sample rate and gain.
                  soundRecord.PreRecord = br.ReadInt32();
                  soundRecord.NumSamples = br.ReadInt32();
                  soundRecord.Type = br.ReadInt32();
                  soundRecord.SampleRate = br.ReadInt32();
                  soundRecord.Gain = br.ReadInt32();

                  // If we didn't get a good read
                  if (soundRecord.PreRecord < 0 || soundRecord.NumSamples < 0 || soundRecord.Type < 0 || soundRecord.SampleRate < 0 || soundRecord.Gain < 0)
                  {
                     var recordLength = 20;
                     tmp = fs.Position;
                     // The position terms cancel, giving -20, so the stream returns to the block
                     // start before the block is marked invalid.
                     var advanceBackByInBytes = tmp - recordLength - tmp;
                     _ = fs.Seek(advanceBackByInBytes, SeekOrigin.Current);
                     abi.valid = false;
                     return;
                  }

                  // Samples are 16-bit, so each count is doubled to get bytes. PreRecord 100 and
                  // NumSamples 1000 give 200 + 2000 = 2200 bytes of DataSize.
                  var preLength = 2 * soundRecord.PreRecord;

                  var contentLength = 2 * soundRecord.NumSamples; // includes 44 (for 22 samples) WAV header still in file // assumes voice data is all compressed for now
                  var samplesStreamLength = preLength + contentLength;
                  soundRecord.DataSize = samplesStreamLength;

                  var dataEnd = samplesStreamLength + WaveAudio.HeaderSize;

                  // If the payload is longer than header plus samples, the excess in front is
                  // skipped.
                  if (dataEnd < bi.dataLen)
                  {
                     fs.Seek(offset: bi.dataLen - dataEnd, SeekOrigin.Current);
                  }

                  var concatStream = new ConcatenatedStream();

                  concatStream.Add(
                     WaveAudio.CreateHeader(sampleRate: soundRecord.SampleRate, numChannels: soundRecord.Channels,  numBitsPerSample: soundRecord.NumBitsPerSample, dataSize: soundRecord.DataSize));

                  // The pre-record samples come first, followed by the recorded samples

                  concatStream.Add(new SubStream(innerStream: fs, offset: fs.Position + contentLength, length: preLength)); // PreRecord samples
                  // In the file the recorded samples come first and the pre-record samples follow
                  // them. The concatenation reverses that order, and the stream position is not
                  // moved past them here.
                  concatStream.Add(new SubStream(innerStream: fs, offset: fs.Position, length: contentLength));

                  soundRecord.DataStream = concatStream;
               }

               // DataOffset is set only on the RIFF and raw paths. OGG records keep the default of
               // SoundRecord.
               soundRecord.DataOffset = tmp;
            }

            slm.SessionLog.AudioData.Add(soundRecord);
         }
      }

      /// <summary>
      /// Reads the event counter array and copies the first five counters into the trigger and peak
      /// count and duration fields of the record.
      /// </summary>
      private void ProcessBlockEvents(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
      {
         if (!(dataRec.Record is SlmRecord slm))
         {
            return;
         }
         var counter = new EventCounter_t[SlmConstants.NumEventCounters];
         Int32 recordSize = Marshal.SizeOf(counter[0]);
         // The read is limited to the counter array size; a longer block has its remainder
         // skipped.
         Int32 maxCounterBytes = Math.Min(recordSize * SlmConstants.NumEventCounters, bi.dataLen);

         var onCounterBytes = new byte[maxCounterBytes];
         fs.Read(onCounterBytes,  count: maxCounterBytes, offset: 0);
         if (bi.dataLen > maxCounterBytes)
         {
            fs.Seek(offset: bi.dataLen - maxCounterBytes, SeekOrigin.Current);
         }

         for (var i = 0; i < SlmConstants.NumEventCounters; ++i)
         {
            // Each counter is decoded at its fixed offset i * recordSize within the buffer.
            counter[i] = LDConvert.ByteArrayToStruct<EventCounter_t>(data: onCounterBytes, offset: i * recordSize);
         }

         // Fixed slot mapping: slots 0 and 1 are triggers 1 and 2, slots 2 to 4 are peaks 1 to 3.
         slm.Trig1Count = counter[0].count;
         slm.Trig1Duration = counter[0].elapsed_time;
         slm.Trig2Count = counter[1].count;
         slm.Trig2Duration = counter[1].elapsed_time;
         slm.Peak1Count = counter[2].count;
         slm.Peak1Duration = counter[2].elapsed_time;
         slm.Peak2Count = counter[3].count;
         slm.Peak2Duration = counter[3].elapsed_time;
         slm.Peak3Count = counter[4].count;
         slm.Peak3Duration = counter[4].elapsed_time;
      }

      /// <summary>
      /// Reads a <c>TimeHistory</c> data block.
      /// </summary>
      /// <returns><c>true</c> if invalid level values were found; otherwise <c>false</c>.</returns>
      private bool
         ProcessBlockTimeHistory(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
      {
         var returnVal = false;
         if (!(dataRec.Record is SlmRecord slm))
         {
            return returnVal;
         }

         // numVals counts every float in one record: the plain values, plus one FullOctaveBins
         // band set per 1/1-octave item, plus one ThirdOctaveBins band set per 1/3-octave item.
         int numVals = slm.THMngr.NumFloatVals +
                         slm.THMngr.NumOba11Vals * SlmConstants.FullOctaveBins
                       + slm.THMngr.NumOba13Vals * SlmConstants.ThirdOctaveBins;

         if (numVals > 0)
         {
            // The first value is carried by TimeHistory_t.level, so only numVals - 1 floats follow
            // the struct.
            var sizeLevel = numVals - 1;
            sizeLevel *= FloatSize;

            var tH = new TimeHistory_t();
            var sizeTimeHistStruct = Marshal.SizeOf(tH);

            var readTimeHistStruct = Math.Min(val1: sizeTimeHistStruct, bi.dataLen);
            var thRecordStruct = new byte[readTimeHistStruct];

            // Every record, whether data or event, has the same on-disk length. For example, if
            // the struct were 24 bytes and numVals were 4 (12 trailing bytes), a 3600-byte block
            // would hold 100 records.
            var numTHRecords = bi.dataLen / (sizeTimeHistStruct + sizeLevel);

            Int32 lenUntilNextHistStart = sizeLevel;

            slm.THMngr.NumTHRecords = numTHRecords;
            slm.THMngr.RecLen = sizeTimeHistStruct;
            slm.THMngr.THStructVer = bi.ver;
            // THDataOffset and RecLen are captured before reading, so the manager can find the raw
            // records in the file later.
            slm.THMngr.THDataOffset = fs.Position;

            // Only a 32-bit process with _limitFor32Bit set is capped at MaxExcelRows. Excess
            // records are skipped after the loop.
            var maxTHRecords = Environment.Is64BitProcess || !_limitFor32Bit ? numTHRecords : LDConstants.MaxExcelRows;
            long prevActionTimestamp = 0;

            // The metric index and order lists are rebuilt from the first data record of this
            // block.
            slm.TimeHistOptions.MetricsOrderMapping.Clear();
            slm.TimeHistOptions.MetricsArrayIndexes.Clear();
            var isFirstRecord = true;

            // Process each time history record
            for (var h = 0; h < numTHRecords && h < maxTHRecords; ++h)
            {
               var thRec = new TimeHistoryRecord();

               // Read next time history record
               fs.Read(thRecordStruct, count: readTimeHistStruct, offset: 0);

               tH = LDConvert.ByteArrayToStruct<TimeHistory_t>(data: thRecordStruct, offset: 0);
               thRec.Flag = tH.flag;
               thRec.TimeStamp = (long) tH.timestamp;

               // Test for upper bit 31 in flag to determine if this is
               // an Event Start or Event Stop.
               if (0 != (tH.flag & 0x80000000))
               {
                  // this is an event record, not a history record
                  // it never refers to any time history record 
                  thRec.Action = tH.action;
                  thRec.RecordNum = tH.record; // this is the action that caused the event to happen (and the current time history record)

                  // skip over data
                  fs.Seek(offset: lenUntilNextHistStart, SeekOrigin.Current);

                  // use previous last timestamp for STARTS
                  if (0 != (2 & (UInt16) thRec.Action)) // start
                  {
                     // The timestamp for an event start represents the time where
                     // the event started.  The way this is currently calculated,
                     // there is no reporting of the recording duration at that
                     // particular event.  The controls will show the start time
                     // for the event, but did not properly show the duration from 
                     // start to event time.
                     prevActionTimestamp = thRec.TimeStamp;
                  }
                  else if (0 != (1 & (UInt16) thRec.Action))
                  {
                     // STOPS use current timestamp
                     // as of 5/10/2018, the timestamp of the event stop is not 
                     // incremented to follow the same format as restart timestamps
                     // for actions.
                     if (prevActionTimestamp >= thRec.TimeStamp)
                     {
                        // A stop must sort after the preceding start or data record. For example,
                        // a start at 500 followed by a stop at 500 gives the stop 501.
                        thRec.TimeStamp = prevActionTimestamp + 1;
                     }
                  }
               }
               else
               {
                  // A data record also updates the reference timestamp, so a stop that follows it
                  // is ordered after it.
                  prevActionTimestamp = thRec.TimeStamp;
                  thRec.AllocArrays(numVals: slm.THMngr.NumFloatVals, num11: slm.THMngr.NumOba11Vals, num13: slm.THMngr.NumOba13Vals);

                  // optional
                  thRec.Duration = tH.duration;

                  // regardless of FullAndThird, allow user to pick order
                  thRec.RecordNum = h;

                  // The metrics are decoded in selection order. The floats read for all metrics
                  // must add up to sizeLevel, because data records have no seek to realign the
                  // stream.
                  var upperMetricIndex = slm.THMngr.NumTimeHistoryItems();

                  var curFullOctIndex = 0;
                  var curThirdOctIndex = 0;
                  var curFloatIndex = 0;
                  var actualIndex = 0;
                  var levelLinear = LDConstants.InvalidVal;
                  var levelBytes = new byte[FloatSize];

                  // Get the mapping order of the metrics.
                  for (var mi = 0; mi < upperMetricIndex; ++mi)
                  {
                     if (isFirstRecord)
                     {
                        // Selections are 1-based, hence mi + 1. The index and order lists are
                        // filled only while the first data record is processed, and later records
                        // reuse them.
                        actualIndex = TimeHistoryOptions.GetSelectionIndex(slmRec: slm, i: mi + 1);
                        slm.TimeHistOptions.MetricsArrayIndexes.Add(item: actualIndex);
                        slm.TimeHistOptions.MetricsOrderMapping.Add(item: TimeHistoryOptions.GetOrder(index: actualIndex));
                     }

                     var timeHistoryType = TimeHistoryOptions.GetTHOptionType(index: slm.TimeHistOptions.MetricsArrayIndexes[index: mi]);

                     switch (timeHistoryType)
                     {
                        case THOptionType.Main:
                        case THOptionType.Extended:
                           // levels are decibels
                           // floats
                           if (mi == 0)
                           {
                              // The very first metric takes its value from the struct's level
                              // field; every later value is read as a separate 4-byte float.
                              levelLinear = tH.level;
                           }
                           else
                           {
                              fs.Read(buffer: levelBytes, count: FloatSize, offset: 0);
                              levelLinear = BitConverter.ToSingle(value: levelBytes, startIndex: 0);
                           }
                           // Main and Extended levels are converted to decibels before they are
                           // stored.
                           thRec.THFloatVals[curFloatIndex++] = SlmConvert.ToDecibels(leq: levelLinear, peaklike: true);
                           break;

                        case THOptionType.FullOctave:

                           // levels are decibels  
                           for (var j = 0; j < SlmConstants.FullOctaveBins; ++j)
                           {
                              // first value was already read as tH.level
                              if (mi == 0 && j == 0)
                              {
                                 levelLinear = tH.level;
                              }
                              else
                              {
                                 fs.Read(buffer: levelBytes, count: FloatSize, offset: 0);
                                 levelLinear = BitConverter.ToSingle(value: levelBytes, startIndex: 0);
                              }

                              thRec.THFullOctaveOba[curFullOctIndex, j] = SlmConvert.ToDecibels(leq: levelLinear, peaklike: true);
                           }

                           ++curFullOctIndex;
                           break;
                        case THOptionType.ThirdOctave:
                           // levels are decibels  
                           for (var j = 0; j < SlmConstants.ThirdOctaveBins; ++j)
                           {
                              if (mi == 0 && j == 0)
                              {
                                 levelLinear = tH.level;
                              }
                              else
                              {
                                 fs.Read(buffer: levelBytes, count: FloatSize, offset: 0);
                                 levelLinear = BitConverter.ToSingle(value: levelBytes, startIndex: 0);
                              }
                              thRec.THThirdOctaveOba[curThirdOctIndex, j] = SlmConvert.ToDecibels(leq: levelLinear, peaklike: true);
                           }
                           ++curThirdOctIndex;
                           break;
                        default:
                           // Sound Level Meter
                           if (mi == 0)
                           {
                              levelLinear = tH.level;
                           }
                           else
                           {
                              fs.Read(buffer: levelBytes, count: FloatSize, offset: 0);
                              levelLinear = BitConverter.ToSingle(value: levelBytes, startIndex: 0);

                              // DspRms readings at or below -1e11 are treated as no value.
                              if (THOptionType.DspRms == timeHistoryType && levelLinear <= -1e11f )
                              {
                                 levelLinear = LDConstants.InvalidVal;
                              }
                           }

                           if (float.IsNaN(f: levelLinear))
                           {
                              // A NaN makes the method return true, except for DspRms, where it is
                              // only replaced by InvalidVal.
                              returnVal |= THOptionType.DspRms != timeHistoryType;
                              levelLinear = LDConstants.InvalidVal;
                           }

                           // The exact values -1e12 and 2e12 are replaced by InvalidVal without
                           // setting the return flag.
                           if (-1e12f == levelLinear || 2e12f == levelLinear)
                           {
                              levelLinear = LDConstants.InvalidVal;
                           }

                           // Values outside the range from -1e12 to 2e12 both set the return flag
                           // and become InvalidVal.
                           if (levelLinear < -1e12 || levelLinear > 2e12)
                           {
                              returnVal = true;
                              levelLinear = LDConstants.InvalidVal;
                           }

                           if (timeHistoryType == THOptionType.DspRms &&
                               (levelLinear <= -1e11 ))
                           {
                              Console.WriteLine(value: "");
                              levelLinear = LDConstants.InvalidVal;
                           }

                           thRec.THFloatVals[curFloatIndex++] = levelLinear;
                           break;
                     }
                  }

                  // Once the first data record is done, the metric index lists are fixed for the
                  // rest of the block.
                  isFirstRecord = false;
               }

               // Add the individual record to the array of TimeHistories
               slm.THMngr.THRecs.Add( item: thRec );
            }

            if (maxTHRecords < numTHRecords)
            {
               slm.TimeHistoryTruncated = true;
               // After truncation the count is the number of records actually stored, and the
               // bytes of the unread records are skipped so the stream ends at the block end.
               slm.THMngr.NumTHRecords = slm.THMngr.THRecs.Count;
               lenUntilNextHistStart = (numTHRecords - maxTHRecords) * (sizeTimeHistStruct + sizeLevel);
               fs.Seek(offset: lenUntilNextHistStart, SeekOrigin.Current);
            }
         }

         return returnVal;
      }

      #endregion

      #region ObsoleteFunctions

      /// <summary>
      /// Copies run header fields and peak, detector and octave band levels from an SlmLevels_t
      /// into allData. The target is chosen by the meter's peak weighting, frequency weighting and
      /// bandwidth.
      /// </summary>
      [Obsolete(message: "Will be removed 9/15")]
      private void ExpandSimple(
         IDataRecordInfo dataRec,
         ref slm2 allData,
         SlmLevels_t lev,
         Level_t[] lev11,
         Level_t[] lev13)
      {
         if (!(dataRec.Record is SlmRecord slm))
         {
            return;
         }

         // The band arrays are created only when null, so existing band data is updated in place.
         allData.octave ??= new Detector_t[SlmConstants.FullOctaveBins];

         allData.third ??= new Detector_t[SlmConstants.ThirdOctaveBins];

         allData.flags = lev.flags;
         allData.runtime = lev.runtime;
         allData.pausetime = lev.pausetime;
         allData.count = lev.count;
         allData.starttime = lev.starttime;
         allData.endtime = lev.endtime;

         // The peak goes to the A, C or Z entry that matches PeakWeighting; any other value falls
         // back to A.
         switch (slm.PeakWeighting)
         {
            case PeakWeightId.Weight_A:
               allData.a.peak = lev.MHpeak;
               break;

            case PeakWeightId.Weight_C:
               allData.c.peak = lev.MHpeak;
               break;

            case PeakWeightId.Weight_Z:
               allData.z.peak = lev.MHpeak;
               break;

            default:
               // just in case
               allData.a.peak = lev.MHpeak;
               break;
         }

         // Each weighting entry is copied into a local, filled through ExtractDetectorTs by ref,
         // and assigned back.
         var levelsArray = new DetectorTs_t();

         switch (slm.FrequencyWeighting)
         {
            case RmsWeightId.Weight_A:
               // main
               levelsArray = allData.a;
               ExtractDetectorTs(dataRec: dataRec, lev: lev, dets: ref levelsArray);
               allData.a = levelsArray;
               break;
            case RmsWeightId.Weight_C:
               // main
               levelsArray = allData.c;
               ExtractDetectorTs(dataRec: dataRec, lev: lev, dets: ref levelsArray);
               allData.c = levelsArray;
               break;
            case RmsWeightId.Weight_Z:
               // main
               levelsArray = allData.z;
               ExtractDetectorTs(dataRec: dataRec, lev: lev, dets: ref levelsArray);
               allData.z = levelsArray;
               break;
            default:
               // main
               levelsArray = allData.a;
               ExtractDetectorTs(dataRec: dataRec, lev: lev, dets: ref levelsArray);
               allData.a = levelsArray;
               break;
         }
         Detector_t det = new Detector_t();
         Level_t l = new Level_t();
         // OBA

         if (slm.ObaBandWidth == ObaBandwidth.Full || slm.ObaBandWidth == ObaBandwidth.Both)
         {
            for (var i = 0; i < SlmConstants.FullOctaveBins; ++i)
            {
               l = lev11[i];
               det = allData.octave[i];
               ExtractDetector(dataRec: dataRec, lev: l, Det: ref det);
               allData.octave[i] = det;
            }
         }

         if (slm.ObaBandWidth == ObaBandwidth.Third || slm.ObaBandWidth == ObaBandwidth.Both)
         {
            for (var i = 0; i < SlmConstants.ThirdOctaveBins; ++i)
            {
               l = lev13[i];
               det = allData.third[i];
               ExtractDetector(dataRec: dataRec, lev: l, Det: ref det);
               allData.third[i] = det;
            }
         }
      }
      /// <summary>
      /// Writes the main level into the slot of the configured detector (impulse, fast or slow,
      /// with fast as the default). Under linear integration only the max, min and their times are
      /// copied, and the whole level also goes into linear.
      /// </summary>
      [Obsolete(message: "Will be removed 9/15")]
      private static void ExtractDetectorTs(IDataRecordInfo dataRec, SlmLevels_t lev, ref DetectorTs_t dets)
      {
         if (dataRec.Record is SlmRecord slm)
         {
            if (slm.Integration == IntegrationMethod.Linear)
            {
               switch (slm.Detector)
               {
                  case DetectorId.Detector_Impulse:
                     dets.impulse.max = lev.MHslm.max;
                     dets.impulse.min = lev.MHslm.min;
                     dets.impulse.tmax = lev.MHslm.tmax;
                     dets.impulse.tmin = lev.MHslm.tmin;
                     break;

                  case DetectorId.Detector_Fast:
                     dets.fast.max = lev.MHslm.max;
                     dets.fast.min = lev.MHslm.min;
                     dets.fast.tmax = lev.MHslm.tmax;
                     dets.fast.tmin = lev.MHslm.tmin;
                     break;

                  case DetectorId.Detector_Slow:
                     dets.slow.max = lev.MHslm.max;
                     dets.slow.min = lev.MHslm.min;
                     dets.slow.tmax = lev.MHslm.tmax;
                     dets.slow.tmin = lev.MHslm.tmin;
                     break;

                  default:
                     // fast
                     dets.fast.max = lev.MHslm.max;
                     dets.fast.min = lev.MHslm.min;
                     dets.fast.tmax = lev.MHslm.tmax;
                     dets.fast.tmin = lev.MHslm.tmin;
                     break;
               }

               // for linear, total value is maximum
               dets.linear = lev.MHslm;
            }
            else
            {
               // Under other integration methods the whole level replaces the detector slot, and
               // linear keeps its previous value.
               switch (slm.Detector)
               {
                  case DetectorId.Detector_Impulse:
                     dets.impulse = lev.MHslm;
                     break;

                  case DetectorId.Detector_Fast:
                     dets.fast = lev.MHslm;
                     break;

                  case DetectorId.Detector_Slow:
                     dets.slow = lev.MHslm;
                     break;

                  default:
                     // fast
                     dets.fast = lev.MHslm;
                     break;
               }

               // for standard, don't touch linear
            }
         }
      }
      /// <summary>
      /// Works like ExtractDetectorTs, but for one band level: under linear integration only max
      /// and min go to the detector slot, and the full level goes to linear.
      /// </summary>
      [Obsolete(message: "Will be removed 9/15")]
      private static void ExtractDetector(IDataRecordInfo dataRec, Level_t lev, ref Detector_t Det)
      {
         if (dataRec.Record is SlmRecord slm)
         {
            if (slm.Integration == IntegrationMethod.Linear)
            {
               switch (slm.Detector)
               {
                  case DetectorId.Detector_Impulse:
                     Det.impulse.max = lev.max;
                     Det.impulse.min = lev.min;
                     break;

                  case DetectorId.Detector_Fast:
                     Det.fast.max = lev.max;
                     Det.fast.min = lev.min;
                     break;

                  case DetectorId.Detector_Slow:
                     Det.slow.max = lev.max;
                     Det.slow.min = lev.min;
                     break;

                  default:
                     // fast
                     Det.fast.max = lev.max;
                     Det.fast.min = lev.min;
                     break;
               }

               // for linear, total value is maximum
               Det.linear = lev;
            }
            else
            {
               switch (slm.Detector)
               {
                  case DetectorId.Detector_Impulse:
                     Det.impulse = lev;
                     break;

                  case DetectorId.Detector_Fast:
                     Det.fast = lev;
                     break;

                  case DetectorId.Detector_Slow:
                     Det.slow = lev;
                     break;

                  default:
                     // fast
                     Det.fast = lev;
                     break;
               }

               // for standard, don't touch linear
            }
         }
      }

      #endregion
   }
}
