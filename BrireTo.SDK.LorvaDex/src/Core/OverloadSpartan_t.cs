/*
 * Pairs two OverloadInfo_t tallies, one named slm and one named oba.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
	public struct OverloadSpartan_t : Interface.ISupportByteArrayConversion
	{
		public OverloadInfo_t slm;
		public OverloadInfo_t oba;
	}
}
