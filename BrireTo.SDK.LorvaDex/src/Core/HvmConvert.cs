/*
 * Converts a raw HVM level to 2^(value/512). Integrated readings are then divided by 10 or 100,
 * and results at or above 1842000000 are capped at that value.
 */
using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
	public class HvmConvert : LDConvert
	{
		public static float GetLevelInMeters(double value, IntMethod integration = IntMethod.None)
		{
			double dBcount = 0;

			var ddVal = (double)value / 512.0;
			// For example, a value of 5120 gives 2^10 = 1024, which becomes 102.4 with Single
			// integration.
			dBcount = Math.Pow(2.0, ddVal);
			if ((integration != IntMethod.None) && (dBcount < 1842000000.0))
			{
				dBcount /= ((integration == IntMethod.Single) ? 10 : 100);
			}
			else if (dBcount >= 1842000000.0)
			{
				dBcount = 1842000000.0;
			}
			return (float)dBcount;
		}
	}
}
