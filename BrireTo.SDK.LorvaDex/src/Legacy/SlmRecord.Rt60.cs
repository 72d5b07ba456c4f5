using System;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// RT60 (reverberation time) values of the record: decay regression, the ensemble average and
    /// what the workbook reads.
    /// </summary>
    public partial class SlmRecord
    {
        private static readonly float[] Rt60PeriodSeconds = { 0.01f, 0.02f, 0.05f, 0.1f };

        /// <summary>
        /// Seconds between the samples of a decay.
        /// </summary>
        public float GetRT60SamplePeriod()
        {
            var i = (int)Rt60SamplePeriod;
            return i >= 0 && i < Rt60PeriodSeconds.Length ? Rt60PeriodSeconds[i] : Rt60PeriodSeconds[0];
        }

        // In ms; the workbook sets the number and its units in two cells.
        public string GetRT60SamplePeriodAsString() => $"{GetRT60SamplePeriod() * 1000:0}";

        /// <summary>
        /// Fits straight lines to a band's Schroeder curve (dB by sample) by least squares: from
        /// the start to the 20 dB point (T20), to the 30 dB point (T30), and to the first point
        /// 10 dB below the start (EDT). A slope gives the decay time as -60 dB over the slope, in
        /// seconds at the record's sample period. A range of fewer than two points leaves the
        /// results zero.
        /// </summary>
        public void rt60_calc_slopes(float[] curve, Rt60DataLimits_t lims, ref DataLimitsEDT_t edt, int method, ref Rt60Data_t rt)
        {
            if (curve == null || lims.startPoint < 0 || lims.startPoint >= curve.Length) return;
            var period = GetRT60SamplePeriod();
            (rt.slopeT20, rt.interceptT20) = Regress(curve, lims.startPoint, lims.twentydBPoint);
            (rt.slopeT30, rt.interceptT30) = Regress(curve, lims.startPoint, lims.thirtydBPoint);
            edt.startPoint = lims.startPoint;
            edt.tendBPoint = lims.startPoint;
            for (var n = lims.startPoint; n < curve.Length && n <= Math.Max(lims.stopPoint, lims.startPoint); n++)
            {
                edt.tendBPoint = n;
                if (curve[n] <= curve[lims.startPoint] - 10f) break;
            }
            float interceptEdt;
            (rt.slopeEDT, interceptEdt) = Regress(curve, edt.startPoint, edt.tendBPoint);
            rt.T20 = DecayTime(rt.slopeT20, period);
            rt.T30 = DecayTime(rt.slopeT30, period);
            rt.EDT = DecayTime(rt.slopeEDT, period);
        }

        private static float DecayTime(float slope, float period) => slope < 0 ? -60f / slope * period : 0f;

        private static (float slope, float intercept) Regress(float[] y, int first, int last)
        {
            last = Math.Min(last, y.Length - 1);
            var n = last - first + 1;
            if (first < 0 || n < 2) return (0f, 0f);
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            for (var x = first; x <= last; x++)
            {
                sx += x; sy += y[x]; sxx += (double)x * x; sxy += (double)x * y[x];
            }
            var slope = (n * sxy - sx * sy) / (n * sxx - sx * sx);
            return ((float)slope, (float)((sy - slope * sx) / n));
        }

        /// <summary>
        /// Applies the user's choice of decays (metadata) to the events.
        /// </summary>
        public void UpdateDecaysWithMetaData()
        {
            foreach (var d in MetaRec.Rt60DecayBlock.Decays)
                if (d.Key >= 0 && d.Key < Events.Count) Events[d.Key].T2.IncludeInAvg = d.Value;
        }

        /// <summary>
        /// Averages the rows of the decays included in the average (of one position, or all when
        /// posIndex is negative) into the ensemble average at P1.Rx.T2, with the count of decays
        /// at each position. Returns the number of decays averaged.
        /// </summary>
        public int Rt60CalcData(SlmRecord rec, int posIndex = -1)
        {
            var decays = rec.Events.Where(e => e.T2.IncludeInAvg && (posIndex < 0 || e.T2.Position == posIndex)).ToList();
            var avg = rec.P1.Rx.T2;
            var rows = avg.Rt60.stAvg.stSam.data;
            for (var r = 1; r < rows.Length; r++)
                for (var b = 0; b < rows[r].sample.Length; b++)
                    rows[r].sample[b] = decays.Count == 0 ? 0f : decays.Average(e => e.T2.Rt60.stSpl.stSam.data[r].sample[b]);
            var perPos = avg.Rt60.stAvg.decaysPerPosition;
            Array.Clear(perPos, 0, perPos.Length);
            foreach (var e in decays)
                if (e.T2.Position >= 0 && e.T2.Position < perPos.Length) perPos[e.T2.Position]++;
            avg.AverageCount = decays.Count;
            avg.TotalCount = rec.Events.Count;
            avg.Positions = perPos.Count(c => c > 0);
            return decays.Count;
        }

        #region What the workbook reads

        public int GetRT60TotalCount() => P1.Rx.T2.TotalCount;
        public int GetRT60AverageCount() => P1.Rx.T2.AverageCount;
        public int GetRT60Positions() => P1.Rx.T2.Positions;
        public int GetRT60SampleCount() => P1.Rx.T2.SampleCount;

        public int GetRT60DecaysPerPosition(int idx)
        {
            var d = P1.Rx.T2.Rt60.stAvg.decaysPerPosition;
            return idx >= 0 && idx < d.Length ? d[idx] : 0;
        }

        public Rt60Bandwidth GetRT60Bandwidth() => Rt60Bandwidth;

        /// <summary>
        /// The time of sample idx of the decay series.
        /// </summary>
        public float GetRT60SampleTime(int idx) => idx * GetRT60SamplePeriod();

        /// <summary>
        /// The averaged decay level of a band at a sample.
        /// </summary>
        public float GetRT60SampleData(int idx, int bin)
        {
            var f = P1.Rx.T2.Rt60ByTime.freq;
            return f != null && bin >= 0 && bin < f.Length && idx >= 0 && idx < f[bin].sample.Length ? f[bin].sample[idx] : Core.LDConstants.InvalidVal;
        }

        // The third-octave bin of RT60 result bin n.
        private int Rt60ThirdBin(int bin) => Rt60Bandwidth == Rt60Bandwidth.FullOctave ? bin * 3 + 1 : bin;

        /// <summary>
        /// One value of a decay (or of the average): a row of its results for the band, or for
        /// RT60_NORECORD the band's centre frequency in Hz.
        /// </summary>
        public float GetRT60Data(MeasureRt60 t2, Rt60RecType colId, int bin, Rt60Method method)
        {
            if (colId == Rt60RecType.RT60_NORECORD) return (float)SlmConstants.ThirdOctaveHz(Rt60ThirdBin(bin));
            var rows = t2.Rows;
            var r = (int)colId;
            return r < rows.Length && bin >= 0 && bin < rows[r].sample.Length ? rows[r].sample[bin] : Core.LDConstants.InvalidVal;
        }

        /// <summary>
        /// As GetRT60Data on the ensemble average, as text; for RT60_NORECORD the band's label.
        /// </summary>
        public string GetRT60DataAsString(Rt60RecType colId, int bin, Rt60Method method) =>
            colId == Rt60RecType.RT60_NORECORD
                ? SlmConstants.GetObaFrequencyLabel(ObaBandwidth.Third, Rt60ThirdBin(bin))
                : GetRT60Data(P1.Rx.T2, colId, bin, method).ToString("F2");

        /// <summary>
        /// A column heading: the band column for RT60_NORECORD, else the row's name with its units.
        /// </summary>
        public string GetRT60ColumnName(Rt60RecType colId, bool withUnits, bool withMethod)
        {
            if (colId == Rt60RecType.RT60_NORECORD) return withUnits ? "Frequency (Hz)" : "Frequency";
            var name = colId.ToString();
            if (withMethod && (colId == Rt60RecType.T20 || colId == Rt60RecType.T30 || colId == Rt60RecType.EDT))
                name += " (" + GetRT60TriggerMethodAsString() + ")";
            var isTime = colId == Rt60RecType.T20 || colId == Rt60RecType.T30 || colId == Rt60RecType.EDT;
            var isLevel = colId == Rt60RecType.Leq || colId == Rt60RecType.Lmax || colId == Rt60RecType.RT60_BK || colId == Rt60RecType.T20_BkdB || colId == Rt60RecType.T30_BkdB;
            return withUnits && (isTime || isLevel) ? name + (isTime ? " (s)" : " (dB)") : name;
        }

        public string GetRT60TriggerMethodAsString() => Rt60TriggerMethod == Rt60Method.OverallLevel ? "By Level" : "By Time";

        public string GetRT60TriggerSourceAsString() => GetRT60TriggerSourceAsString(Rt60TriggerSource);

        /// <summary>
        /// A frequency setting as text: "Lin", "A", or the band's label.
        /// </summary>
        public string GetRT60TriggerSourceAsString(Frequency f) => f switch
        {
            Frequency.BAND_LIN => "Lin",
            Frequency.BAND_A => "A",
            _ => SlmConstants.GetObaFrequencyLabel(ObaBandwidth.Third, (int)f - 2)
        };

        public string GetRT60NoiseSourceAsString() => Rt60NoiseType switch
        {
            Rt60NoiseType.InternalGenerator => "Internal Generator",
            Rt60NoiseType.External => "External",
            _ => "None"
        };

        /// <summary>
        /// The highest ISO 3382-2 grade (SlmConstants.IsoGrades) whose source-microphone
        /// positions and decays per position the ensemble average reaches. Row and column give
        /// where that grade's limits stand in the table (grade, positions column); the setting
        /// says whether the meter ran the full 120 s method (60 s runs, at least two) or the
        /// 3-second one.
        /// </summary>
        public Rt60MeasurementGrade GetRT60MeasurementGrade(ref int row, ref int col, ref Rt60GradeSetting setting)
        {
            var positions = GetRT60Positions();
            var perPos = P1.Rx.T2.Rt60.stAvg.decaysPerPosition.Where(d => d > 0).DefaultIfEmpty(0).Min();
            setting = Rt60RunTime == Rt60RunTime.Seconds60 && Rt60RunCount >= 2 ? Rt60GradeSetting.Rt60GradeFull120s : Rt60GradeSetting.Rt60GradeIso3Second;
            var grade = Rt60MeasurementGrade.RT60_MEASUREMENT_GRADE_BASIC;
            for (var g = SlmConstants.IsoGrades.Length - 1; g > 0; g--)
                if (positions >= SlmConstants.IsoGrades[g].srcMicPos && perPos >= SlmConstants.IsoGrades[g].decays)
                {
                    grade = (Rt60MeasurementGrade)g;
                    break;
                }
            row = (int)grade;
            col = 1;
            return grade;
        }

        /// <summary>
        /// The index of a grade in SlmConstants.IsoGrades.
        /// </summary>
        public int GetRT60GradeIndex(Rt60MeasurementGrade grade) => (int)grade;

        #endregion
    }
}
