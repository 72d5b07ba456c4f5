/*
 * Reads an HVM100 file as back-to-back fixed-size records and turns them into HvmRecords plus
 * DataRecordInfo entries. For each record it takes the setup, summary, run time and register
 * number from fixed offsets, and may append the time history. With autoMerge, a record that starts
 * exactly where the previous one ended is folded into the previous run; prevRecEndTime carries
 * that end time from record to record. Summaries stay in m/s² while merging and are converted and
 * applied only after the whole file is read. Each failure is mapped to a ServiceResponse in the
 * returned reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Translates an HVM100 data file: records of RecordLength bytes, one per file register, each
    /// holding the setup (with the file name), the time history as 2-byte log levels, the run
    /// time ("hh:mm:ss"), the file register number and the overall results in its last section.
    /// With autoMerge, a record that starts where the previous one ended continues that run.
    /// </summary>
    public class Hvm100Translator : HvmTranslator
    {
        // Each interval holds RMS X, Y, Z, Sum then peak X, Y, Z, Sum.
        private const int SamplesPerInterval = 8;

        /// <summary>A run read so far: its record and its overall results still in m/s².</summary>
        private class Run
        {
            /// <summary>
            /// The record made from the run's first register; merged registers add to its register
            /// list and time history.
            /// </summary>
            public HvmRecord Rec;
            /// <summary>
            /// Merged summary so far, still in m/s²; ApplySummary converts it once the file is
            /// done.
            /// </summary>
            public Hvm100Summary_t Sum;
            /// <summary>
            /// Total run time so far; Merge uses it as the weight of the earlier part when
            /// averaging Aeq.
            /// </summary>
            public int Seconds;
        }

        public Hvm100Translator()
        {
        }

        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            // Without merging, every file register becomes its own record.
            return TranslateFileComplete(fileName, false);
        }

        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge)
        {
            // A full translation also reads each register's time history.
            return Translate(fileName, autoMerge, false);
        }

        /// <summary>
        /// Reads the setup and overall results of each record and skips the time history.
        /// </summary>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateOverallComplete(string fileName)
        {
            // Never merges, so each register yields one record with an empty time history.
            return Translate(fileName, false, true);
        }

        private Tuple<ServiceReply, IDataFileInfo> Translate(string fileName, bool autoMerge, bool overallOnly)
        {
            // Every path below replaces this Initializing state: missing file, no records,
            // success, or a caught exception.
            ServiceReply reply = new ServiceReply(ServiceResponse.Initializing, "");
            // Returned even on failure, so it may hold records added before an exception.
            IDataFileInfo dataFileInfo = new DataFileInfo();
            if (!File.Exists(fileName))
            {
                reply.Response = ServiceResponse.FileNotFound;
                reply.Message = String.Format("Error: TranslateFile input file [{0}] does not exist", fileName);
                return Tuple.Create(reply, dataFileInfo);
            }

            try
            {
                var runs = new List<Run>();
                int registers = 0;
                DateTime began = DateTime.Now;
                // Reset so that the first record of this file cannot merge with an end time left
                // over from an earlier call on this instance.
                prevRecEndTime = DateTime.MinValue;
                using (FileStream fs = OpenFile(fileName))
                {
                    // One buffer is reused for every record and refilled completely each time.
                    byte[] buf = new byte[RecordLength];
                    // Records start at offset zero with no file header, each exactly RecordLength
                    // bytes.
                    for (long pos = 0; pos < fs.Length; pos += RecordLength)
                    {
                        // A partial trailing record aborts the whole file. The catch below matches
                        // this exact message text to report InvalidDataFile, so both strings must
                        // stay identical.
                        if (pos + RecordLength > fs.Length)
                        {
                            throw new Exception("Invalid file size (record length exceeds filesize)");
                        }
                        fs.Position = pos;
                        fs.ReadExactly(buf, 0, RecordLength);
                        // Counts every register read, merged or not; the merge message reports it.
                        registers++;

                        var setup = LDConvert.ByteArrayToStruct<Hvm100Setup_t>(buf, 0);
                        // The overall results sit in the last LastSectionLength bytes of each
                        // record.
                        var summary = LDConvert.ByteArrayToStruct<Hvm100Summary_t>(buf, RecordLength - LastSectionLength);
                        // A malformed run time throws, which fails the whole file as
                        // FileFormatError.
                        int seconds = ParseRunTime(Encoding.ASCII.GetString(buf, RunTimeOffset, RunTimeSize));
                        // Kept as text so that merged registers can be listed together, e.g. "3,
                        // 4".
                        string register = BitConverter.ToUInt16(buf, FileRegisterOffset).ToString(CultureInfo.InvariantCulture);
                        // startTime counts seconds from LDConstants.Epoch.
                        DateTime start = LDConstants.Epoch.AddSeconds(setup.startTime);

                        Run run = runs.LastOrDefault();
                        // Merges only when this start equals the previous record's end to the
                        // tick. Example: a record starting 10:00:00 with run time 00:05:00 sets
                        // the end to 10:05:00. A next record starting 10:05:00 merges; one
                        // starting 10:05:01 begins a new record. The end time comes from each
                        // record, merged or not, so chains of several registers merge.
                        if (autoMerge && run != null && start == prevRecEndTime)
                        {
                            run.Rec.FileRegNum += ", " + register;
                            // Must come before Seconds is increased. Merge needs the earlier
                            // part's own duration as its weight.
                            run.Sum = Merge(run.Sum, run.Seconds, summary, seconds);
                            run.Seconds += seconds;
                        }
                        else
                        {
                            // A new run takes its setup only from this register. Registers merged
                            // into it later do not change its setup.
                            run = new Run { Rec = NewRecord(setup, buf, fileName, fs.CanWrite), Sum = summary, Seconds = seconds };
                            run.Rec.FileRegNum = register;
                            runs.Add(run);
                            // Index is the run's position. StartPos and EndPos cover only this
                            // first register; registers merged later do not widen them.
                            dataFileInfo.RecordList.Add(new DataRecordInfo(run.Rec) { Index = runs.Count - 1, StartPos = pos, EndPos = pos + RecordLength, Length = RecordLength });
                        }
                        if (!overallOnly)
                        {
                            // Intervals of merged registers are appended to the same record in
                            // file order.
                            ReadTimeHistory(run.Rec, buf, start, seconds, setup.intervalTime);
                        }
                        // Measured from this register's own start, not from the start of the
                        // merged run.
                        prevRecEndTime = start.AddSeconds(seconds);

                        // Example: after the 3rd of 10 records this gives 3*100/10 = 30 percent,
                        // using integer division.
                        int percent = (int)((pos + RecordLength) * 100 / fs.Length);
                        // Elapsed time per byte times the bytes left. Example: 2 s spent after 3
                        // of 10 records gives 2/3*7 ≈ 4.7 s remaining.
                        double remaining = (DateTime.Now - began).TotalSeconds / (pos + RecordLength) * (fs.Length - pos - RecordLength);
                        // The total is the count of whole records in the file.
                        RaiseTranslateProgressEvent(String.Format(CultureInfo.InvariantCulture, ":Translating:{0:0.0}:{1}", remaining, percent), percent, registers, (int)(fs.Length / RecordLength));
                    }
                }

                foreach (Run run in runs)
                {
                    // Applied only after every register is read, so merged summaries are complete
                    // before their units are converted.
                    ApplySummary(run.Rec, run.Sum, run.Seconds);
                }

                // An empty file skips the loop and ends here.
                if (runs.Count == 0)
                {
                    reply.Response = ServiceResponse.FileFormatError;
                    reply.Message = String.Format("File [{0}] holds no records.", fileName);
                }
                else
                {
                    reply.Response = ServiceResponse.Success;
                    reply.Message = String.Format("Successfully translated file: [{0}].", fileName);
                    if (autoMerge)
                    {
                        // Example: 5 registers merged into 2 records are reported as such.
                        reply.Message += String.Format(" MergeResult: {0} file register(s) merged into {1} record(s)", registers, runs.Count);
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                reply.Response = ServiceResponse.InsufficientMemory;
                reply.Message = "An 'Out of Memory' error occurred during file translation. The file was not successfully translated.";
            }
            catch (Exception exc)
            {
                // Matches the size-check message thrown in the loop; any other text falls through
                // to FileFormatError.
                if (exc.Message == "Invalid file size (record length exceeds filesize)")
                {
                    reply.Response = ServiceResponse.InvalidDataFile;
                    reply.Message = String.Format("{1} - [{0}]", fileName, exc.Message);
                }
                else
                {
                    // Covers bad run times, struct conversion failures and I/O errors alike,
                    // without the exception's details.
                    reply.Response = ServiceResponse.FileFormatError;
                    reply.Message = String.Format("Failed to translate file [{0}]", fileName);
                }
            }
            return Tuple.Create(reply, dataFileInfo);
        }

        private HvmRecord NewRecord(Hvm100Setup_t setup, byte[] buf, string fileName, bool canWrite)
        {
            // The name stored in the record is padded with NULs or spaces. If it is empty, the
            // data file's own name is used.
            string name = Encoding.ASCII.GetString(buf, FileNameIndex, FileNameLengthInBytes).TrimEnd('\0', ' ');
            HvmRecord rec = new HvmRecord { DeviceType = HvmType.Hvm100, FileName = name.Length > 0 ? name : Path.GetFileName(fileName), NumberOfTimeSlots = 0 };
            // Runs before the assignments below, so those fields take the values set here. Note
            // keeps what it left, or becomes empty when null.
            ReadMetaData(rec, fileName);
            rec.FilePath = fileName;
            // Follows the stream's access: a file opened without write access is marked read-only.
            rec.IsReadOnlyFile = !canWrite;
            rec.Model = LDConstants.ModelNameHVM100;
            rec.SerialNumber = setup.serialNumber.ToString(CultureInfo.InvariantCulture);
            // The version is stored in tenths, e.g. 123 gives "12.3".
            rec.FwVersion = (setup.version / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
            rec.Note = rec.Note ?? string.Empty;
            rec.MeasStartTime = LDConstants.Epoch.AddSeconds(setup.startTime);
            rec.TedsData = new TEDSData();

            // Unknown codes fall back to the defaults the HVM200 translator uses.
            rec.Mode = Code(setup.mode, OperatingMode.HAV);
            rec.Integration = Code(setup.integration, IntMethod.Linear);
            rec.SelectedUnits = Code(setup.units, HvmUnits.m_Per_s2_);
            // Depends on Integration, so it must come after Integration is set.
            rec.SelectedUnitsString = rec.GetPreferredUnits(rec.Integration);
            rec.dBReference = Code(setup.dBReference, ReferenceLevel.SixteenJ6);
            rec.Accelerometer = Code(setup.accelerometer, SensorType.eSensor_20mV_g);
            rec.AutoStoreData = Code(setup.autoStore, AutoStoreMode.Off);
            rec.StorePeak = Code(setup.storePeak, StorePeakEn.ON);
            rec.ExposureReference = Code(setup.exposureRef, ExposureRef.ISO);
            rec.IntervalTime = Code(setup.intervalTime, IntervalTimeEnum.EndOfPeriod);
            rec.Weight_X = Code(setup.weightX, Weighting.WB);
            rec.Weight_Y = Code(setup.weightY, Weighting.WB);
            rec.Weight_Z = Code(setup.weightZ, Weighting.WB);
            rec.Gain_X = Code(setup.gainX, AxisGain._1x0);
            rec.Gain_Y = Code(setup.gainY, AxisGain._1x0);
            rec.Gain_Z = Code(setup.gainZ, AxisGain._1x0);
            rec.AcDcOut_X = Code(setup.acDcX, AcDcOut.AC);
            rec.AcDcOut_Y = Code(setup.acDcY, AcDcOut.AC);
            rec.AcDcOut_Z = Code(setup.acDcZ, AcDcOut.AC);
            // Each stored sum value is divided by 100, e.g. 140 gives 1.4.
            rec.Sum_X = setup.sumX / 100f;
            rec.Sum_Y = setup.sumY / 100f;
            rec.Sum_Z = setup.sumZ / 100f;
            rec.Sensitivity_X = setup.sensitivityX;
            rec.Sensitivity_Y = setup.sensitivityY;
            rec.Sensitivity_Z = setup.sensitivityZ;
            return rec;
        }

        private static T Code<T>(int value, T fallback) where T : struct, Enum
        {
            // Any integer is accepted here; the check that follows decides whether it is kept.
            object e = Enum.ToObject(typeof(T), value);
            // Only an exactly defined member is kept. A value such as 7 with no matching member
            // returns the fallback.
            return Enum.IsDefined(typeof(T), e) ? (T)e : fallback;
        }

        /// <summary>"hh:mm:ss" in seconds; hours may pass 23.</summary>
        private static int ParseRunTime(string text)
        {
            // Strips NUL padding and spaces before splitting on colons.
            string[] parts = text.TrimEnd('\0', ' ').Split(':');
            // Any shape other than three fields throws, which fails the whole file.
            if (parts.Length != 3)
            {
                throw new FormatException("Bad run time [" + text + "]");
            }
            // Example: "100:00:05" gives 100*3600 + 5 = 360005 seconds. Non-digits or overflow
            // also throw.
            return int.Parse(parts[0], CultureInfo.InvariantCulture) * 3600 + int.Parse(parts[1], CultureInfo.InvariantCulture) * 60 + int.Parse(parts[2], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One interval per averaging time of the run (one for the whole run at end of period),
        /// as many as the data section holds. Levels at the cap are overloads.
        /// </summary>
        private void ReadTimeHistory(HvmRecord rec, byte[] buf, DateTime start, int seconds, int interval)
        {
            // A non-positive interval makes the whole run a single step.
            int step = interval > 0 ? interval : seconds;
            // Ceiling division: a 125 s run at 60 s steps gives 3 intervals, and a zero-length run
            // gives none.
            int count = step > 0 ? (seconds + step - 1) / step : 0;
            // Capped at the count of whole intervals the data section holds, each taking
            // SamplesPerInterval*BytesPerSample bytes.
            count = Math.Min(count, MaxDataSectionSize / (SamplesPerInterval * BytesPerSample));
            for (int i = 0; i < count; i++)
            {
                // Each interval is stamped with its start, i steps after the run began.
                DateTime time = start.AddSeconds((double)i * step);
                float[] v = new float[SamplesPerInterval];
                bool[] over = new bool[SamplesPerInterval];
                for (int k = 0; k < SamplesPerInterval; k++)
                {
                    // Samples follow the setup. Sample k of interval i sits at SetupSize +
                    // (i*8+k)*BytesPerSample, e.g. i=1, k=2 gives SetupSize + 10*BytesPerSample.
                    float level = HvmConvert.GetLevelInMeters(BitConverter.ToInt16(buf, SetupSize + (i * SamplesPerInterval + k) * BytesPerSample), rec.Integration);
                    // Checked on the level before unit conversion.
                    over[k] = level >= 1842000000f;
                    // Converted to the record's units, with the interval's time passed along.
                    v[k] = ConvertUnitsFromMps2(level, rec, time.Ticks);
                }
                // An axis counts as overloaded when its RMS or peak hit the cap. The Sum channel
                // has no overload flag.
                rec.HVMSampleData.Add(new H1IntervalData
                {
                    TimeStamp = time,
                    RmsX = v[0], RmsY = v[1], RmsZ = v[2], RmsSum = v[3],
                    PeakX = v[4], PeakY = v[5], PeakZ = v[6], PeakSum = v[7],
                    OverloadX = over[0] || over[4],
                    OverloadY = over[1] || over[5],
                    OverloadZ = over[2] || over[6]
                });
                // TimeStamp and NumberOfTimeSlots are kept in step with HVMSampleData.
                rec.TimeStamp.Add(time);
                rec.NumberOfTimeSlots++;
            }
        }

        /// <summary>
        /// The overall results of two consecutive parts of one run: Aeq averaged over the time,
        /// maxima and minima kept, VDVs by their fourth powers, partial exposures by their squares,
        /// exposure points and over/under-range times and counts added.
        /// </summary>
        private static Hvm100Summary_t Merge(Hvm100Summary_t a, int ta, Hvm100Summary_t b, int tb)
        {
            // At least 1, so two zero-length parts do not divide by zero.
            double t = Math.Max(ta + tb, 1);
            // Pairs the arrays element by element. The result takes its length from the first
            // array, so the second must be at least as long.
            Func<float[], float[], Func<float, float, double>, float[]> each = (x, y, f) => x.Select((v, i) => (float)f(v, y[i])).ToArray();
            // The root of the sum of squares, used for the partial exposures.
            Func<float, float, double> squares = (x, y) => Math.Sqrt((double)x * x + (double)y * y);
            // Aeq example: 1.0 over 60 s and 2.0 over 60 s give sqrt((60 + 240)/120) ≈ 1.58. VDV
            // example: 1 and 1 give 2^0.25 ≈ 1.19. Over/under flags are OR'd; times and counts are
            // added.
            return new Hvm100Summary_t
            {
                aeq = each(a.aeq, b.aeq, (x, y) => Math.Sqrt(((double)x * x * ta + (double)y * y * tb) / t)),
                amp = each(a.amp, b.amp, (x, y) => Math.Max(x, y)),
                amin = each(a.amin, b.amin, (x, y) => Math.Min(x, y)),
                amax = each(a.amax, b.amax, (x, y) => Math.Max(x, y)),
                vdv = each(a.vdv, b.vdv, (x, y) => Math.Pow(Math.Pow(x, 4) + Math.Pow(y, 4), 0.25)),
                cfmp = each(a.cfmp, b.cfmp, (x, y) => Math.Max(x, y)),
                a1 = each(a.a1, b.a1, squares),
                a2 = each(a.a2, b.a2, squares),
                a4 = each(a.a4, b.a4, squares),
                a8 = each(a.a8, b.a8, squares),
                a8Act = each(a.a8Act, b.a8Act, squares),
                a8Exp = each(a.a8Exp, b.a8Exp, squares),
                peSum = a.peSum + b.peSum,
                overUnder = a.overUnder | b.overUnder,
                overUnderTimeX = a.overUnderTimeX + b.overUnderTimeX,
                overUnderTimeY = a.overUnderTimeY + b.overUnderTimeY,
                overUnderTimeZ = a.overUnderTimeZ + b.overUnderTimeZ,
                overUnderOccurancesX = a.overUnderOccurancesX + b.overUnderOccurancesX,
                overUnderOccurancesY = a.overUnderOccurancesY + b.overUnderOccurancesY,
                overUnderOccurancesZ = a.overUnderOccurancesZ + b.overUnderOccurancesZ
            };
        }

        /// <summary>
        /// Puts the overall results into the record in its units; as in an HVM200 file, VDV,
        /// A8Act, A8Exp and exposure points are kept as stored.
        /// </summary>
        private void ApplySummary(HvmRecord rec, Hvm100Summary_t s, int seconds)
        {
            // Converts each element from m/s² to the record's units, with no time given.
            Func<float[], float[]> units = a => a.Select(v => ConvertUnitsFromMps2(v, rec)).ToArray();
            // Only the listed fields change units; VDV, A8Act, A8Exp and exposure points pass
            // through unchanged.
            rec.PopulateSummary(new SummaryData
            {
                Aeq = units(s.aeq), Amp = units(s.amp), Amin = units(s.amin), Amax = units(s.amax), CFmp = units(s.cfmp),
                A1 = units(s.a1), A2 = units(s.a2), A4 = units(s.a4), A8 = units(s.a8),
                Vdv = s.vdv, A8Act = s.a8Act, A8Exp = s.a8Exp, PESum = s.peSum, Duration = seconds
            });
            rec.OverUnder = s.overUnder;
            rec.OverUnderTimeX = s.overUnderTimeX;
            rec.OverUnderTimeY = s.overUnderTimeY;
            rec.OverUnderTimeZ = s.overUnderTimeZ;
            rec.OverUnderOccurancesX = s.overUnderOccurancesX;
            rec.OverUnderOccurancesY = s.overUnderOccurancesY;
            rec.OverUnderOccurancesZ = s.overUnderOccurancesZ;
            // Merged runs report the total seconds of all their registers.
            rec.RunTimeSeconds = seconds;
            rec.RunInterrupted = false;
            // Set last, after the summary and run time are on the record.
            rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
        }
    }
}
