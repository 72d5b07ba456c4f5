/*
 * Maps a whole overall-data file onto one fixed-layout structure: a file header followed by eight
 * payloads, each wrapped in its own block header and block footer. Field declaration order is the
 * byte order.
 */
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// Pack = 4 aligns each field to at most four bytes, so inserting, removing or reordering any
	/// field shifts the offset of every block after it.
	/// </summary>
	[System.Serializable]
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
	public struct OverallDataFileSpartanV6_t : Interface.ISupportByteArrayConversion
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
		/// Both calibration blocks use the two-field v1 record, and that is the only difference
		/// from OverallDataFileSpartanV7_t.
		/// </summary>
		public PrePostCalSpartan_v1_t preCalData;
		public BlockFooterSpartan_t preCalDataFooter;
		public BlockHeaderSpartan_t postCalDataHeader;
		public PrePostCalSpartan_v1_t postCalData;
		public BlockFooterSpartan_t postCalDataFooter;
	}
}
