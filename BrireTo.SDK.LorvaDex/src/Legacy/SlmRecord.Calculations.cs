using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The values computed from the record's data: statistics, exposure, community noise and
    /// calibration.
    /// </summary>
    public partial class SlmRecord
    {
        // Reference pressure (Pa) of the sound exposure in Pa²h.
        private const double RefPressure = 20e-6;

        #region Statistics

        /// <summary>
        /// The table is valid once it holds samples.
        /// </summary>
        public bool IsLnTableValid() => LnInfo.lnTable != null && LnInfo.samples > 0;

        /// <summary>
        /// The level of bin n of the Ln table, in tenths of a dB: from the table's baseDB in the
        /// legacy (.ldbin) layout, from LnLowerdB in the newer one.
        /// </summary>
        public float GetdBFromBin(int bin, bool legacy = true) =>
            (legacy ? LnInfo.baseDB : SlmConstants.LnLowerdB) + bin / (float)SlmConstants.LnBinsPerdB;

        /// <summary>
        /// The level exceeded during LnValues[what] percent of the run, from the Ln table: the
        /// bins are summed from the top down until they hold that share of the samples. Invalid
        /// when the table holds no samples.
        /// </summary>
        public float GetLn(int what, bool legacy = true)
        {
            if (!IsLnTableValid() || what < 0 || what >= LnValues.Length) return LDConstants.InvalidVal;
            var bin = FindPercentileBin(LnValues[what], LnInfo.samples, n => LnInfo.lnTable[n], LnInfo.lnTable.Length);
            return bin < 0 ? LDConstants.InvalidVal : GetdBFromBin(bin, legacy);
        }

        /// <summary>
        /// The same percentile over one band's distribution in the spectral Ln table.
        /// </summary>
        public float CalcLn(float percent, int[,] spectralLns, int band)
        {
            if (spectralLns == null || band < 0 || band >= spectralLns.GetLength(0)) return LDConstants.InvalidVal;
            var bins = spectralLns.GetLength(1);
            long samples = 0;
            for (var n = 0; n < bins; n++) samples += spectralLns[band, n];
            var bin = FindPercentileBin(percent, samples, n => spectralLns[band, n], bins);
            return bin < 0 ? LDConstants.InvalidVal : GetdBFromBin(bin);
        }

        private static int FindPercentileBin(float percent, long samples, Func<int, int> count, int bins)
        {
            if (samples <= 0) return -1;
            var target = percent / 100.0 * samples;
            long sum = 0;
            for (var n = bins - 1; n >= 0; n--)
            {
                sum += count(n);
                if (sum >= target && sum > 0) return n;
            }
            return 0;
        }

        #endregion

        #region Exposure

        /// <summary>
        /// Sound exposure level of the run: Leq plus 10 log of the run time in seconds.
        /// </summary>
        public float GetSEL() => GetSEL(Leq, RunTime);

        /// <summary>
        /// Sound exposure level of a level held for the given seconds.
        /// </summary>
        public float GetSEL(float leq, float seconds)
        {
            if (seconds <= 0 || leq <= LDConstants.InvalidVal) return LDConstants.InvalidVal;
            return (float)(leq + 10 * Math.Log10(seconds));
        }

        /// <summary>
        /// A-weighted sound exposure of the run in Pa²h (hours = 0) or normalised to the given
        /// hours (8 for EA8, 40 for EA40).
        /// </summary>
        public float GetSE(int hours) => GetSE(hours, LAeq, RunTime);

        /// <summary>
        /// Sound exposure in Pa²h of a level held for the given seconds, or normalised to hours.
        /// </summary>
        public float GetSE(int hours, float leq, float seconds)
        {
            if (leq <= LDConstants.InvalidVal) return LDConstants.InvalidVal;
            var t = hours > 0 ? hours : seconds / 3600.0;
            return (float)(RefPressure * RefPressure * Math.Pow(10, leq / 10.0) * t);
        }

        #endregion

        #region Community noise

        // Seconds of the night and evening periods from the day, evening and night start times.
        private int NightSeconds => Wrap(LDConstants.SecondsPerDay - (NightTime - DayTime));
        private int EveningSeconds => Wrap(NightTime - EveningTime);
        private static int Wrap(int t) => t < 0 ? t + LDConstants.SecondsPerDay : t;

        // The daily noise block holds each period's energy sum over its seconds.
        private static float PeriodLevel(float sum, uint seconds) =>
            seconds > 0 ? SlmConvert.ToDecibels(sum / seconds, true) : LDConstants.InvalidVal;

        public float GetLdnDay() => PeriodLevel(DailyNoise.Ldn_Day, DailyNoise.T_Ldn_Day);
        public float GetLdnNight() => PeriodLevel(DailyNoise.Ldn_Night, DailyNoise.T_Ldn_Night);
        public float GetLdenDay() => PeriodLevel(DailyNoise.Lden_Day, DailyNoise.T_Lden_Day);
        public float GetLdenEve() => PeriodLevel(DailyNoise.Lden_Eve, DailyNoise.T_Lden_Eve);
        public float GetLdenNight() => PeriodLevel(DailyNoise.Lden_Night, DailyNoise.T_Lden_Night);

        /// <summary>
        /// Day-night level: the day and penalised night energies weighted by the length of each
        /// period; a period without logged time is left out.
        /// </summary>
        public float GetLdn()
        {
            var night = NightSeconds;
            return CombinePeriods(
                (DailyNoise.Ldn_Day, DailyNoise.T_Ldn_Day, LDConstants.SecondsPerDay - night, 0f),
                (DailyNoise.Ldn_Night, DailyNoise.T_Ldn_Night, night, NightPenalty));
        }

        /// <summary>
        /// Day-evening-night level; the evening is dropped when evening and night together
        /// exceed a day.
        /// </summary>
        public float GetLden()
        {
            var night = NightSeconds;
            var eve = EveningSeconds;
            if (night + eve > LDConstants.SecondsPerDay) eve = 0;
            return CombinePeriods(
                (DailyNoise.Lden_Day, DailyNoise.T_Lden_Day, LDConstants.SecondsPerDay - night - eve, 0f),
                (DailyNoise.Lden_Eve, DailyNoise.T_Lden_Eve, eve, EveningPenalty),
                (DailyNoise.Lden_Night, DailyNoise.T_Lden_Night, night, NightPenalty));
        }

        private static float CombinePeriods(params (float sum, uint time, int period, float penalty)[] periods)
        {
            double energy = 0, total = 0;
            foreach (var p in periods.Where(p => p.time > 0))
            {
                energy += Math.Pow(10, p.penalty / 10.0) * p.sum / p.time * p.period;
                total += p.period;
            }
            return total > 0 && energy > 0 ? SlmConvert.ToDecibels((float)(energy / total), true) : LDConstants.InvalidVal;
        }

        #endregion

        #region Calibration

        /// <summary>
        /// Copies the calibration history block into CalData by calibration type.
        /// </summary>
        public void InitCalHistoryData()
        {
            var data = CalHistory.data ?? new CalData2_t[0];
            for (var n = 0; n < SlmConstants.CalTypes; n++)
                for (var i = 0; i < SlmConstants.CalHists; i++)
                {
                    var k = n * SlmConstants.CalHists + i;
                    CalData[n][i] = k < data.Length ? data[k] : default;
                }
        }

        // The calibrations of the first type that have a date, oldest first.
        private CalData2_t[] Calibrations =>
            CalData[0].Where(c => c.calibrationDate > 0).OrderBy(c => c.calibrationDate).ToArray();

        private static Calibration ToCalibration(CalData2_t? cal) => cal.HasValue
            ? new Calibration
            {
                CalibrationType = CalibrationType.Normal,
                CalibrationDate = cal.Value.calibrationDate,
                CalibrationOffset = cal.Value.offset,
                CalibrationLevel = cal.Value.calLevel,
                CalibrationScale = cal.Value.GetCalScale(),
                PreampType = cal.Value.preampType
            }
            : new Calibration { CalibrationType = CalibrationType.InvalidHme };

        /// <summary>
        /// The last calibration made before the run started; InvalidHme when there is none.
        /// </summary>
        public override Calibration GetPreCalData(bool skipSessionLog = false)
        {
            var cals = Calibrations.Where(c => c.calibrationDate <= StartTime).ToArray();
            return ToCalibration(cals.Length > 0 ? cals.Last() : (CalData2_t?)null);
        }

        public void GetPreCalData(out Calibration cal) => cal = GetPreCalData();

        /// <summary>
        /// The first calibration made after the run ended; InvalidHme when there is none.
        /// </summary>
        public Calibration GetPostCalData()
        {
            var cals = Calibrations.Where(c => EndTime > 0 && c.calibrationDate >= EndTime).ToArray();
            return ToCalibration(cals.Length > 0 ? cals.First() : (CalData2_t?)null);
        }

        public void GetPostCalData(out Calibration cal) => cal = GetPostCalData();

        /// <summary>
        /// A calibration check: its deviation from the standard level, and 1 when that is within
        /// the check tolerance (0 otherwise).
        /// </summary>
        public void GetEACalCheck(CalData2_t check, float standardLevel, ref float deviation, ref float isDevOk)
        {
            deviation = check.calLevel - standardLevel;
            isDevOk = Math.Abs(deviation) <= CalCheckTolerance ? 1f : 0f;
        }

        /// <summary>
        /// The largest deviation (dB) a calibration check may show and still pass.
        /// </summary>
        public const float CalCheckTolerance = 0.5f;

        #endregion
    }
}
