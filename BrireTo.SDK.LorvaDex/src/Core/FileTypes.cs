/*
 * Maps a meter model and update kind to an update file type, then maps that file type either to a
 * wildcard pattern with a caption string or back to its update kind. GetFileType looks up the
 * (model, update) pair in one static table, GetFileFilter reads the pattern table, and
 * GetUpdateType turns a file type back into Firmware, Options or IntEt. For example, M730IS with
 * Firmware gives M730Firmware, whose pattern is "*.fw730", and GetUpdateType maps it back to
 * Firmware. GetFilter stands apart: it turns a data-file extension into a filter string.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Legacy;
using LDStrings;

namespace BrireTo.SDK.LorvaDex.Core
{
	public static class FileTypes
	{
		/// <summary>
		/// Several models share one file type; for example, M730, M730IS and MWD730 all give
		/// M730Firmware. Pairs that are absent make GetFileType return Unknown. These include
		/// options for M730IS, MWD730 or HVM100, and IntEt for any model other than M831C and M831.
		/// </summary>
		static Dictionary<(MeterType meterType, UpdateType updateType), UpdateFileType> _updateFileType = new Dictionary<(MeterType meterType, UpdateType updateType), UpdateFileType>
		{
			{(MeterType.M831C, UpdateType.Firmware),	UpdateFileType.M831CFirmware},
			{(MeterType.M730, UpdateType.Firmware),		UpdateFileType.M730Firmware},
			{(MeterType.M730IS, UpdateType.Firmware),	UpdateFileType.M730Firmware},
			{(MeterType.MWD730, UpdateType.Firmware),	UpdateFileType.M730Firmware},
			{(MeterType.M821, UpdateType.Firmware),		UpdateFileType.Mx21Firmware},
			{(MeterType.M721, UpdateType.Firmware),		UpdateFileType.Mx21Firmware},
			{(MeterType.M821SE, UpdateType.Firmware),	UpdateFileType.Mx21Firmware},
			{(MeterType.M721SE, UpdateType.Firmware),	UpdateFileType.Mx21Firmware},
			{(MeterType.M831, UpdateType.Firmware),		UpdateFileType.M831Firmware},
			{(MeterType.LxT, UpdateType.Firmware),		UpdateFileType.LxTFirmware},
			{(MeterType.LxTse, UpdateType.Firmware),	UpdateFileType.LxTFirmware},
			{(MeterType.HVM200, UpdateType.Firmware),	UpdateFileType.Hvm200Firmware},
			{(MeterType.HVM100, UpdateType.Firmware),	UpdateFileType.Hvm100Firmware},

			{(MeterType.M831C, UpdateType.Options),		UpdateFileType.M831COptions},
			{(MeterType.M730, UpdateType.Options),		UpdateFileType.M730Options},
			{(MeterType.M831, UpdateType.Options),		UpdateFileType.M831Options},
			{(MeterType.M821, UpdateType.Options),		UpdateFileType.Mx21Options},
			{(MeterType.M721, UpdateType.Options),		UpdateFileType.Mx21Options},
			{(MeterType.M821SE, UpdateType.Options),	UpdateFileType.Mx21Options},
			{(MeterType.M721SE, UpdateType.Options),	UpdateFileType.Mx21Options},
			{(MeterType.LxT, UpdateType.Options),		UpdateFileType.LxTOptions},
			{(MeterType.LxTse, UpdateType.Options),		UpdateFileType.LxTOptions},
			{(MeterType.HVM200, UpdateType.Options),	UpdateFileType.Hvm200Options},

			{(MeterType.M831C, UpdateType.IntEt),		UpdateFileType.IntEtFirmware},
			{(MeterType.M831, UpdateType.IntEt),		UpdateFileType.IntEtFirmware},
		};

		/// <summary>
		/// M831Options and LxTOptions both use "*.opt", so only their captions tell them apart.
		/// Unknown has no entry here.
		/// </summary>
		static Dictionary<UpdateFileType, (string filter, string caption)> _filter 
			= new Dictionary<UpdateFileType, (string filter, string caption)>
		{
			{UpdateFileType.M831CFirmware,	("*.fw831c", 	String_ID.IDS_FIRMWARE_831C1)},
			{UpdateFileType.M730Firmware,	("*.fw730",		String_ID.IDS_FIRMWARE_730)},
			{UpdateFileType.Mx21Firmware,	("*.fwx21", 	String_ID.IDS_FIRMWARE_X21)},
			{UpdateFileType.M831Firmware,	("831*.rom",	String_ID.IDS_FIRMWARE_831)},
			{UpdateFileType.LxTFirmware,	("LxT*.rom",	String_ID.IDS_FIRMWARE_LXT)},
			{UpdateFileType.Hvm200Firmware,	("*.fwhvm2",	String_ID.IDS_FIRMWARE_HVM200)},
			{UpdateFileType.Hvm100Firmware,	("*.fwhvm1",	String_ID.IDS_FIRMWARE_HVM100)},

			{UpdateFileType.IntEtFirmware,	("831-INT-ET*", String_ID.IDS_FIRMWARE_831INT) },

			{UpdateFileType.M831COptions,	("*.op831c", 	String_ID.IDS_OPTIONS_831C1)},
			{UpdateFileType.M730Options,	("*.op730", 	String_ID.IDS_OPTIONS_730)},
			{UpdateFileType.Mx21Options,	("*.opx21", 	String_ID.IDS_OPTIONS_X21)},
			{UpdateFileType.M831Options,	("*.opt",		String_ID.IDS_OPTIONS_831)},
			{UpdateFileType.LxTOptions,		("*.opt",		String_ID.IDS_OPTIONS_LXT)},
			{UpdateFileType.Hvm200Options,	("*.opHvm2",	String_ID.IDS_OPTIONS_HVM200)},
		};

		public static UpdateFileType GetFileType(MeterType meterType, UpdateType updateType)
		{
			// A (model, update) pair that is not in the table returns Unknown rather than
			// throwing, so callers must test for Unknown themselves.
			var fileType = UpdateFileType.Unknown;
			if( _updateFileType.TryGetValue((meterType, updateType), out var val))
			{
				fileType = val;
			}
			return fileType;
		}
		public static string GetFilter(this string ext)
		{
			var filter = string.Empty;
			// Lowercasing makes the match case-insensitive, and each extension is accepted with or
			// without its leading dot, so ".LD7" and "ld7" both give IDS_FILTER_LD7. Any other
			// extension returns an empty string.
			switch (ext.ToLower())
			{
				case ".slmdl":
				case "slmdl":
					filter = String_ID.IDS_FILTER_SLMDL;
					break;

				case ".ldbin":
				case "ldbin":
					filter = String_ID.IDS_FILTER_LDBIN;
					break;

				case ".hvm1":
				case "hvm1":
					filter = String_ID.IDS_FILTER_HVM1;
					break;

				case ".hvm2":
				case "hvm2":
					filter = String_ID.IDS_FILTER_HVM2;
					break;

				case ".ld7":                
				case "ld7":
                    filter = String_ID.IDS_FILTER_LD7;
					break;
			}
			return filter;
		}

		public static (string filter, string caption) GetFileFilter(UpdateFileType key)
		{
			(string, string) filter = ("","");
			if( _filter.TryGetValue(key, out var val))
			{
				filter = val;
			}
			return filter;
		}

		public static UpdateType GetUpdateType(UpdateFileType uft)
		{
			// Firmware is the starting value, so Unknown and any file type not listed below are
			// reported as Firmware. The explicit Firmware cases only restate that default.
			var utVal = UpdateType.Firmware;
			switch( uft)
			{
				case UpdateFileType.M831CFirmware:
				case UpdateFileType.M831Firmware:
				case UpdateFileType.Mx21Firmware:
				case UpdateFileType.M730Firmware:
				case UpdateFileType.LxTFirmware:
				case UpdateFileType.Hvm200Firmware:
				case UpdateFileType.Hvm100Firmware:
					utVal = UpdateType.Firmware;
					break;
				case UpdateFileType.M831COptions:
				case UpdateFileType.M831Options:
				case UpdateFileType.Mx21Options:
				case UpdateFileType.M730Options:
				case UpdateFileType.LxTOptions:
				case UpdateFileType.Hvm200Options:
					utVal = UpdateType.Options;
					break;

				case UpdateFileType.IntEtFirmware:
					utVal = UpdateType.IntEt;
					break;
			}
			return utVal;
		}
	}
}
