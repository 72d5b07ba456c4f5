/*
 * Tests TranslateManager on HVM200 and HVM100 input by writing small files, translating them and
 * checking the records and reply that come back. Each test instance gets its own temporary
 * directory, which Dispose deletes. The HVM200 tests start from a file written by TestFiles.Hvm2
 * and edit its text with string replacements to change units, setup numbers and notes, drop a
 * summary field, or cut the file short. The HVM100 test builds binary registers byte by byte
 * through a Layout subclass and checks both plain and auto-merged translation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TalmeDexStd;
using BrireTo.SDK.TelvoTec;
using Xunit;

namespace BrireTo.Tests
{
    public class HvmTranslatorTests : IDisposable
    {
        /// <summary>
        /// Start is a count of seconds added to LDConstants.Epoch. The expected start times are
        /// built from it, and the second HVM100 register starts 10 s after it.
        /// </summary>
        private const int Start = 1700000000;
        /// <summary>
        /// A GUID in the directory name gives each test instance a separate folder, so tests can
        /// run side by side without sharing files.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hvm" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The recursive delete removes every file a test wrote, including edited and truncated
        /// copies.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        private string WriteHvm2(bool withSummary) => TestFiles.Hvm2(_dir, withSummary);

        [Fact]
        public void Hvm2FileTranslatesIntoOneRecord()
        {
            string file = WriteHvm2(true);
            var (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, file);
            Assert.Equal(ServiceResponse.Successful, reply.Response);
            var rec = (HvmRecord)recs.Single();
            // Model, serial number and device type are checked together as one tuple, so a
            // mismatch in any of them fails this assertion.
            Assert.Equal(("HVM200", "2001", HvmType.Hvm200), (rec.Model, rec.SerialNumber, rec.DeviceType));
            Assert.Equal(LDConstants.Epoch.AddSeconds(Start), rec.MeasStartTime);
            // The two note lines are expected joined by Environment.NewLine, so the expected text
            // follows the platform's line ending.
            Assert.Equal("a" + Environment.NewLine + "b", rec.Note);
            Assert.Equal((HvmUnits.SelectUnitsCms, IntervalTimeEnum._5_sec, "cm/s\u00b2"), (rec.SelectedUnits, rec.IntervalTime, rec.SelectedUnitsString));
            Assert.Equal(2, rec.NumberOfTimeSlots);
            var second = (H2IntervalData)rec.HVMSampleData[1];
            Assert.Equal(20f, second.RmsY, 3);
            Assert.True(second.OverloadX && second.UnderrangeX && !second.OverloadY);
            Assert.Equal(50f, rec.OvAeqX, 3);
            Assert.Equal((10, 10, 7f), (rec.Duration, rec.RunTimeSeconds, rec.PE_Sum));
            Assert.Equal("overall", rec.OverallNote.noteText);
            Assert.Equal("bump", rec.MeterNotesList.Single().noteText);

            // Whole-body A(8) from AeqX 0.5 m/s² over 10 s, in the file's units: cm/s², g, then dB re 1e-6 m/s².
            double a8 = 1.4 * 0.5 * Math.Sqrt(10 / 28800.0);
            // With AeqX at 0.5 m/s² over 10 s, A(8) is 0.7 × √(10/28800) ≈ 0.013044 m/s². The
            // file's cm/s² units make that ≈ 1.3044.
            Assert.Equal(a8 * 100, rec.WholeBodyA8, 4);
            // Switching the display unit tag from 1 to 4 changes the units to g, so the same A(8)
            // has to come back divided by 9.80665.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"TAG_DISPLAY_UNIT_31\":1", "\"TAG_DISPLAY_UNIT_31\":4"));
            rec = (HvmRecord)new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, file).Item2.Single();
            Assert.Equal(HvmUnits.SelectUnitsG, rec.SelectedUnits);
            Assert.Equal(a8, rec.WholeBodyA8 * 9.80665, 6);
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"TAG_DISPLAY_UNIT_31\":4", "\"TAG_DISPLAY_UNIT_31\":5"));
            rec = (HvmRecord)new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, file).Item2.Single();
            // With unit tag 5, the value is expected in dB re 1e-6 m/s²: 20·log10(13044) ≈ 82.3
            // dB.
            Assert.Equal(20 * Math.Log10(a8 / 1e-6), rec.WholeBodyA8, 3);
        }

        [Fact]
        public void OverallOnlyReadsHeaderSetupAndSummary()
        {
            var (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, WriteHvm2(true), overallOnly: true);
            var rec = (HvmRecord)recs.Single();
            Assert.Equal(ServiceResponse.Successful, reply.Response);
            // In overall-only mode no interval samples are read, yet the summary values and the
            // duration are still filled in.
            Assert.Equal((50f, 10, 0), ((float)Math.Round(rec.OvAeqX, 3), rec.Duration, rec.HVMSampleData.Count));
            Assert.Equal(HvmUnits.SelectUnitsCms, rec.SelectedUnits);
            // No samples: the whole-body A(8) takes the summary's 10 s.
            Assert.Equal(1.4 * 0.5 * Math.Sqrt(10 / 28800.0) * 100, rec.WholeBodyA8, 4);
        }

        [Fact]
        public void SetupNumbersAndNoteTextAreReadAsWritten()
        {
            string file = WriteHvm2(true);
            // The zero setup numbers become quoted strings in exponent form, so the reader has to
            // parse text such as "1.25e1" into 12.5. The overall note is replaced as well.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"TAG_SENSITIVITY_X_46\":0", "\"TAG_SENSITIVITY_X_46\":\"1.25e1\"")
                .Replace("\"TAG_SENSITIVITY_Y_47\":0", "\"TAG_SENSITIVITY_Y_47\":\"2.5\"").Replace("\"TAG_CAL_LEVEL_49\":0", "\"TAG_CAL_LEVEL_49\":\"1.5e2\"")
                .Replace("\"overall\"", "\"Measurement interrupted for maintenance\""));
            // A culture that writes 1.000,5 reads the file's dot decimals all the same.
            var culture = CultureInfo.CurrentCulture;
            // The cloned invariant culture uses a comma as the decimal separator and a dot as the
            // group separator, which would misread "2.5" if the reader used the current culture.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
            CultureInfo.CurrentCulture = comma;
            try
            {
                var (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, file);
                // Unlike the unedited file in the first test, this translation is expected to
                // return a Warning carrying the "Measurement interrupted" message.
                Assert.Equal((ServiceResponse.Warning, "Measurement interrupted"), (reply.Response, reply.Message));
                var rec = (HvmRecord)recs.Single();
                Assert.Equal((12.5f, 2.5f, 150.0), (rec.Sensitivity_X, rec.Sensitivity_Y, rec.CalLevel));
                Assert.Equal("Measurement interrupted for maintenance", rec.OverallNote.noteText);
            }
            finally
            {
                // The culture is restored in finally, so a failing assertion does not leave the
                // comma culture set for later code on this thread.
                CultureInfo.CurrentCulture = culture;
            }
            // The exporters' import keeps an interrupted record.
            Assert.Single(new BrireTo.SelmeVex.TalmeDex.TranslateManager().TranslateHvm200BinaryData(file));
        }

        [Fact]
        public async Task MissingOrIncompleteFileIsReported()
        {
            // A missing path gives a FileNotFound reply and an empty list rather than an
            // exception.
            var (missing, none) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, Path.Combine(_dir, "none.hvm2"));
            Assert.Equal(ServiceResponse.FileNotFound, missing.Response);
            Assert.Empty(none);

            string file = WriteHvm2(false);
            var (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, file);
            // Without a summary the reply is NotImplemented, but both interval rows are still
            // returned in the record.
            Assert.Equal((ServiceResponse.NotImplemented, "No Summary data exists in the file"), (reply.Response, reply.Message));
            Assert.Equal(2, ((HvmRecord)recs.Single()).HVMSampleData.Count);

            // An incomplete file still gives its header data when only the overall is asked for.
            (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, file, overallOnly: true);
            Assert.Equal(ServiceResponse.Successful, reply.Response);
            Assert.Equal("2001", recs.Single().SerialNumber);
            // The file is rewritten from a complete one with the PESum field removed. Overall-only
            // translation must still succeed on it.
            File.WriteAllText(file, File.ReadAllText(WriteHvm2(true)).Replace(",\"PESum\":7", ""));
            (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, file, overallOnly: true);
            Assert.Equal((ServiceResponse.Successful, "2001"), (reply.Response, recs.Single().SerialNumber));

            // Cut after the rows: no closing marker, no footer. It ends with the rows read.
            File.WriteAllLines(file, File.ReadAllLines(file).Take(6));
            // The translation runs on a background task with a 30 s limit, so if reading the cut
            // file never returns, the test fails instead of hanging.
            var run = Task.Run(() => new TranslateManager().TranslateBinaryData(TranslateType.Hvm200, file));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
            (reply, recs) = await run;
            // The cut file is reported as a FileFormatError, and the record keeps the two rows
            // read before the cut.
            Assert.Equal((ServiceResponse.FileFormatError, "THIS FILE HAS MISSING OR INVALID TIME HISTORY DATA!!"), (reply.Response, reply.Message));
            var cut = (HvmRecord)recs.Single();
            Assert.Equal((2, 2), (cut.HVMSampleData.Count, cut.NumberOfTimeSlots));
            Assert.Equal(20f, cut.HVMSampleData[1].RmsY, 3);
        }

        // The project's HVM100 layout constants.
        private class Layout : Hvm100Translator
        {
            /// <summary>
            /// One fixed-length register is filled in this order: the setup struct at offset 0, the
            /// samples after SetupSize at BytesPerSample apart, the ASCII run time at
            /// RunTimeOffset, the register number at FileRegisterOffset and the summary in the last
            /// LastSectionLength bytes.
            /// </summary>
            public byte[] Record(ushort register, uint start, string runTime, float aeq, params short[] samples)
            {
                var b = new byte[RecordLength];
                // The translator is expected to scale the raw setup values: version 12 is checked
                // as FwVersion "1.2" and sumX 140 as Sum_X 1.4.
                var setup = new Hvm100Setup_t { intervalTime = 5, startTime = start, version = 12, serialNumber = 1234, sumX = 140, fileName = Encoding.ASCII.GetBytes($"RUN{register:00000}.DAT") };
                TestFiles.Bytes(setup).CopyTo(b, 0);
                for (int i = 0; i < samples.Length; i++)
                    BitConverter.GetBytes(samples[i]).CopyTo(b, SetupSize + i * BytesPerSample);
                Encoding.ASCII.GetBytes(runTime).CopyTo(b, RunTimeOffset);
                BitConverter.GetBytes(register).CopyTo(b, FileRegisterOffset);
                // Starting from an all-zero buffer leaves every summary field at zero except the
                // first aeq and amax entries set next.
                var sum = LDConvert.ByteArrayToStruct<Hvm100Summary_t>(new byte[LastSectionLength], 0);
                sum.aeq[0] = sum.amax[0] = aeq;
                TestFiles.Bytes(sum).CopyTo(b, RecordLength - LastSectionLength);
                return b;
            }
        }

        [Fact]
        public void Hvm100RegistersTranslateAndMerge()
        {
            var layout = new Layout();
            string file = Path.Combine(_dir, "run.hvm1");
            // Register 1: 10 s, two intervals, the second overloading Y; register 2 follows it.
            File.WriteAllBytes(file, layout.Record(1, Start, "00:00:10", 1f, 0, 512, 0, 0, 5120, 0, 0, 0, 0, short.MaxValue)
                .Concat(layout.Record(2, Start + 10, "00:00:05", 2f, 1024)).ToArray());

            var (reply, list) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm100, file);
            // The HVM100 path is expected to reply ServiceResponse.Success, a different member
            // from the Successful the HVM200 tests check.
            Assert.Equal(ServiceResponse.Success, reply.Response);
            var recs = list.Cast<HvmRecord>().ToList();
            Assert.Equal(("1", "RUN00001.DAT", "HVM100", "1234", "1.2"), (recs[0].FileRegNum, recs[0].FileName, recs[0].Model, recs[0].SerialNumber, recs[0].FwVersion));
            Assert.Equal((2, 10, 1.4f), (recs[0].HVMSampleData.Count, recs[0].Duration, recs[0].Sum_X));
            var first = recs[0].HVMSampleData[0];
            Assert.Equal((1f, 2f, 1024f), (first.RmsX, first.RmsY, first.PeakX));
            Assert.True(recs[0].HVMSampleData[1].OverloadY);
            // Only the second interval overloads Y. With a 5 s interval it starts at Start + 5,
            // which becomes the single overload time.
            Assert.Equal(LDConstants.Epoch.AddSeconds(Start + 5), recs[0].Overloads.Single());
            Assert.Equal((1f, 2f), (recs[0].OvAeqX, recs[1].OvAeqX));

            (reply, list) = new TranslateManager().TranslateBinaryData(TranslateType.Hvm100, file, autoMerge: true);
            var merged = (HvmRecord)list.Single();
            Assert.Equal("2 file register(s) merged into 1 record(s)", reply.Message);
            // Merging joins the register numbers as "1, 2", adds the samples (2 + 1 = 3) and adds
            // the durations (10 + 5 = 15).
            Assert.Equal(("1, 2", 3, 15), (merged.FileRegNum, merged.HVMSampleData.Count, merged.Duration));
            // The merged Aeq is an energy average weighted by duration: √((1²·10 + 2²·5) / 15) =
            // √2. The merged Amax is the larger of the two values, 2.
            Assert.Equal(((float)Math.Sqrt(2), 2f), (merged.OvAeqX, merged.OvAmaxX));

            File.AppendAllText(file, "x");
            // A single extra byte after the two registers makes the translation throw an Exception
            // whose message ends in ": InvalidDataFile", rather than returning a reply.
            Assert.EndsWith(": InvalidDataFile", Assert.Throws<Exception>(() => new TranslateManager().TranslateBinaryData(TranslateType.Hvm100, file)).Message);
        }
    }
}
