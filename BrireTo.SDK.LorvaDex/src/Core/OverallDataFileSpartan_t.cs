/*
 * Describes the full overall-data file as one sequential structure packed to four bytes: a single
 * file header, then sixteen block header and footer pairs in declaration order, fifteen of them
 * around a payload. Compared with the V6 and V7 layouts it adds custom report settings, Ln data,
 * daily data, profile and range arrays, a device description block, agency approval and Ln
 * configuration, and uses the non-versioned device, settings and overall payload types and
 * ObaData48Bins_t.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
	[System.Serializable]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
	public struct OverallDataFileSpartan_t : Interface.ISupportByteArrayConversion
	{
		public FileInfoHeaderSpartan_t fileHeader;
		public BlockHeaderSpartan_t deviceInfoHeader;
		public DeviceInfoSpartan_t deviceInfo;
		public BlockFooterSpartan_t deviceInfoFooter;
		public BlockHeaderSpartan_t systemSettingsHeader;
		public SysSettingsSpartan_t systemSettings;
		public BlockFooterSpartan_t systemSettingsFooter;
		public BlockHeaderSpartan_t measurementSettingsHeader;
		public MeasSettingsSpartan_t measurementSettings;
		public BlockFooterSpartan_t measurementSettingsFooter;
		public BlockHeaderSpartan_t customReportSettingsHeader;
		public CustomReportSettingsSpartan_t customReportSettings;
		public BlockFooterSpartan_t customReportSettingsFooter;
		public BlockHeaderSpartan_t overallDataHeader;
		public OverallDataSpartan_t overallData;
		public BlockFooterSpartan_t overallDataFooter;
		public BlockHeaderSpartan_t obaDataHeader;
		public ObaData48Bins_t obaData;
		public BlockFooterSpartan_t obaDataFooter;
		public BlockHeaderSpartan_t excdDataHeader;
		public ExcdDataSpartan_t excdData;
		public BlockFooterSpartan_t excdDataFooter;
		public BlockHeaderSpartan_t lnDataHeader;
		public LnDataSpartan_t lnData;
		public BlockFooterSpartan_t lnDataFooter;
		public BlockHeaderSpartan_t dailyDataHeader;
		public Legacy.DailyNoise_t dailyData;
		public BlockFooterSpartan_t dailyDataFooter;
		public BlockHeaderSpartan_t profileDataHeader;
		/// <summary>
		/// ByValArray with SizeConst 120 stores the profile inline as exactly 120 four-byte floats,
		/// 480 bytes, between its header and footer.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)]
		public float[] profileData;
		public BlockFooterSpartan_t profileDataFooter;
		public BlockHeaderSpartan_t rangeDataHeader;
		/// <summary>
		/// Likewise the range data is inline, 65 floats or 260 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 65)]
		public float[] rangeData;
		public BlockFooterSpartan_t rangeDataFooter;
		public BlockHeaderSpartan_t preCalDataHeader;
		public PrePostCalSpartan_v2_t preCalData;
		public BlockFooterSpartan_t preCalDataFooter;
		/// <summary>
		/// The device description block has a header and footer but no payload field, so the layout
		/// holds only its framing. It sits between pre- and post-calibration, which are therefore
		/// not adjacent here as they are in V6 and V7.
		/// </summary>
		public BlockHeaderSpartan_t deviceDescHeader;
		public BlockFooterSpartan_t deviceDescFooter;
		public BlockHeaderSpartan_t postCalDataHeader;
		public PrePostCalSpartan_v2_t postCalData;
		public BlockFooterSpartan_t postCalDataFooter;
		public BlockHeaderSpartan_t agencyApprovalHeader;
		public Legacy.PTBInfo_t agencyApprovalData;
		public BlockFooterSpartan_t agencyApprovalFooter;
		public BlockHeaderSpartan_t lnConfigHeader;
		public LnStatConfig_t lnConfig;
		public BlockFooterSpartan_t lnConfigFooter;
	}
}
