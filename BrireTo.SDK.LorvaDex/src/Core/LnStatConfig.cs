/*
 * Describes the binning of a decibel level histogram: callers set bins per dB and a lower and
 * upper level, and reactive subscriptions derive bin width, span, bin counts and the over-range
 * bin index, recomputing them whenever an input changes. The helpers use these values to turn a
 * bin count back into a level, format levels against the range, count samples into a table and
 * allocate a table of NumLnStatBins entries.
 */
using System;
using System.Reactive.Linq;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class LnStatConfig : ReactiveObject, ILnStatConfig
    {
        public LnStatConfig()
            : this(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB)
        {
        }

        public LnStatConfig(ILDRecord record)
        {
            switch (record.MeterType)
            {
                case MeterType.M831:
                case MeterType.M831C:
                case MeterType.M821:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs the main constructor with the struct's binning values, then also keeps its spectra
        /// count.
        /// </summary>
        public LnStatConfig(LnStatConfig_t lnConfig)
            : this(lnConfig.binsPerdB, lnConfig.lowerdB, lnConfig.upperdB)
        {
            _lnStatConfig = lnConfig;
            _numSpectra   = lnConfig.numSpectra;
        }

        public LnStatConfig(int binsPerdB, float lowerdB, float upperdB)
        {
            // Zero or negative bins per dB are skipped, keeping the old width; 10 bins per dB
            // gives 0.1 dB.
            this.WhenAnyValue(x => x.BinsPerdB)
                            .Where(y => y > 0)
                            .Select(y => 1f / y)
                            .Subscribe(z => BinResolutiondB = z);

            // SpandB changes only when 0 <= LowerdB < UpperdB <= 200; any other pair keeps the
            // previous span.
            this.WhenAnyValue(x => x.UpperdB, x => x.LowerdB)
                            .Where(y => UpperdB > 0 && (UpperdB > LowerdB) && UpperdB <= 200 && LowerdB >= 0 && LowerdB < UpperdB)
                            .Select(y => (UpperdB - LowerdB))
                            .Subscribe(z => SpandB = z);

            // Bins are truncated and capped by SlmConstants.NumStatBins, then one under and one
            // over bin are added under the SlmConstants.NumLnStatBins cap, and OverBin is the last
            // index. For 10 bins per dB from 20 to 140 dB with no cap hit: span 120, 1200 bins,
            // 1202 slots, OverBin 1201.
            this.WhenAnyValue(x => x.BinsPerdB, x => x.SpandB)
                            .Select(y => Math.Min((int)(SpandB * BinsPerdB), SlmConstants.NumStatBins))
                            .Subscribe(z => NumStatBins = z);

            this.WhenAnyValue(x => x.NumStatBins)
                            .Select(y => Math.Min((NumStatBins + 2), SlmConstants.NumLnStatBins))
                            .Subscribe(z => NumLnStatBins = z);

            this.WhenAnyValue(x => x.NumLnStatBins)
                            .Select(y => y - 1)
                            .Subscribe(z => OverBin = z);

            BinsPerdB = binsPerdB;
            LowerdB = lowerdB;
            UpperdB = upperdB;

            MinPercent = SlmConstants.LnMinPercent;
            MaxPercent = SlmConstants.LnMaxPercent;
            UnderBin = 0;
        }

        public int BinsPerdB
        {
            get => _binsPerdB;
            set => this.RaiseAndSetIfChanged(ref _binsPerdB, value);
        }

        public float BinResolutiondB
        {
            get => _binResolutiondB;
            set => this.RaiseAndSetIfChanged(ref _binResolutiondB, value);
        }

        public float LowerdB
        {
            get => _lowerdB;
            set => this.RaiseAndSetIfChanged(ref _lowerdB, value);
        }

        public float UpperdB
        {
            get => _upperdB;
            set => this.RaiseAndSetIfChanged(ref _upperdB, value);
        }

        public float SpandB
        {
            get => _spandB;
            set => this.RaiseAndSetIfChanged(ref _spandB, value);
        }

        public int NumStatBins
        {
            get => _numStatBins;
            set => this.RaiseAndSetIfChanged(ref _numStatBins, value);
        }

        public int NumLnStatBins
        {
            get => _numLnStatBins;
            set => this.RaiseAndSetIfChanged(ref _numLnStatBins, value);
        }

        public int UnderBin
        {
            get => _underBin;
            set => this.RaiseAndSetIfChanged(ref _underBin, value);
        }

        public int OverBin
        {
            get => _overBin;
            set => this.RaiseAndSetIfChanged(ref _overBin, value);
        }

        public float MinPercent
        {
            get => _minPercent;
            set => this.RaiseAndSetIfChanged(ref _minPercent, value);
        }

        public float MaxPercent
        {
            get => _maxPercent;
            set => this.RaiseAndSetIfChanged(ref _maxPercent, value);
        }

        public int NumSpectra
        {
            get => _numSpectra;
            set => this.RaiseAndSetIfChanged(ref _numSpectra, value);
        }

        /// <summary>
        /// Inverts that chain: 1202 bins with over and under bins at 10 per dB from 20 dB gives
        /// 1200 / 10 + 20 = 140. With BinsPerdB at zero the float division yields infinity or NaN.
        /// </summary>
        public float CalculateUpperdB(int numBins, bool hasOverUnder = true)
        {
            return (float)(numBins - (hasOverUnder ? 2 : 0)) / (float)BinsPerdB + LowerdB;
        }

        public ( float Upper, float Lower ) GetRange()
        {
            return ( UpperdB, LowerdB );
        }

        public string GetFormattedLevelWithinRange(float level)
        {
            // For a 20 to 140 dB range, 12 gives "<20", 140 gives ">140" since the upper edge
            // counts as over, and 63.27 gives "63.3".
            return level < LowerdB ? $"<{LowerdB}" :
                    level >= UpperdB ? $">{UpperdB}" :
                        $"{level:F1}";
        }

        /// <summary>
        /// A bin counts only inside both UnderBin..OverBin and the array; the slot is raised in
        /// place on the shared array, while samples is raised on the returned newTable, so callers
        /// should keep that value. A null table returns (false, lnTable).
        /// </summary>
        public ( bool hasBin, LnTable_t newTable ) UpdateLnTableBin(LnTable_t lnTable, int bin)
        {
            ( bool, LnTable_t ) resultTuple = (false, lnTable);

            if (lnTable.table != null)
            {
                resultTuple.Item1 = bin >= UnderBin && bin <= OverBin && bin >= 0 && bin < lnTable.table.Length;
                if (resultTuple.Item1)
                {
                    resultTuple.Item2.samples++;
                    lnTable.table[bin]++;
                }
            }

            return resultTuple;
        }

        /// <summary>
        /// Returns the table with samples zeroed and a new array of NumLnStatBins zeros; call it
        /// after a range change so the table size matches OverBin.
        /// </summary>
        public LnTable_t ResetLnTable(LnTable_t lnTable)
        {
            LnTable_t table = lnTable;
            table.samples = 0;
            table.table   = new int[NumLnStatBins];
            return table;
        }

        private int _binsPerdB;
        private float _binResolutiondB;
        private float _lowerdB;
        private float _upperdB;
        private float _spandB;
        private int _numStatBins;
        private int _numLnStatBins;
        private int _underBin;
        private int _overBin;
        private float _minPercent;
        private float _maxPercent;
        private int _numSpectra;
        private LnStatConfig_t _lnStatConfig;
    }
}
