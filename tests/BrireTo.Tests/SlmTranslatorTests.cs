/*
 * Runs .ldbin and .slmdl files built by the TestFiles helpers through a TranslateManager and
 * checks the reply code, its message and the SlmRecord fields returned. Files go into a fresh temp
 * folder for each test class instance, which xUnit creates per test, and Dispose removes it along
 * with anything the translator wrote there. The cases cover one and two records, an RT60 Schroeder
 * sum, a properties-only pass, overstated and cut files, a bad block header, and a legacy .slmdl
 * written byte by byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TalmeDexStd;
using Xunit;
using static BrireTo.Tests.TestFiles;

namespace BrireTo.Tests
{
    public class SlmTranslatorTests : IDisposable
    {
        /// <summary>
        /// Shares the start time that Record writes, so StartTime can be compared directly.
        /// </summary>
        const uint Start = TestFiles.Start;
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        internal readonly TranslateManager _tm = new TranslateManager();

        /// <summary>
        /// The manager is disposed first; the recursive delete also removes split files such as
        /// two_2.ldbin and the stuck_1.ldbin folder.
        /// </summary>
        public void Dispose() { _tm.Dispose(); Directory.Delete(_dir, true); }

        /// <summary>
        /// lengthExcess is how far the file's length table overstates the bytes written; 0 keeps
        /// the two in agreement.
        /// </summary>
        internal string LdBin(string name, params byte[][] records) => TestFiles.LdBin(_dir, name, 0, records);

        string LdBin(string name, int lengthExcess, params byte[][] records) => TestFiles.LdBin(_dir, name, lengthExcess, records);

        /// <summary>
        /// LINQ Single throws unless exactly one record came back, so every caller also checks the
        /// count.
        /// </summary>
        static SlmRecord Single(Tuple<ServiceReply, System.Collections.Generic.IList<BrireTo.SDK.LorvaDex.Interface.ILDRecord>> r) => (SlmRecord)r.Item2.Single();

        [Fact]
        public void OneRecordFileTranslates()
        {
            var file = LdBin("run.ldbin", Record("1234567"));
            var result = _tm.TranslateBinaryData(TranslateType.Slm, file);

            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            var rec = Single(result);
            // The serial string "1234567" returns as the number 1234567, and LdbinFileName is the
            // name the file was written under.
            Assert.Equal((1234567, "831", MeterType.M831, 2.5f, "run.ldbin"), (rec.SerialNum, rec.Model, rec.MeterType, rec.FWVersion, rec.LdbinFileName));
            Assert.Equal((50f, (int)Language.French, "Setup1", "Site A"), (rec.XducerSensitivity, rec.Language, rec.SetupName, rec.OverallTitle));
            Assert.Equal((RmsWeightId.C, DetectorId.Fast), (rec.FrequencyWeighting, rec.Detector));
            Assert.Equal((80f, 70f, 90f, 3600f, Start), (rec.Leq, rec.LAeq, rec.LTm5, rec.RunTime, rec.StartTime));
            // The session log holds a start and a stop, in that order.
            Assert.Equal(new[] { ActionCause.Start, ActionCause.Stop }, rec.SessionLog.RunRecords.Select(r => r.Type));
            Assert.Equal(1e2f, rec.NFUnderNoiseFloor[1]);
            // Record yields two intervals; the bad-header test relies on this when one added block
            // makes three.
            Assert.Equal(2, rec.Intervals.Count);
            Assert.Equal((80f, 3600f), (rec.Intervals[0].Leq, rec.Intervals[0].RunTime));
        }

        [Fact]
        public void TwoRecordFileIsSplitIntoTwoFiles()
        {
            var meas = Meas();
            (meas.OverallTitle.data, meas.SlmDetector.data) = ("Site B", (int)DetectorNdx.Slow);
            var result = _tm.TranslateBinaryData(TranslateType.Slm, LdBin("two.ldbin", Record("1111111"), Record("2222222", meas)));

            // A split file is reported as Processed rather than Success.
            Assert.Equal(ServiceResponse.Processed, result.Item1.Response);
            var recs = result.Item2.Cast<SlmRecord>().ToArray();
            // Split names add _1 and _2 to the source name in record order, and the files land
            // next to the source.
            Assert.Equal(new[] { (1111111, "two_1.ldbin", "Site A", DetectorId.Fast), (2222222, "two_2.ldbin", "Site B", DetectorId.Slow) },
                recs.Select(r => (r.SerialNum, r.LdbinFileName, r.OverallTitle, r.Detector)));
            Assert.True(File.Exists(Path.Combine(_dir, "two_2.ldbin")));
            // Each record is read whole, the second as well as the first: its setup, overall levels,
            // measurement history and session log.
            Assert.All(recs, r => Assert.Equal(("Setup1", 50f, (int)Language.French, 80f, 70f, 3600f, 80f),
                (r.SetupName, r.XducerSensitivity, r.Language, r.Leq, r.LAeq, r.RunTime, r.Intervals[0].Leq)));
            Assert.All(recs, r => Assert.Equal(new[] { ActionCause.Start, ActionCause.Stop }, r.SessionLog.RunRecords.Select(l => l.Type)));

            // A split file that cannot be written (a folder holds its name) is reported.
            Directory.CreateDirectory(Path.Combine(_dir, "stuck_1.ldbin"));
            result = _tm.TranslateBinaryData(TranslateType.Slm, LdBin("stuck.ldbin", Record("1111111"), Record("2222222")));
            // A folder named stuck_1.ldbin blocks the first split file; the reply is TransferError
            // and names the source file.
            Assert.Equal(ServiceResponse.TransferError, result.Item1.Response);
            Assert.Contains("stuck.ldbin", result.Item1.Message);
        }

        [Fact]
        public void Rt60DecaySchroederSumCountsEachSampleOnce()
        {
            // A 125 Hz decay of three samples, by time; its sum backward from the stop point starts
            // at the last sample's level alone.
            var meas = Meas();
            meas.InstrumentMode.data = (int)InstrumentMode.OneThirdOctaveSpectrum;
            (meas.ObaBandwidth.data, meas.RT60_Bandwidth.data, meas.ExceedanceSpectralTimeHistoryEnable.data) = ((int)ObaBandwidth.Full, (int)Rt60Bandwidth.FullOctave, 1);
            // Lowest and highest frequency are both BAND_125, so only one band carries a decay.
            meas.LowestFrequency.data = meas.HighestFrequency.data = (int)Frequency.BAND_125;
            var decay = Blank<Rt60_SampleT2WithLimits_t>();
            // idxPts index 4 matches bin 4, where eth carries the band's levels; points 1, 2, 2, 2
            // end every range at the last of three samples.
            decay.idxPts[4] = new Rt60DataLimits_t { startPoint = 1, twentydBPoint = 2, thirtydBPoint = 2, stopPoint = 2 };
            // Each time-history sample is a 1f followed by FullOctaveBins floats, zero except bin
            // 4, which holds 1e3, 1e2 and 1e1 in turn.
            var eth = new[] { 1e3f, 1e2f, 1e1f }.SelectMany(v => new[] { 1f }.Concat(Enumerable.Range(0, SlmConstants.FullOctaveBins).Select(b => b == 4 ? v : 0f))).SelectMany(BitConverter.GetBytes).ToArray();
            // ExTHcount 3 declares the three samples that eth holds.
            var file = LdBin("rt60.ldbin", Record("1234567", meas,
                Block(BlockTag.RaRT60, 1, Bytes(new Exceedance_t { ExTHcount = 3 }), Bytes(decay)), Block(BlockTag.EventTimeHist, 1, eth)));

            var ev = Single(_tm.TranslateBinaryData(TranslateType.Slm, file)).Events.Single();
            // sample[2] at the stop point holds the last sample alone; adding 1e2 or 1e3, or
            // counting 1e1 twice, would raise it above 20.
            Assert.Equal(20f, ev.T2.Rt60CalcLines.schroederByFreq[4].sample[2], 3);
        }

        [Fact]
        public void PropertiesOnlyStopsAfterTheSetupBlocks()
        {
            // ExtractProperties returns the setup, while the overall Leq of 80 and the session
            // log's two entries stay unread.
            var result = _tm.ExtractProperties(TranslateType.Slm, LdBin("props.ldbin", Record("1234567")));

            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            var rec = Single(result);
            Assert.Equal(("Setup1", RmsWeightId.C), (rec.SetupName, rec.FrequencyWeighting));
            Assert.NotEqual(80f, rec.Leq);
            Assert.Empty(rec.SessionLog.RunRecords);
        }

        [Fact]
        public void TruncatedFilesAreReported()
        {
            // The length table promises more than the file holds, but every block is whole.
            var result = _tm.TranslateBinaryData(TranslateType.Slm, LdBin("long.ldbin", 100, Record("1234567")));
            // An overstated length is reported as Timeout with the message below, yet the record
            // is complete and Leq reads 80.
            Assert.Equal(ServiceResponse.Timeout, result.Item1.Response);
            Assert.Contains("Success but file was truncated", result.Item1.Message);
            Assert.Equal(80f, Single(result).Leq);

            // Cut inside the session log, which is then missing: a critical section fails.
            var cut = Record("1234567");
            // The last 10 bytes are cut and the table overstates by those same 10, so it still
            // declares the full record's length.
            result = _tm.TranslateBinaryData(TranslateType.Slm, LdBin("cut.ldbin", 10, cut.Take(cut.Length - 10).ToArray()));
            // A missing critical section fails the whole file: GetTimeoutError and no records.
            Assert.Equal(ServiceResponse.GetTimeoutError, result.Item1.Response);
            Assert.Contains("error(s) in critical section(s)", result.Item1.Message);
            Assert.Empty(result.Item2);
        }

        [Fact]
        public void BadBlockHeaderIsSkippedByTheRescan()
        {
            // A header of all 0xFF bytes followed by 8 zero bytes, none of which forms a valid
            // block.
            var bad = Enumerable.Repeat((byte)0xFF, Marshal.SizeOf<BlockHeader_t>()).Concat(new byte[8]).ToArray();
            var rec = Record("1234567");
            var interval = Block(BlockTag.Interval, 1, Bytes(Blank<slm2>()));

            // The rescan finds the interval block after the bad header.
            var result = _tm.TranslateBinaryData(TranslateType.Slm, LdBin("bad.ldbin", rec.Concat(bad).Concat(interval).ToArray()));
            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            // The two intervals of Record plus the one the rescan finds.
            Assert.Equal(3, Single(result).Intervals.Count);

            // With nothing after it, the missing section is named.
            result = _tm.TranslateBinaryData(TranslateType.Slm, LdBin("badend.ldbin", rec.Concat(bad).ToArray()));
            // With nothing after the bad header the file still translates, as Processed, keeping
            // the record read before it.
            Assert.Equal(ServiceResponse.Processed, result.Item1.Response);
            Assert.Contains("bad blocks of data", result.Item1.Message);
            Assert.Equal(80f, Single(result).Leq);
        }

        [Fact]
        public void LegacySlmdlArchivesAndRedirects()
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            void Str(string s)
            {
                // Lengths under 255 take one byte; longer ones write 0xFF and then a ushort, so
                // the 300-character note takes three length bytes.
                if (s.Length < 255) bw.Write((byte)s.Length);
                else { bw.Write((byte)0xFF); bw.Write((ushort)s.Length); }
                bw.Write(Encoding.Latin1.GetBytes(s));
            }
            bw.Write(1); bw.Write(2); bw.Write(2);
            // Eight strings per record: model, serial, firmware and file name, then user, site,
            // job and note, all empty here.
            foreach (var s in new[] { "831", "0000001", "2.3", "a.001", "", "", "", "" }) Str(s);
            // Start time, end time, run time in seconds and a zero word.
            bw.Write(Start); bw.Write(Start + 60); bw.Write(60f); bw.Write(0u);
            // Four zero bytes where the second record gives weighting, peak weighting, detector
            // and integration.
            bw.Write(new byte[4]);
            // Six levels; the first returns as Leq (71) and, in the second record, the last as
            // Peak (110).
            foreach (var f in new[] { 71f, 71f, 75f, 90f, 40f, 110f }) bw.Write(f);
            // Zeros fill the layout the second record uses for three peak times, a percentile
            // count and the Ln table header, leaving the first record with no percentiles or Ln
            // counts.
            bw.Write(new byte[3 * 4 + 4 + 4 + 4]);
            // The second record: a note too long for a one-byte length, its weightings, the peak
            // times, two percentiles and an Ln table.
            foreach (var s in new[] { "831", "0000002", "2.3", "831_Data.001", "user", "site", "job", new string('n', 300) }) Str(s);
            bw.Write(Start); bw.Write(Start + 600); bw.Write(600f); bw.Write(0u);
            bw.Write(new byte[] { (byte)WeightingNdx.A, (byte)WeightingNdx.C, (byte)DetectorNdx.Impulse, (byte)IntegrationMethod.Linear });
            foreach (var f in new[] { 72f, 72f, 75f, 90f, 40f, 110f }) bw.Write(f);
            // Three peak times; the third, Start + 300, becomes PeakMaxTime.
            bw.Write(Start + 100); bw.Write(Start + 200); bw.Write(Start + 300);
            // Two percentiles, 10 and 90; GetLn(0) below asks for the first.
            bw.Write(2); bw.Write(10f); bw.Write(90f);
            // The top 10 % of four samples lies in the highest filled step, so L10 reads 0.3
            // rather than 0.2.
            bw.Write(4); bw.Write(4); foreach (var c in new[] { 0, 0, 2, 2 }) bw.Write(c);
            var slmdl = Path.Combine(_dir, "old.slmdl");
            File.WriteAllBytes(slmdl, ms.ToArray());

            var result = _tm.TranslateBinaryData(TranslateType.SlmXdr, slmdl);
            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            Assert.Equal(new[] { ("0000001", 71f), ("0000002", 72f) }, result.Item2.Cast<SlmRecord>().Select(r => (r.SerialNumber, r.Leq)));
            var rec = (SlmRecord)result.Item2[1];
            // A note length of 300 shows the long-length form was read; RunTimeSeconds is the 600
            // s run as a whole number.
            Assert.Equal((MeterType.M831, 300, 600u), (rec.MeterType, rec.Note.Length, rec.RunTimeSeconds));
            Assert.Equal((DetectorId.Impulse, PeakWeightId.C, 110f, Start + 300), (rec.Detector, rec.PeakWeighting, rec.Peak, rec.PeakMaxTime));
            // L10 of a table whose 4 samples sit at 0.2 and 0.3 dB.
            Assert.Equal(0.3f, rec.GetLn(0), 3);

            // An .slmdl holding an .ldbin goes to the binary translator.
            var file = LdBin("new.slmdl", Record("1234567"));
            // The same SlmXdr type as the legacy file, and the serial number shows the .ldbin
            // record came through.
            result = _tm.TranslateBinaryData(TranslateType.SlmXdr, file);
            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            Assert.Equal(1234567, Single(result).SerialNum);
        }
    }
}
