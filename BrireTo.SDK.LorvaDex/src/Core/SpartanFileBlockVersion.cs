namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// This enumeration contains values for valid block-parsing (TimeHistory, MeasHistory, Overall, etc.) versions.
	/// This would indicate how many bytes a block skips when parsing the given file. An unknown, or invalid version
	/// (one that does not match total bytes) would prevent the rest of the file from parsing.
	/// </summary>
	public enum SpartanFileBlockVersion : int
	{
		/// <summary>
		/// Values are shared across block kinds, so a value means something only together with the
		/// block type. Many names have the same number and collapse to one name when converted
		/// back.
		/// </summary>
		Unknown			=	0,
		TimeHist1		=	0x01,
		TimeHist2		=	0x02,
		TimeHist3		=	0x03,
		TimeHist4		=	0x04,
		TimeHist5		=	0x05,
		MeasHist1		=	0x01,
		MeasHist2		=	0x02,
		MeasHist3		=	0x03,
		MeasHist4		=	0x04,
		Overall1		=	0x01,
		Overall2		=	0x02,
		Overall3		=	0x03,
		Overall4		=	0x04,
		Overall5		=	0x05,
		Overall6		=	0x06,
		Overall7		=	0x07,
		Overall8		=	0x08,
		Overall9		=	0x09,
		Overall10		=	0x0A,
		Overall11		=	0x0B,
		Overall12		=	0x0C,
		/// <summary>
		/// 0x2e2 is 738, the one version that is not numbered in sequence.
		/// </summary>
		Overall738		=	0x2e2,
		SessLog1		=	0x01,
		SRec1			=	0x01,
		Note1			=	0x01,
		AgencyApproval1	=	0x01
	}
}
