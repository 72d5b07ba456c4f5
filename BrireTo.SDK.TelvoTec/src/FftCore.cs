using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Conversions of the frequency analyser's levels.
    /// </summary>
    public static class FftCore
    {
        /// <summary>
        /// The function that turns a mean-square level into the units the record shows, chosen
        /// by a transducer units word whose upper 16 bits are how values are shown (VsqConvert:
        /// as is, or 10 log in dB); units below zero take the record's transducer units.
        /// </summary>
        public static Func<float, float> GenerateUnitsConversionFunc(SlmRecord rec, int units)
        {
            var u = units < 0 ? rec.XducerUnits : units;
            if ((VsqConvert)(u >> 16) == VsqConvert.Dbx10) return v => SlmConvert.ToDecibels(v, true);
            return v => v;
        }

        /// <summary>
        /// The tones of a spectrum (its average levels) by the ISO 1996-2 engineering method, when
        /// the record asks for tonality. A tone is a line that stands the record's tone seek step
        /// above both neighbours; its lines are those within 6 dB of it, their energy sum over the
        /// window's noise bandwidth is the tone level. The masking noise is the regression line of
        /// the other lines within the regression range (at least the critical band) at the tone,
        /// spread over the critical band. Audibility and adjustment follow ISO 1996-2 (C.3).
        /// </summary>
        public static IList<ToneInfo> FindTones(SlmRecord rec, MeasureFft fft)
        {
            var tones = new List<ToneInfo>();
            var lin = fft.Fft.stLevels.levelAvg;
            var df = fft.GetResolution();
            if (rec.FftTonality == FftTonalityStandard.Off || lin == null || df <= 0) return tones;
            var db = lin.Select(v => SlmConvert.ToDecibels(v, true)).ToArray();
            var enbw = rec.FftWindow == FftWindow.FFT_WINDOW_HANNING ? 1.5f : rec.FftWindow == FftWindow.FFT_WINDOW_FLATTOP ? 3.77f : 1f;
            var seek = rec.GetFftToneSeekDelta();
            var range = Math.Max(rec.GetFftRegressionRange(), 0.5f);
            for (var i = 1; i < db.Length - 1; i++)
            {
                if (db[i] - db[i - 1] < seek || db[i] - db[i + 1] < seek) continue;
                int lo = i, hi = i, lo3 = i, hi3 = i;
                while (lo > 0 && db[lo - 1] >= db[i] - 6f) lo--;
                while (hi < db.Length - 1 && db[hi + 1] >= db[i] - 6f) hi++;
                while (lo3 > 0 && db[lo3 - 1] >= db[i] - 3f) lo3--;
                while (hi3 < db.Length - 1 && db[hi3 + 1] >= db[i] - 3f) hi3++;
                var fc = i * df;
                var bcrit = fc <= 500f ? 100f : 0.2f * fc;
                var f1 = fc <= 500f ? fc - 50f : fc * ((float)Math.Sqrt(1.01) - 0.1f);
                var t = new ToneInfo
                {
                    ToneFreq = fc,
                    ToneLevel = SlmConvert.ToDecibels(Enumerable.Range(lo, hi - lo + 1).Sum(n => lin[n]) / enbw, true),
                    Bw = (hi - lo + 1) * df,
                    Bw3dB = (hi3 - lo3 + 1) * df,
                    BwEff = enbw * df,
                    CriticalBw = bcrit,
                    CritBandStart = Math.Max(0, (int)Math.Round(f1 / df)),
                    CritBandEnd = Math.Min(db.Length - 1, (int)Math.Round((f1 + bcrit) / df))
                };
                // Least squares of the noise lines (dB on frequency) around the tone.
                int first = Math.Max(0, (int)Math.Ceiling((fc - range * bcrit) / df)), last = Math.Min(db.Length - 1, (int)((fc + range * bcrit) / df));
                var noise = Enumerable.Range(first, Math.Max(0, last - first + 1)).Where(n => (n < lo || n > hi) && SlmLegacy.IsValid(db[n])).ToList();
                t.GoodRegLine = noise.Count >= 2;
                if (t.GoodRegLine)
                {
                    double mx = noise.Average(), my = noise.Average(n => (double)db[n]);
                    double sxx = noise.Sum(n => (n - mx) * (n - mx));
                    var slope = sxx > 0 ? noise.Sum(n => (n - mx) * (db[n] - my)) / sxx : 0;
                    t.MaskingNoise = (float)(my + slope * (i - mx) + 10 * Math.Log10(bcrit / t.BwEff));
                }
                else
                    t.MaskingNoise = SlmConstants.InvalidVal;
                t.Audibility = t.ToneLevel - t.MaskingNoise + 2f + (float)Math.Log10(1 + Math.Pow(fc / 502f, 2.5));
                t.Adjustment = t.Audibility > 10f ? 6f : t.Audibility >= 4f ? t.Audibility - 4f : 0f;
                t.GoodToneBw = t.Bw3dB < 0.1f * bcrit;
                t.GoodBEffBw = t.BwEff < 0.05f * bcrit;
                tones.Add(t);
            }
            return tones;
        }
    }
}
