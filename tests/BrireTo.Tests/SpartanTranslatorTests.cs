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

        static byte[] Bytes<T>(T value) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return bytes;
        }

        static byte[] Zero<T>() where T : struct => new byte[Marshal.SizeOf<T>()];

        static DetectorTs_t Det(float leq) => new DetectorTs_t { linear = new LevelTs_t { level = leq.ToLinearSquared() * 100 } };

        // Header, payload, footer; the footer's CRC is off by one for the block of kind badKind.
        static byte[] Block(FileTagSpartan kind, byte[] payload, FileTagSpartan badKind)
        {
            var endTag = kind == FileTagSpartan.ProfileData ? BlockFooterTagSpartan.ETBlock : BlockFooterTagSpartan.ETBlock + (int)kind;
            var crc = Crc.Crc16(0, payload, 0, payload.Length) + (kind == badKind ? 1 : 0);
            return Bytes(new BlockHeaderSpartan_t { starttag = BlockHeaderTagSpartan.STSect + (int)kind, ver = 8, length = payload.Length })
                .Concat(payload).Concat(Bytes(new BlockFooterSpartan_t { crc = crc, endtag = endTag })).ToArray();
        }

        static byte[] Section(FileTagSpartan kind, int ver, params byte[][] blocks) =>
            Bytes(new FileInfoHeaderSpartan_t { name = "run1", tag = BlockHeaderTagSpartan.STSect + (int)kind, ver = ver })
                .Concat(blocks.SelectMany(b => b)).ToArray();

        // A manifest section, an overall section (version 8, the 11 blocks of an 821 run of 100 s
        // at LAeq 80) and a measurement history section (version 2), then the metadata.
        string WriteFile(FileTagSpartan badKind = FileTagSpartan.FileInfo)
        {
            var overall = Section(FileTagSpartan.OverallData, 8,
                Block(FileTagSpartan.DeviceInfo, Bytes(new DeviceInfoSpartan_t { Model = "Spartan 821", SerialNumber = "A1234", FWVersion = "1.300B00", Options = new uint[8] }), badKind),
                Block(FileTagSpartan.SystemSettings, Zero<SysSettingsSpartan_t>(), badKind),
                Block(FileTagSpartan.MeasurementSettings, Zero<MeasSettingsSpartan_t>(), badKind),
                Block(FileTagSpartan.OverallData, Bytes(new OverallDataSpartan_t
                {
                    detectors = new[] { Det(80), Det(90), Det(95) }, twa = new Twa_t[4], startTime = Start, stopTime = Start + 100, overallCount = 100,
                }), badKind),
                Block(FileTagSpartan.ObaData, Zero<ObaData48Bins_t>(), badKind),
                Block(FileTagSpartan.ExceedanceData, Zero<ExcdDataSpartan_t>(), badKind),
                Block(FileTagSpartan.LnData, Zero<LnDataSpartan_t>(), badKind),
                Block(FileTagSpartan.DailyData, Zero<DailyNoise_t>(), badKind),
                Block(FileTagSpartan.ProfileData, new byte[SpartanConstants.ProfileGraphPoints * 4], badKind),
                Block(FileTagSpartan.PreCalData, Zero<PrePostCalSpartan_v2_t>(), badKind),
                Block(FileTagSpartan.PostCalData, Zero<PrePostCalSpartan_v2_t>(), badKind));
            var measHist = Section(FileTagSpartan.MeasurementHistory, 2);
            var entries = new ManifestEntrySpartan_t[22];
            var manifestLength = Marshal.SizeOf<FileInfoHeaderSpartan_t>() + Marshal.SizeOf<ManifestBlockSpartan_t>() + 20;
            entries[0] = new ManifestEntrySpartan_t { tag = (int)FileTagSpartan.OverallData, startOffset = manifestLength, length = overall.Length };
            entries[1] = new ManifestEntrySpartan_t { tag = (int)FileTagSpartan.MeasurementHistory, startOffset = manifestLength + overall.Length, length = measHist.Length };
            var manifest = Section(FileTagSpartan.Manifest, 1,
                Block(FileTagSpartan.Manifest, Bytes(new ManifestBlockSpartan_t { numEntries = 2, entries = entries }), badKind));

            var path = Path.Combine(_dir, "run1.bin");
            File.WriteAllBytes(path, manifest.Concat(overall).Concat(measHist).ToArray());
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
            Assert.Equal("00:01:40", (string)file["overallData"]["RunTime"]);
        }

        [Fact]
        public void ABlockWithAWrongCrcIsLeftOut()
        {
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
