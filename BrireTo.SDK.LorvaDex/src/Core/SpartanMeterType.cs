/*
 * Byte code for each meter model, numbered 0 through 6.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum SpartanMeterType : byte
	{
		M730	=	0x00,
		M730IS	=	0x01,
		MWD730	=	0x02,
		M821	=	0x03,
		M721	=	0x04,
		M821SE	=	0x05,
		M721SE	=	0x06
	}
}
