/*
 * Calibration record made of a UInt32 date and a float sensitivity, eight bytes in all.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
	public struct PrePostCalSpartan_v1_t : Interface.ISupportByteArrayConversion
	{
		public UInt32 date;
		public float sensitivity;
	}
}
