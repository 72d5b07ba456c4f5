/*
 * Dose criteria settings in fixed declaration order: enable, config and mode, a Title, three
 * weighting and rate choices, then user threshold and criterion values. Title marshals as 16
 * inline characters, so at most 15 fit before the terminator.
 */
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
	[System.Serializable]
	public struct SpartanDoseCriteria_t : Interface.ISupportByteArrayConversion
	{
		public PropOnOff_t Enable;
		public DoseConfig Config;
		public DoseMode_t Mode;

		// Measurement Parameters
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string Title;

		public SpartanWeighting FrequencyWeighting;
		public DetectorSelect_t TimeWeighting;
		public SpartanWeighting PeakWeighting;
		public ExchangeRateId_t ExchangeRate;

		// user define criteria set
		public PropOnOff_t ThresholdEnable;
		public float ThresholdLevel;
		public float CriterionLevel;
		public int CriterionTime;
		public float ShiftTime;
	}
}
