/*
 * Overload tally for one channel: an integer count and a float duration.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
	public struct OverloadInfo_t : Interface.ISupportByteArrayConversion
	{
		public int count;
		public float duration;
	}
}
