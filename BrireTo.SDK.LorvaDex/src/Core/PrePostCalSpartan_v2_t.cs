/*
 * Extends the v1 calibration record with measured level, calibration level and deviation floats,
 * for twenty bytes in all.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
	public struct PrePostCalSpartan_v2_t : Interface.ISupportByteArrayConversion
	{
		public UInt32 date;
		public float sensitivity;
		public float meas_level;
		public float cal_level;
		public float deviation;
	}
}
