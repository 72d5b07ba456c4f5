/*
 * Builds a Spartan binary file from a manifest section, an overall section and an empty
 * measurement history section, with SpartanMetaRecord adding metadata afterwards, and checks what
 * TranslateManager makes of it. Block frames each payload with a header and a CRC16 footer and can
 * spoil the CRC of one block kind, so the tests see how a single bad block is handled. A bad
 * overall data block is dropped while the rest is kept; a bad manifest leaves no record. The
 * manifest offsets come from the section lengths, so the sections must be joined in the order
 * WriteFile uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TalmeDexStd;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Utilities;
using Xunit;

namespace BrireTo.Tests
{
    public class SpartanTranslatorTests : IDisposable
    {
        const uint Start = 1700000000;
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// An all-zero payload sized to the struct's marshalled size.
        /// </summary>
        static byte[] Zero<T>() where T : struct => new byte[Marshal.SizeOf<T>()];

        /// <summary>
        /// The linear level is the mean square times 100, in step with overallCount = 100 below,
        /// and the translated LAeq reads 80.0.
        /// </summary>
        static DetectorTs_t Det(float leq) => new DetectorTs_t { linear = new LevelTs_t { level = leq.ToLinearSquared() * 100 } };

        // Header, payload, footer; the footer's CRC is off by one for the block of kind badKind.
        static byte[] Block(FileTagSpartan kind, byte[] payload, FileTagSpartan badKind)
        {
            // Profile and range blocks end with the plain ETBlock tag; every other block adds its
            // kind to it.
            var endTag = kind == FileTagSpartan.ProfileData || kind == FileTagSpartan.RangeData ? BlockFooterTagSpartan.ETBlock : BlockFooterTagSpartan.ETBlock + (int)kind;
            // CRC16 over the payload alone, seeded with 0; one is added when kind is badKind, so
            // only that kind's footer fails its check.
            var crc = Crc.Crc16(0, payload, 0, payload.Length) + (kind == badKind ? 1 : 0);
            // The header length is the payload's alone, without header or footer.
            return TestFiles.Bytes(new BlockHeaderSpartan_t { starttag = BlockHeaderTagSpartan.STSect + (int)kind, ver = 8, length = payload.Length })
                .Concat(payload).Concat(TestFiles.Bytes(new BlockFooterSpartan_t { crc = crc, endtag = endTag })).ToArray();
        }

        /// <summary>
        /// Each section header carries the name run1, its kind's tag and its version, followed
        /// directly by its blocks.
        /// </summary>
        static byte[] Section(FileTagSpartan kind, int ver, params byte[][] blocks) =>
            TestFiles.Bytes(new FileInfoHeaderSpartan_t { name = "run1", tag = BlockHeaderTagSpartan.STSect + (int)kind, ver = ver })
                .Concat(blocks.SelectMany(b => b)).ToArray();

        // A manifest section, an overall section (version 8, the 11 blocks of an 821 with the
        // community option, run for 100 s at LAeq 80 with Ln 10/50/90 of LAF and a day of community
        // noise, and a range block) and a measurement history section (version 2), then the metadata.
        string WriteFile(FileTagSpartan badKind = FileTagSpartan.FileInfo, bool withRange = true)
        {
            // The default badKind, FileInfo, is not a kind any Block here is built with, so every
            // CRC matches; the profile's first value, 70, is read back later.
            var profile = new byte[SpartanConstants.ProfileGraphPoints * 4];
            BitConverter.GetBytes(70f).CopyTo(profile, 0);
            // The range block's one item: an overload level (index, type 1, value).
            var range = new byte[SpartanConstants.RangeDataSize * 4];
            // Bytes 0–1, the index, stay 0; type 1 goes at bytes 2–3 and the value 140 at bytes
            // 4–7.
            BitConverter.GetBytes((ushort)1).CopyTo(range, 2);
            BitConverter.GetBytes(140f).CopyTo(range, 4);
            // Version 8 comes back as OverallDataVer.
            var overall = Section(FileTagSpartan.OverallData, 8,
                Block(FileTagSpartan.DeviceInfo, TestFiles.Bytes(new DeviceInfoSpartan_t
                {
                    Model = "Spartan 821", SerialNumber = "A1234", FWVersion = "1.300B00", Options = new[] { (uint)OptionsBank0Flags.COMMUNITY, 0u, 0u, 0u, 0u, 0u, 0u, 0u },
                }), badKind),
                Block(FileTagSpartan.SystemSettings, Zero<SysSettingsSpartan_t>(), badKind),
                Block(FileTagSpartan.MeasurementSettings, TestFiles.Bytes(new MeasSettingsSpartan_t
                {
                    LNEnable = PropOnOff_t.PROP_ON, LNPerc1 = 10, LNPerc2 = 50, LNPerc3 = 90, Dos1ExchangeRate = ExchangeRateId_t.offset,
                    DayTime = 25200, EveningTime = 68400, NightTime = 79200, EveningPenalty = 5, NightPenalty = 10,
                }), badKind),
                Block(FileTagSpartan.OverallData, TestFiles.Bytes(new OverallDataSpartan_t
                {
                    detectors = new[] { Det(80), Det(90), Det(95) }, twa = new Twa_t[4], startTime = Start, stopTime = Start + 100, overallCount = 100,
                }), badKind),
                Block(FileTagSpartan.ObaData, Zero<ObaData48Bins_t>(), badKind),
                Block(FileTagSpartan.ExceedanceData, Zero<ExcdDataSpartan_t>(), badKind),
                Block(FileTagSpartan.LnData, TestFiles.Bytes(new LnDataSpartan_t { lnData = new[] { 75.3f, 70.2f, 65.1f, 0, 0, 0 } }), badKind),
                // Day 60 dB for 15 h, evening 55 dB for 3 h, night 50 dB for 9 h (Ldn) or 6 h (Lden).
                Block(FileTagSpartan.DailyData, TestFiles.Bytes(new DailyNoise_t
                {
                    Ldn_Day = 60f.ToLinearSquared() * 54000, T_Ldn_Day = 54000, Ldn_Night = 50f.ToLinearSquared() * 32400, T_Ldn_Night = 32400,
                    Lden_Day = 60f.ToLinearSquared() * 43200, T_Lden_Day = 43200, Lden_Eve = 55f.ToLinearSquared() * 10800, T_Lden_Eve = 10800,
                    Lden_Night = 50f.ToLinearSquared() * 32400, T_Lden_Night = 32400,
                }), badKind),
                Block(FileTagSpartan.ProfileData, profile, badKind),
                withRange ? Block(FileTagSpartan.RangeData, range, badKind) : new byte[0],
                Block(FileTagSpartan.PreCalData, Zero<PrePostCalSpartan_v2_t>(), badKind),
                Block(FileTagSpartan.PostCalData, Zero<PrePostCalSpartan_v2_t>(), badKind));
            // Version 2 with no blocks at all.
            var measHist = Section(FileTagSpartan.MeasurementHistory, 2);
            // 22 entries are allocated, and numEntries 2 marks only the first two as used.
            var entries = new ManifestEntrySpartan_t[22];
            // manifestLength is the manifest section's full size, so the overall section starts
            // right after it and measurement history after that.
            var manifestLength = Marshal.SizeOf<FileInfoHeaderSpartan_t>() + Marshal.SizeOf<ManifestBlockSpartan_t>() + 20;
            entries[0] = new ManifestEntrySpartan_t { tag = (int)FileTagSpartan.OverallData, startOffset = manifestLength, length = overall.Length };
            entries[1] = new ManifestEntrySpartan_t { tag = (int)FileTagSpartan.MeasurementHistory, startOffset = manifestLength + overall.Length, length = measHist.Length };
            var manifest = Section(FileTagSpartan.Manifest, 1,
                Block(FileTagSpartan.Manifest, TestFiles.Bytes(new ManifestBlockSpartan_t { numEntries = 2, entries = entries }), badKind));

            var path = Path.Combine(_dir, "run1.bin");
            // The order written here must match the offsets in entries[0] and entries[1].
            File.WriteAllBytes(path, manifest.Concat(overall).Concat(measHist).ToArray());
            // Metadata goes after the sections; its user Ann later appears as meter.User, and
            // FileHadMetaRecord reads true.
            var meta = new SpartanMetaRecord(path);
            meta.GeneralBlock.GeneralInfo.User = "Ann";
            Assert.True(meta.WriteToFile());
            return path;
        }

        [Fact]
        public void TranslatesTheSectionsTheManifestLists()
        {
            var (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Spartan, WriteFile());

            Assert.Equal(ServiceResponse.Success, reply.Response);
            var rec = (SpartanRecord)recs.Single();
            Assert.Equal(("Spartan 821", "A1234", "run1", 8), (rec.Model, rec.SerialNumber, rec.DataFileName, rec.OverallDataVer));
            Assert.Equal(Start + 100, rec.OverallData.stopTime);
            Assert.True(rec.FileHadMetaRecord);
            var file = rec.GetOverallDataJson()["OverallFile"];
            Assert.Equal("A1234", (string)file["meter"]["SerialNumber"]);
            Assert.Equal("Ann", (string)file["meter"]["User"]);
            Assert.Equal("80.0", (string)file["overallData"]["LAeq"]);
            // The 100 s run shows as 00:01:40.
            Assert.Equal("00:01:40", (string)file["overallData"]["RunTime"]);
            // The meter's options, its Ln percentiles and its settings as the record shows them.
            Assert.Equal(60.0, (double)file["Community"]["LDN"]);
            Assert.Equal(60.0, (double)file["Community"]["LDEN"]);
            // LN2 pairs the second percentile, 50, with the second Ln value, 70.2, under the LAF
            // label.
            Assert.Equal("LAF 50.0 : 70.2 dB", (string)file["overallData"]["LN2"]);
            // ExchangeRateId_t.offset reads back as 3 dB.
            Assert.Equal("3 dB", (string)file["settings"]["meas"]["Dos1ExchangeRate"]);
            // The range block passed its own check (Success above) and left the profile alone.
            Assert.Equal(140f, rec.NFOverload);
            Assert.Equal(70f, rec.ProfileData[0]);
            // Without a range block, the 11 others are the whole section.
            Assert.Equal(ServiceResponse.Success, new TranslateManager().TranslateBinaryData(TranslateType.Spartan, WriteFile(withRange: false)).Item1.Response);
        }

        [Fact]
        public void ABlockWithAWrongCrcIsLeftOut()
        {
            // Only the OverallData block's CRC is spoiled: the reply is Processed, device info
            // still gives the serial, and the overall data stays at its default with no detectors.
            var (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Spartan, WriteFile(FileTagSpartan.OverallData));
            Assert.Equal(ServiceResponse.Processed, reply.Response);
            var rec = (SpartanRecord)recs.Single();
            Assert.Equal("A1234", rec.SerialNumber);
            Assert.Null(rec.OverallData.detectors);

            // A wrong CRC on the manifest leaves nothing to read.
            (reply, recs) = new TranslateManager().TranslateBinaryData(TranslateType.Spartan, WriteFile(FileTagSpartan.Manifest));
            Assert.Equal(ServiceResponse.BadData, reply.Response);
            Assert.Empty(recs);
        }
    }
}
