/*
 * Same framed layout as OverallDataFileSpartanV6_t, with a file header and then eight payloads
 * each between a block header and footer, in declaration order with Pack = 4. Here the pre- and
 * post-calibration payloads use the v2 record.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
	[System.Serializable]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
	public struct OverallDataFileSpartanV7_t : Interface.ISupportByteArrayConversion
	{
		public FileInfoHeaderSpartan_t fileHeader;
		public BlockHeaderSpartan_t deviceInfoHeader;
		public DeviceInfoSpartanV1_t deviceInfo;
		public BlockFooterSpartan_t deviceInfoFooter;
		public BlockHeaderSpartan_t systemSettingsHeader;
		public SysSettingsSpartanV3_t systemSettings;
		public BlockFooterSpartan_t systemSettingsFooter;
		public BlockHeaderSpartan_t measurementSettingsHeader;
		public MeasSettingsSpartanV2_t measurementSettings;
		public BlockFooterSpartan_t measurementSettingsFooter;
		public BlockHeaderSpartan_t overallDataHeader;
		public OverallDataSpartanv1_t overallData;
		public BlockFooterSpartan_t overallDataFooter;
		public BlockHeaderSpartan_t obaDataHeader;
		public ObaDataSpartan_t obaData;
		public BlockFooterSpartan_t obaDataFooter;
		public BlockHeaderSpartan_t excdDataHeader;
		public ExcdDataSpartan_t excdData;
		public BlockFooterSpartan_t excdDataFooter;
		public BlockHeaderSpartan_t preCalDataHeader;
		/// <summary>
		/// PrePostCalSpartan_v2_t adds three floats to v1, so each calibration payload is 12 bytes
		/// longer and this struct is 24 bytes longer than the V6 one.
		/// </summary>
		public PrePostCalSpartan_v2_t preCalData;
		public BlockFooterSpartan_t preCalDataFooter;
		public BlockHeaderSpartan_t postCalDataHeader;
		public PrePostCalSpartan_v2_t postCalData;
		public BlockFooterSpartan_t postCalDataFooter;
	}
}
