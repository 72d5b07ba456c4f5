/*
 * All is 0x7F, the OR of the seven single bits 0x01 through 0x40. The members after ALL only alias
 * those bits.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Flags]
	public enum SpartanFileBlock : int
	{
		All				=	0x7F,
		Overall			=	0x01,
		SessionLog		=	0x02,
		Note			=	0x04,
		TimeHistory		=	0x08,
		SoundRecords	=	0x10,
		MeasHist		=	0x20,
		AgencyApproval	=	0x40,
		ALL				=	All,
		SectOverall		=	Overall,
		FileAndOverallHeaders	=	Overall,
		SpartanFileHistMeasHistory	=	MeasHist,
	}
}
