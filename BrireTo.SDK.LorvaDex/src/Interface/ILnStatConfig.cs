using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Settings for statistical level binning in dB, including the under-range and over-range bins.
    /// </summary>
    public interface ILnStatConfig
    {
        /// <summary>
        /// BinsPerdB and BinResolutiondB are two views of the same setting; for example, 10 bins
        /// per dB means 0.1 dB per bin.
        /// </summary>
        int BinsPerdB { get; set; }
        float BinResolutiondB { get; set; }
        float LowerdB { get; set; }
        float UpperdB { get; set; }
        float SpandB { get; set; }
        int NumStatBins { get; set; }
        int NumLnStatBins { get; set; }
        /// <summary>
        /// UnderBin and OverBin are the indexes of the catch bins for out-of-range levels.
        /// </summary>
        int UnderBin { get; set; }
        int OverBin { get; set; }
        float MinPercent { get; set; }
        float MaxPercent { get; set; }

        /// <summary>
        /// Returned as decibels above the default 20µPa reference level.
        /// </summary>
        /// <param name="numBins">The number of bins</param>
        /// <param name="hasOverUnder">True if the bin count includes 2 extra bins</param>
        /// <returns>Bin max as db</returns>
        float CalculateUpperdB(int numBins, bool hasOverUnder = true);

        (float Upper, float Lower) GetRange();

        /// <summary>
        /// Returns the level in db. Or Exceeds, Under, or N/A if applicable.
        /// </summary>
        /// <param name="level">The level in db.</param>
        /// <returns>The level or indicator how it exceeds range.</returns>
        string GetFormattedLevelWithinRange(float level);

        (bool hasBin, LnTable_t newTable) UpdateLnTableBin(LnTable_t lnTable, int bin);
    }
}
