using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// Time History Block and related structures
	/// </summary>
	[Serializable]
	public struct TimeHistoryBlockOverheadV4_t : Interface.ISupportByteArrayConversion
	{
		/// <summary>
		/// V4 header: period is an Int16 and four metric flag masks follow. It adds tmsOffset
		/// compared with the base header.
		/// </summary>
		public UInt32 blockTimeStamp;
		public UInt32 tmsOffset;
		public UInt16 startStopFlags;
		public Int16 period;
		public TimeHistoryMetricFlags metricEnabledFlags;
		public TimeHistoryMetricFlags_B2 metricEnabledFlags2;
		public TimeHistoryMetricFlags_B3 metricEnabledFlags3;
		public TimeHistoryMetricFlags_B4 metricEnabledFlags4;
		public int numRecords;
	}

	/// <summary>
	/// V5 header: startStopFlags widens to 32 bits and period becomes a float, so every later
	/// offset differs from V4. Read with the version given in the block.
	/// </summary>
	[Serializable]
	public struct TimeHistoryBlockOverheadV5_t : Interface.ISupportByteArrayConversion
	{
		public UInt32 blockTimeStamp;       //timestamp for block
		public UInt32 tmsOffset;            //current Tms offset (1 second nominal)
		public UInt32 startStopFlags;   //Run (0), Stop(Stpr(1)), Pause(2), etc..
		public float period;            //the period Enumerator for this block: SpartanTimeHistoryPeriod_t
		public TimeHistoryMetricFlags metricEnabledFlags;   // mask of the enabled metrics for this period.
		public TimeHistoryMetricFlags_B2 metricEnabledFlags2;   // Octave Band Metrics 31.5 thru 1024
		public TimeHistoryMetricFlags_B3 metricEnabledFlags3;   // Octave Band Metrics 2048-8192 (8k)
		public TimeHistoryMetricFlags_B4 metricEnabledFlags4;	// Spare, if needed
		public int numRecords;
	}

	/// <summary>
	/// The common header for all TimeHistory records at the start of each block. This header must always
	/// be the first part of the structure, in the same order, such that this part of the structure can always
	/// be read properly.
	/// 
	/// This should always be multiple of 4 Byte size
	/// </summary>
	[Serializable]
	public struct TimeHistoryBlockOverhead_t : Interface.ISupportByteArrayConversion
	{
		/// <summary>
		/// The base header has only one flag mask. Its period is Int16, so the -1000 code fits but
		/// -10000 for Off does not.
		/// </summary>
		public UInt32 blockTimeStamp;       //timestamp for block
		public UInt16 startStopFlags;   //Run (0), Stop(Stpr(1)), Pause(2), etc..
		public Int16 period;            //the period Enumerator for this block: SpartanTimeHistoryPeriod_t (-1000)
		public TimeHistoryMetricFlags metricEnabledFlags;   // mask of the enabled metrics for this period.
		public int numRecords;
	}
}
