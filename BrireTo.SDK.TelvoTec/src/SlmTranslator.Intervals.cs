/*
 * Reads the interval and noise-floor blocks of an SLM file into its SlmRecord.
 * ProcessBlockIntervals splits a block's data into equal records and turns each into an slm2,
 * expanding the older IntPrintRev4 layout through ExpandSimple. ToInterval then picks each
 * interval's levels by the record's weighting, detector, integration and PurOptions settings, so
 * those must already be set on rec. ProcessBlockNoiseFloor copies one NoiseFloor_t into the
 * record's limit and floor fields. Both methods read from the stream's current position, which
 * must be the start of the block's data.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.TelvoTec
{
    public partial class SlmTranslator : TranslatorBase
    {
        /// <summary>
        /// Measurement history: one interval per block record. Interval blocks hold an slm2 per
        /// record; IntPrintRev4 blocks the older SlmLevels_t with its octave and third-octave
        /// levels, expanded into an slm2 as the record's settings place them.
        /// </summary>
        private void ProcessBlockIntervals(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            // Non-SLM records and blocks with no records return before any read, which also keeps
            // the division by numRecords below from dividing by zero.
            if (!(dataRec.Record is SlmRecord rec) || bi.numRecords <= 0) return;

            var simple = bi.type == BlockTag.IntPrintRev4;
            var levSize = Marshal.SizeOf<SlmLevels_t>();
            var bandSize = Marshal.SizeOf<Level_t>();
            // An IntPrintRev4 record is one SlmLevels_t followed by the octave bands and then the
            // third-octave bands, each a Level_t.
            var size = simple ? levSize + bandSize * (SlmConstants.FullOctaveBins + SlmConstants.ThirdOctaveBins) : Marshal.SizeOf<slm2>();
            // Integer division, so dataLen 1000 over 3 records gives 333 bytes a record, and this
            // loop reads 999 of them.
            var recLen = bi.dataLen / bi.numRecords;

            for (var n = 0; n < bi.numRecords && recLen > 0; n++)
            {
                // The buffer is zero-filled and at least the struct's size, so a record shorter
                // than the struct converts with a zeroed tail, while a longer one is read whole
                // but only its leading struct is used.
                var buf = new byte[Math.Max(size, recLen)];
                // A short read stops the loop; the intervals added so far stay in rec.Intervals.
                if (fs.Read(buf, 0, recLen) < recLen) break;

                slm2 c;
                if (simple)
                {
                    c = new slm2();
                    // Band i starts at levSize + i * bandSize: indices below FullOctaveBins are
                    // octave bands, and the next ThirdOctaveBins are third-octave bands.
                    Level_t Band(int i) => LDConvert.ByteArrayToStruct<Level_t>(buf, levSize + i * bandSize);
                    ExpandSimple(dataRec, ref c, LDConvert.ByteArrayToStruct<SlmLevels_t>(buf, 0),
                        Enumerable.Range(0, SlmConstants.FullOctaveBins).Select(Band).ToArray(),
                        Enumerable.Range(SlmConstants.FullOctaveBins, SlmConstants.ThirdOctaveBins).Select(Band).ToArray());
                }
                else
                {
                    c = LDConvert.ByteArrayToStruct<slm2>(buf, 0);
                }

                rec.Intervals.Add(ToInterval(rec, c));
            }
        }

        /// <summary>
        /// An interval's levels chosen by the same weighting, detector and integration rules as
        /// the overall block.
        /// </summary>
        private IntervalInfo ToInterval(SlmRecord rec, slm2 c)
        {
            // Any weighting other than C or Z falls back to A, and any detector other than Impulse
            // or Slow falls back to fast.
            DetectorTs_t Weight(RmsWeightId w) => w == RmsWeightId.C ? c.c : w == RmsWeightId.Z ? c.z : c.a;
            LevelTs_t Det(DetectorTs_t x) => rec.Detector == DetectorId.Impulse ? x.impulse : rec.Detector == DetectorId.Slow ? x.slow : x.fast;
            float Db(float v) => SlmConvert.ToDecibels(v, true);

            // With linear integration the Leq values come from each weighting's linear levels;
            // otherwise they come from the record's detector.
            var linear = rec.Integration == IntegrationMethod.Linear;
            var d = Weight(rec.FrequencyWeighting);
            // Peak and SEA use PeakWeighting, which can differ from the RMS FrequencyWeighting
            // used for d.
            var p = rec.PeakWeighting == PeakWeightId.C ? c.c : rec.PeakWeighting == PeakWeightId.Z ? c.z : c.a;
            var det = Det(d);
            // RunTime divides count by 10, so a count of 36000 gives 3600.
            var info = new IntervalInfo
            {
                StartTime = c.starttime,
                RunTime = c.count / 10f,
                PauseTime = c.pausetime,
                Leq = Db(linear ? d.linear.level : det.level),
                LAeq = Db(linear ? c.a.linear.level : Det(c.a).level),
                LCeq = Db(linear ? c.c.linear.level : Det(c.c).level),
                Lweq = Db(d.linear.level),
                LwIeq = Db(d.impulse.level),
                SEA = Db(p.peak.level),
                Peak = Db(p.peak.max),
                PeakMaxTime = p.peak.tmax,
                Max = Db(det.max),
                MaxTime = det.tmax,
                Min = Db(det.min),
                MinTime = det.tmin,
                // The interval's Ln percentiles are the record's settings.
                LnPercents = (float[])rec.LnValues.Clone()
            };
            // The exposure level of the interval's Leq over its run time, as the LpE column shows it.
            info.SEL = rec.GetSEL(info.Leq, info.RunTime);

            var full = info.FullOctaveSpectra;
            var third = info.ThirdOctaveSpectra;
            // Octave bands load only when PurOptions has bit 0x2 and the slm2 carries octave data;
            // band i is passed as 1 + 3 * i where the third-octave loop passes i, so octave band 2
            // gives 7.
            for (var i = 0; i < SlmConstants.FullOctaveBins && c.octave != null && (rec.PurOptions & 0x00000002) > 0; i++)
            {
                LoadSpectraData(ref full, rec.Detector, 1 + 3 * i, c.octave[i], rec.Integration);
            }
            // Third-octave bands need bit 0x1 of PurOptions and non-null third data.
            for (var i = 0; i < SlmConstants.ThirdOctaveBins && c.third != null && (rec.PurOptions & 0x00000001) > 0; i++)
            {
                LoadSpectraData(ref third, rec.Detector, i, c.third[i], rec.Integration);
            }
            // Properties cannot be passed by ref, so locals went to LoadSpectraData and are stored
            // back here, keeping any replacement it made.
            info.FullOctaveSpectra = full;
            info.ThirdOctaveSpectra = third;
            return info;
        }

        /// <summary>
        /// Noise-floor block: the under-range limits and noise floors of the weightings and bands.
        /// </summary>
        private void ProcessBlockNoiseFloor(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            if (!(dataRec.Record is SlmRecord rec)) return;

            var size = Marshal.SizeOf<NoiseFloor_t>();
            // Reads at most the struct's size and never a negative count; a block of 40 bytes
            // against a 64-byte struct leaves the last 24 bytes zero. Any bytes past the struct
            // are skipped by the Seek, so the stream ends at the block's end.
            var length = Math.Max(0, Math.Min(size, bi.dataLen));
            var buf = new byte[size];
            fs.Read(buf, 0, length);
            if (bi.dataLen > length) fs.Seek(bi.dataLen - length, SeekOrigin.Current);

            var nf = LDConvert.ByteArrayToStruct<NoiseFloor_t>(buf, 0);
            rec.NFUnderRangeLimitsRms = nf.underRangeRms;
            rec.NFUnderRangeLimitsPeak = nf.underRangePeak;
            rec.NFUnderNoiseFloor = nf.noiseFloor;
            rec.UnderRangeLimitsOctave = nf.underRangeOctave;
            rec.UnderRangeLimitsThirdOctave = nf.underRangeThirdOctave;
            rec.NoiseFloorOctave = nf.noiseFloorOctave;
            rec.NoiseFloorThirdOctave = nf.noiseFloorThirdOctave;
        }
    }
}
