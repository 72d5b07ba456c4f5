using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.Tests
{
    /// <summary>
    /// Meter files the tests build from the project's structs: SLM .ldbin records and .hvm2 files.
    /// </summary>
    internal static class TestFiles
    {
        public const uint Start = 1700000000;

        public static byte[] Bytes<T>(T value) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return bytes;
        }

        public static T Blank<T>() where T : struct => LDConvert.ByteArrayToStruct<T>(new byte[Marshal.SizeOf<T>()]);

        public static byte[] Block(BlockTag tag, int records, params byte[][] payload) =>
            Bytes(new BlockHeader_t { tag = (uint)tag, length = (uint)(Marshal.SizeOf<BlockHeader_t>() + payload.Sum(p => p.Length)), records = (uint)records, ver = 3 })
                .Concat(payload.SelectMany(p => p)).ToArray();

        // The measurement settings of Record: C weighting, title "Site A".
        public static MeasControls_t Meas()
        {
            var meas = Blank<MeasControls_t>();
            meas.SlmFrequencyWeighting.data = (int)WeightingNdx.C;
            meas.OverallTitle.data = "Site A";
            return meas;
        }

        public static byte[] Record(string serial, params byte[][] extra) => Record(serial, (Action<Setup>)null, extra);

        public static byte[] Record(string serial, MeasControls_t meas, params byte[][] extra) => Record(serial, s => s.Meas = meas, extra);

        // What a test may change in the record's header, measurement settings and overall block.
        internal class Setup { public DataFileHeader_t Header; public MeasControls_t Meas; public slm2 Overall; }

        // One record of an 831 in C weighting, linear integration: 3600 s at LCeq 80 dB (LAeq 70) with
        // its system, preferences, measurement, overall (LTm5 after it), noise floor, two
        // measurement-history intervals and a start/stop session log; extra blocks go last.
        public static byte[] Record(string serial, Action<Setup> setup, params byte[][] extra)
        {
            var meas = Meas();
            var sys = Blank<SystemSettings_t>();
            sys.XducerSensitivity.data = 50f;
            var pref = Blank<UserPreferences_t>();
            pref.Language.data = (int)Language.French;
            var overall = Blank<slm2>();
            overall.c.linear.level = 1e8f;
            overall.a.linear.level = 1e7f;
            overall.count = 36000;
            overall.starttime = Start;
            var nf = Blank<NoiseFloor_t>();
            nf.noiseFloor[1] = 1e2f;
            var log = new SessionLog_t { flags = (uint)ActionCause.Start, timestamp = Start, count = 1 };
            var header = new DataFileHeader_t { version = "2.5", serialnum = serial, model = "831", longname = "run", began = Start, ended = Start + 3600, runtime = 3600, nummsmt = 2 };
            header.size = Marshal.SizeOf(header);
            var su = new Setup { Header = header, Meas = meas, Overall = overall };
            setup?.Invoke(su);
            (header, meas, overall) = (su.Header, su.Meas, su.Overall);
            var blocks = new[]
            {
                Bytes(header),
                Block(BlockTag.System, 1, Bytes(sys)),
                Block(BlockTag.Preferences, 1, Bytes(pref)),
                Block(BlockTag.Meas_Props, 1, Bytes(meas), Encoding.ASCII.GetBytes("Setup1".PadRight(16, '\0'))),
                Block(BlockTag.Overall, 1, Bytes(overall), BitConverter.GetBytes(1e9f)),
                Block(BlockTag.NoiseFloor, 1, Bytes(nf)),
                Block(BlockTag.Interval, 2, Bytes(overall), Bytes(Blank<slm2>())),
                Block(BlockTag.SessionLog, 2, Bytes(log), Bytes(new SessionLog_t { flags = (uint)ActionCause.Stop, timestamp = Start + 3600 }))
            };
            return blocks.Concat(extra).SelectMany(b => b).ToArray();
        }

        // The .ldbin container: tag, device, version, record count, each record's length, records.
        public static string LdBin(string dir, string name, int lengthExcess, params byte[][] records)
        {
            var ints = new[] { (int)srmdatatype_e.SRMDATATYPE_Default, (int)DeviceId.FireFly, 1, records.Length }.Concat(records.Select(r => r.Length + lengthExcess));
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, ints.SelectMany(BitConverter.GetBytes).Concat(records.SelectMany(r => r)).ToArray());
            return path;
        }

        // An .hvm2 file as Hvm200Translator reads it: header lines up to "TimeHistory":[, one row
        // per line, "]," and the footer. Units cm/s², 5 s averaging; the second row overloads X.
        public static string Hvm2(string dir, bool withSummary)
        {
            const int start = (int)Start;
            var props = new JObject();
            foreach (var k in "ACCELEROMETER_30 AC_DC_OUTPUT_X_40 AC_DC_OUTPUT_Y_41 AC_DC_OUTPUT_Z_42 DB_REFERENCE_51 INTEGRATION_32 GAIN_X_22 GAIN_Y_23 GAIN_Z_24 OPERATING_MODE_20 SENSITIVITY_X_46 SENSITIVITY_Y_47 SENSITIVITY_Z_48 CAL_LEVEL_49 SUM_FACTOR_KX_34 SUM_FACTOR_KY_35 SUM_FACTOR_KZ_36 WEIGHTING_X_37 WEIGHTING_Y_38 WEIGHTING_Z_39 HAND_ARM_EXPOSURE_RE_52 FULL_OCTAVE_54 THIRD_OCTAVE_55 REPORT_HEADER_0_6 REPORT_HEADER_1_7 REPORT_HEADER_2_8 STORE_RAW_53 BAUD_RATE_9 HISTORY_VALUE_44 PRINT_HISTORY_50".Split(' '))
                props["TAG_" + k] = 0;
            props["TAG_DETECTOR_RATE_21"] = 5;
            props["TAG_DISPLAY_UNIT_31"] = (int)HvmUnits.SelectUnitsCms;
            var summary = new JObject { ["FinishTime"] = start + 10, ["OverUnder"] = 1, ["PESum"] = 7 };
            foreach (var k in new[] { "Aeq", "Amp", "Vdv", "Amin", "Amax" }.SelectMany(p => new[] { "X", "Y", "Z", "Sum" }.Select(a => p + a))
                .Concat(new[] { "A1", "A2", "A4", "A8", "A8Exp", "CFmp" }.SelectMany(p => new[] { "x", "y", "z", "Sum" }.Select(a => p + a)))
                .Concat(new[] { "X", "Y", "Z" }.SelectMany(a => new[] { "OverUnderTime" + a, "OverUnderOccurances" + a })))
                summary[k] = k == "AeqX" ? 0.5 : 0;
            var header = new JObject { ["StartDateTime"] = start, ["UnitName"] = "HVM200", ["Version"] = "1.3", ["SerialNum"] = "2001", ["GeneralNote"] = "a||b" };
            string file = Path.Combine(dir, withSummary ? "run.hvm2" : "cut.hvm2");
            File.WriteAllLines(file, new[]
            {
                "{\"Header\":" + header.ToString(0) + ",",
                "\"TimeHistoryColumns\":{},",
                "\"MeasurementProperties\":{\"MeasProperties\":" + props.ToString(0) + "},",
                "\"TimeHistory\":[",
                Hvm2Row(start, 0),
                "," + Hvm2Row(start + 5, 9),
                "],",
                $"\"Notes\":[{{\"O{start}\":\"overall\"}},{{\"N{start + 5}\":\"bump\"}}],\"EditBands\":[]" + (withSummary ? ",\"Summary\":" + summary.ToString(0) : "") + "}"
            });
            return file;
        }

        // Time, RMS and peak of x, y, z, sum, then VDV, min, max and raw values, then the flags.
        private static string Hvm2Row(int time, int flags) => $"[{time},0.1,0.2,0.3,0.4,1,1,1,2,{string.Join(",", Enumerable.Repeat(0, 15))},{flags}]";
    }
}
