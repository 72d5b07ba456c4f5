/*
 * Fills spreadsheet data for sound level meter exports: one interval history row at a time, and
 * the column layout of the event history table, including the octave-band headings. The row
 * builder writes cells in a fixed order and skips whole groups whose purchased option or setting
 * is off, so its output has to match, in count and order, the headings of the table it is written
 * into. Both methods record column positions in shared lists and fields used later for cell
 * formatting. Those positions are 1-based, the same value as dt.Columns.Count right after a column
 * is added.
 */
using System;
using System.Data;
using System.Linq;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.TalmeDex
{
	public sealed partial class SlmExportXlsx : BaseExportXlsx, ISlmExport
	{
		/// <summary>
		/// Writes one interval into row, starting at the 0-based index col and advancing it past
		/// every cell written, so the caller can see where the row ended. Cells that throw during
		/// conversion are left empty rather than stopping the row.
		/// </summary>
		private void BuildMeasurementHistoryDataRecord(SlmRecord rec, IntervalInfo interval, DataRow row, ref int col)
		{
			var tmpStr = string.Empty;
			var cnv = 0.0f;
			// The list is cleared on every call, so after a call it holds only the three
			// time-of-level positions for the row just built. These positions depend only on
			// record options, so they are the same for every row of one record.
			DateTimeColumns.Clear();
			// GPS columns exist only when the GPS option is purchased and GPS is not switched off.
			// When they exist there are always three: latitude, longitude and altitude.
			if ((rec.PurOptions & (uint)PurchasedOptionFlags.GpsInstalled) > 0 && rec.GPSControl != (byte)GpsMode.Off)
			{
				var isValid = false;
				// For Model831 meters GpsFlags must be at least 3 to count as a fix. Any other
				// meter needs only a non-zero value.
				isValid = rec.MeterType == MeterType.Model831 ? (interval.GpsFlags >= 3 ? true : false) : (interval.GpsFlags > 0 ? true : false);
				if (isValid)
				{
					// Degrees and minutes are formatted as text with three decimals of minutes,
					// e.g. deg 45, min 30.1234 gives 45°30.123'.
					tmpStr = $"{interval.Latitude.deg}°{interval.Latitude.min:F3}\'";
					// Latitude is accepted when degrees fall in -90..180 and minutes in 0 up to
					// but not including 60; otherwise the cell holds the text "Invalid Value".
					var latValid = (interval.Latitude.deg <= 180 && interval.Latitude.deg >= -90 && interval.Latitude.min >= 0f && interval.Latitude.min < 60f);
					row[col++] = latValid ? tmpStr : "Invalid Value";

					// Longitude uses the range -180..360 for degrees, with the same minute range
					// as latitude.
					var lonValid = (interval.Longitude.deg <= 360 && interval.Longitude.deg >= -180 && interval.Longitude.min >= 0f && interval.Longitude.min < 60f);
					tmpStr = $"{interval.Longitude.deg}°{interval.Longitude.min:F3}\'";
					row[col++] = lonValid ? tmpStr : "Invalid Value";

					// Altitude is converted to the record's preferred unit and written as text
					// with one decimal and the unit name.
					cnv = rec.ConvertToPreferredUnits(UnitType.Altitude, interval.Altitude);
					var name = rec.GetPreferredUnits(UnitType.Altitude);
					tmpStr = $"{cnv:F1} {name}";
					row[col++] = tmpStr;
				}
				else
				{
					// Without a valid fix the three GPS cells still get written, so every later
					// column keeps its position.
					row[col++] = "No Sync";
					row[col++] = "No Sync";
					row[col++] = "No Sync";
				}
			}

			// In row[col++] = value, C# evaluates the index before the value, so col advances even
			// when the value throws and the cell stays empty. If the first AddSeconds throws, col
			// has moved past Date only, and the catch moves it past Time too.
			try
			{
				row[col++] = SlmConstants.Epoch.AddSeconds(interval.StartTime);
				row[col++] = SlmConstants.Epoch.AddSeconds(interval.StartTime);
			}
			catch { col++; }
			// Each duration has its own try, so an overflow in one leaves only that cell empty.
			// Total time is run time plus pause time.
			try { row[col++] = TimeSpan.FromSeconds(interval.RunTime + interval.PauseTime); } catch { }
			try { row[col++] = TimeSpan.FromSeconds(interval.RunTime); } catch { }
			try { row[col++] = TimeSpan.FromSeconds(interval.PauseTime); } catch { }

			//add in snapshot column
			if (rec.MeasSnapShotEnable)
			{
				// col is still the 0-based index of the cell about to be written, so col + 1 is
				// its 1-based column number.
				SoundRecordColumn = col + 1;
				row[col++] = "Sound Record " + interval.SRNumber.ToString();
			}
			row[col++] = interval.Leq;
			row[col++] = interval.SEL;
			row[col++] = interval.Min;
			try { row[col++] = SlmConstants.Epoch.AddSeconds(interval.MinTime); } catch { }
			// After the increment, col equals the 1-based number of the time cell just written,
			// e.g. a MinTime written at index 10 leaves col at 11.
			DateTimeColumns.Add(col);
			row[col++] = interval.Max;
			try { row[col++] = SlmConstants.Epoch.AddSeconds(interval.MaxTime); } catch { }
			DateTimeColumns.Add(col);
			row[col++] = interval.Peak;
			try { row[col++] = SlmConstants.Epoch.AddSeconds(interval.PeakMaxTime); } catch { }
			DateTimeColumns.Add(col);

			// Each event counter contributes two cells, its count and then its duration.
			for (var cntr = 0; cntr < SlmConstants.NumEventCounters; cntr++)
			{
				row[col++] = interval.ExceedCnts[cntr].count;
				row[col++] = interval.ExceedCnts[cntr].duration;
			}
			// One TWA cell per dose channel, written only when the dose option is purchased.
			if ((rec.PurOptions & (uint)PurchasedOptionFlags.DoseOption) > 0)
			{
				for (var i = 0; i < SlmConstants.DoseChannels; i++)
				{
					row[col++] = interval.TWA[i];
				}
			}

			for (var idx = 0; idx < SlmConstants.NumLns; idx++)
			{
				row[col++] = interval.LnValues[idx];
			}

			//taktmax, 5 second window
			if (rec.TaktMetricEnable > 0)
			{
				// LTm5 gets a cell only when the takt metric is enabled.
				row[col++] = interval.LTm5;
			}

			// SEA values below InvalidVal are raised to InvalidVal, so the sheet never shows a
			// value under that floor.
			cnv = interval.SEA;
			//check for valid result
			if (cnv < SlmConstants.InvalidVal)
			{
				cnv = SlmConstants.InvalidVal;
			}
			row[col++] = cnv;
			row[col++] = interval.LCeq;
			row[col++] = interval.LAeq;
			// Difference column, LCeq minus LAeq, e.g. 78.4 and 72.1 give 6.3.
			cnv = interval.LCeq - interval.LAeq;
			row[col++] = cnv;

			row[col++] = interval.LwIeq;
			row[col++] = interval.Lweq;
			// Same kind of difference for the two w-weighted levels that come just before it.
			row[col++] = interval.LwIeq - interval.Lweq;

			// Weather cells need both the purchased option and a weather mode other than off.
			// WeatherNew adds pressure, rain and hail cells after the temperature and humidity
			// ones.
			if ((rec.PurOptions & (uint)PurchasedOptionFlags.Weather) > 0)
			{
				if (rec.WeatherOption != WeatherEnable.WeatherOff)
				{
					// A value is converted to preferred units only when it is above InvalidVal and
					// the mode is WeatherNew. Otherwise the validated value is written as it is.
					cnv = ValidateWeatherValue(interval.Weather.WindSpeedAvg);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.HorizontalWindSpeed, cnv);
					}
					row[col++] = cnv;

					cnv = ValidateWeatherValue(interval.Weather.WindSpeedMax);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.HorizontalWindSpeed, cnv);
					}
					row[col++] = cnv;

					cnv = ValidateWeatherValue(interval.Weather.WindSpeedMin);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.HorizontalWindSpeed, cnv);
					}
					row[col++] = cnv;

					// One percentage cell per wind direction bin.
					for (var i = 0; i < SlmConstants.WindDirStatsBins; i++)
					{
						cnv = ValidateWeatherValue(rec.GetWindyDirPercentage(interval.Weather, i));
						row[col++] = cnv;
					}

					var writeStr = string.Empty;
					// The conversion fills writeStr as well as returning a number. Compass mode
					// writes the text, every other mode writes the number, matching the string or
					// float column type chosen for wind direction headings.
					cnv = SlmConvert.ConvertWindDirection(interval.Weather.WindDirMax, rec.WindDirection, ref writeStr);
					if (rec.WindDirection == WindDirection.WindDirCompass)
					{
						row[col++] = writeStr;
					}
					else
					{
						row[col++] = cnv;
					}

					cnv = ValidateWeatherValue(interval.Weather.ADC1Avg);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.AmbientTemperature, cnv);
					}
					row[col++] = cnv;

					cnv = ValidateWeatherValue(interval.Weather.ADC1Max);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.AmbientTemperature, cnv);
					}
					row[col++] = cnv;

					cnv = ValidateWeatherValue(interval.Weather.ADC1Min);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.AmbientTemperature, cnv);
					}
					row[col++] = cnv;

					cnv = ValidateWeatherValue(interval.Weather.ADC2Avg);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.RelativeHumidity, cnv);
					}
					row[col++] = cnv;

					cnv = ValidateWeatherValue(interval.Weather.ADC2Max);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.RelativeHumidity, cnv);
					}
					row[col++] = cnv;

					cnv = ValidateWeatherValue(interval.Weather.ADC2Min);
					//check for valid result
					if (cnv > SlmConstants.InvalidVal && rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = rec.ConvertToPreferredUnits(UnitType.RelativeHumidity, cnv);
					}
					row[col++] = cnv;

					// These cells exist only in WeatherNew mode, and here the InvalidVal test
					// alone decides whether a value is converted.
					if (rec.WeatherOption == WeatherEnable.WeatherNew)
					{
						cnv = ValidateWeatherValue(interval.Weather.ADC3Avg);
						//check for valid result
						if (cnv > SlmConstants.InvalidVal)
						{
							cnv = rec.ConvertToPreferredUnits(UnitType.BarometricPressure, cnv);
						}
						row[col++] = cnv;

						cnv = ValidateWeatherValue(interval.Weather.ADC3Max);
						//check for valid result
						if (cnv > SlmConstants.InvalidVal)
						{
							cnv = rec.ConvertToPreferredUnits(UnitType.BarometricPressure, cnv);
						}
						row[col++] = cnv;

						cnv = ValidateWeatherValue(interval.Weather.ADC3Min);
						//check for valid result
						if (cnv > SlmConstants.InvalidVal)
						{
							cnv = rec.ConvertToPreferredUnits(UnitType.BarometricPressure, cnv);
						}
						row[col++] = cnv;

						cnv = ValidateWeatherValue(interval.Weather.RainTotal);
						//check for valid result
						if (cnv > SlmConstants.InvalidVal)
						{
							cnv = rec.ConvertToPreferredUnits(UnitType.RainAccum, cnv);
						}
						row[col++] = cnv;

						cnv = ValidateWeatherValue(interval.Weather.RainMaxRate);
						//check for valid result
						if (cnv > SlmConstants.InvalidVal)
						{
							cnv = rec.ConvertToPreferredUnits(UnitType.RainRate, cnv);
						}
						row[col++] = cnv;

						// Rain and hail durations are validated but never unit-converted.
						cnv = ValidateWeatherValue(interval.Weather.RainDuration);
						row[col++] = cnv;

						cnv = ValidateWeatherValue(interval.Weather.HailTotal);
						//check for valid result
						if (cnv > SlmConstants.InvalidVal)
						{
							cnv = rec.ConvertToPreferredUnits(UnitType.HailAccum, cnv);
						}
						row[col++] = cnv;

						cnv = ValidateWeatherValue(interval.Weather.HailMaxRate);
						//check for valid result
						if (cnv > SlmConstants.InvalidVal)
						{
							cnv = rec.ConvertToPreferredUnits(UnitType.HailRate, cnv);
						}
						row[col++] = cnv;

						cnv = ValidateWeatherValue(interval.Weather.HailDuration);
						row[col++] = cnv;
					}
				}
			}

			// Overload count and duration are always written, whatever options are set.
			row[col++] = interval.CurrentOverloads.count;
			row[col++] = interval.CurrentOverloads.duration;

			// && binds tighter than ||, so OBA overload cells appear when either the full-octave
			// or the third-octave option is purchased and has a non-zero bandwidth.
			if ((rec.PurOptions & (uint)PurchasedOptionFlags.SpectraOption) > 0 && rec.FullOctaveSpectra.bandWidth > 0 || (rec.PurOptions & (uint)PurchasedOptionFlags.ThirdSpectra) > 0 && rec.ThirdOctaveSpectra.bandWidth > 0)
			{
				row[col++] = interval.CurrentOverloads.OBAcount;
				row[col++] = interval.CurrentOverloads.OBAduration;
			}
			// Full-octave values sit in third-octave-sized arrays. Only indices 1, 4, 7 and so on,
			// below ThirdOctaveBins, are read for each of the overall, max and min spectra.
			if ((rec.PurOptions & (uint)PurchasedOptionFlags.SpectraOption) > 0 && rec.FullOctaveSpectra.bandWidth > 0)
			{
				//overall spectra
				for (var i = 1; i < SlmConstants.ThirdOctaveBins; i += 3)
				{
					row[col++] = interval.FullOctaveSpectra.overallSpectra[i];
				}
				//max spectra
				for (var i = 1; i < SlmConstants.ThirdOctaveBins; i += 3)
				{
					row[col++] = interval.FullOctaveSpectra.maxSpectra[i];
				}
				//min spectra
				for (var i = 1; i < SlmConstants.ThirdOctaveBins; i += 3)
				{
					row[col++] = interval.FullOctaveSpectra.minSpectra[i];
				}
			}

			// Third-octave spectra write every bin, for overall, then max, then min.
			if ((rec.PurOptions & (uint)PurchasedOptionFlags.ThirdSpectra) > 0 && rec.ThirdOctaveSpectra.bandWidth > 0)
			{
				//overall spectra
				for (var i = 0; i < SlmConstants.ThirdOctaveBins; i++)
				{
					row[col++] = interval.ThirdOctaveSpectra.overallSpectra[i];
				}
				//max spectra
				for (var i = 0; i < SlmConstants.ThirdOctaveBins; i++)
				{
					row[col++] = interval.ThirdOctaveSpectra.maxSpectra[i];
				}
				//min spectra
				for (var i = 0; i < SlmConstants.ThirdOctaveBins; i++)
				{
					row[col++] = interval.ThirdOctaveSpectra.minSpectra[i];
				}
			}

			//tonality calculation in interval data
			if ((rec.PurOptions & (uint)PurchasedOptionFlags.ExceedanceTonality) > 0 && (rec.PurOptions & (uint)PurchasedOptionFlags.SpectraOption) > 0
				&& rec.FullOctaveSpectra.bandWidth > 0 && rec.ObaWeightIndex == WeightingNdx.C_weighting)
			{
				var fullOctave = new float[SlmConstants.FullOctaveBins];

				cnv = 0.0f;
				// The same stride of three, starting at index 1, packs full-octave values into a
				// compact array. The loop stops at whichever of FullOctaveBins or ThirdOctaveBins
				// is reached first.
				for (int octBin = 0, thirdOctBin = 1; octBin < SlmConstants.FullOctaveBins && thirdOctBin < SlmConstants.ThirdOctaveBins; octBin++, thirdOctBin += 3)
				{
					fullOctave[octBin] = interval.FullOctaveSpectra.overallSpectra[thirdOctBin];
				}
				cnv = rec.CalcTonality(fullOctave);
				row[col++] = cnv;
			}
		}

		/// <summary>
		/// Adds one float column per band for each spectrum type: eq, then max, then min.
		/// numSpectra caps how many types are used, at most the three labels in str. band chooses
		/// full-octave, third-octave or both, and each group needs its option purchased and a
		/// non-zero bandwidth.
		/// </summary>
		private void AddObaHeadings(SlmRecord rec, DataTable dt, int numSpectra, ObaBandwidth band = ObaBandwidth.AllOBABands)
		{
			var str = new string[3];
			var tmpStr = string.Empty;
			var bandText = string.Empty;
			var ndx = (int)rec.ObaWeightIndex;
			// -1 is passed in place of a detector index when integration is static. This applies
			// only to the eq label; max and min labels always get the record's detector index.
			var detNdx = rec.Integration == IntegrationMethod.Static ? -1 : (int)rec.DetectorIndex;

			// add oba 1/1 columns
			if (ObaBandwidth.FullOctave == band || ObaBandwidth.AllOBABands == band)
			{
				if ((rec.PurOptions & (uint)PurchasedOptionFlags.SpectraOption) > 0 && rec.FullOctaveSpectra.bandWidth > 0)
				{
					str[0] = SlmLegacy.MakeLWeightDetectorString(ndx, detNdx, "eq ", "1/1 L{0}{1}");
					str[1] = SlmLegacy.MakeLWeightDetectorString(ndx, (int)rec.DetectorIndex, "max ", "1/1 L{0}{1}");
					str[2] = SlmLegacy.MakeLWeightDetectorString(ndx, (int)rec.DetectorIndex, "min ", "1/1 L{0}{1}");
					for (var j = 0; j < numSpectra && j < str.Length; j++)
					{
						for (var i = 0; i < SlmConstants.FullOctaveBins; i++)
						{
							bandText = SlmConstants.GetObaFrequencyLabel(ObaBandwidth.FullOctave, i);
							tmpStr = $"{str[j]}{bandText}";
							dt.Columns.Add(tmpStr, typeof(float));
							// The column count passed here is the 1-based position of the column
							// just added, together with the band index.
							AddObaConditionalFormat(ObaBandwidth.FullOctave, dt.Columns.Count, i);
						}
					}
				}
			}
			// add oba 1/3 columns
			if (ObaBandwidth.ThirdOctave == band || ObaBandwidth.AllOBABands == band)
			{
				if ((rec.PurOptions & (uint)PurchasedOptionFlags.ThirdSpectra) > 0 && rec.ThirdOctaveSpectra.bandWidth > 0)
				{
					str[0] = SlmLegacy.MakeLWeightDetectorString(ndx, detNdx, "eq ", "1/3 L{0}{1}");
					str[1] = SlmLegacy.MakeLWeightDetectorString(ndx, (int)rec.DetectorIndex, "max ", "1/3 L{0}{1}");
					str[2] = SlmLegacy.MakeLWeightDetectorString(ndx, (int)rec.DetectorIndex, "min ", "1/3 L{0}{1}");
					for (var j = 0; j < numSpectra && j < str.Length; j++)
					{
						for (var i = 0; i < SlmConstants.ThirdOctaveBins; i++)
						{
							bandText = SlmConstants.GetObaFrequencyLabel(ObaBandwidth.ThirdOctave, i);
							tmpStr = $"{str[j]}{bandText}";
							dt.Columns.Add(tmpStr, typeof(float));
							AddObaConditionalFormat(ObaBandwidth.ThirdOctave, dt.Columns.Count, i);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the empty event history table. A column is added only when the record's options
		/// or its first event's version call for it, and formatting positions are registered as
		/// columns go in. Event versions above 3 add millisecond columns and per-weighting level
		/// columns.
		/// </summary>
		public DataTable BuildEventHistoryDataTable(SlmRecord rec)
		{
			var dt = new DataTable();
			var tmpStr = string.Empty;

			tmpStr = "Record #";
			dt.Columns.Add(tmpStr, typeof(int));

			tmpStr = "Date";
			dt.Columns.Add(tmpStr, typeof(DateTime));

			tmpStr = "Time";
			dt.Columns.Add(tmpStr, typeof(DateTime));

			//The event record version was a 3 byte pad after the record
			//which is now used to track time in milliseconds.
			if (rec is not null)
			{
				// Only the first event's version decides the layout for every row. When
				// millisecond columns are added, _eventTms is set to true, and this method never
				// sets it back to false.
				if (rec.Events?.Any() == true && rec.Events[0].EventRecordVersion is > 3)
				{
					_eventTms = true;
					tmpStr = "Tms";
					dt.Columns.Add(tmpStr, typeof(int));
				}
			}

			tmpStr = "Duration";
			dt.Columns.Add(tmpStr, typeof(TimeSpan));

			var rmsNdx = (int)rec?.RmsWeightIndex;
			// Static integration passes -1 as the detector index for every level label built
			// below.
			var detNdx = rec?.Integration == IntegrationMethod.Static ? -1 : (int)rec?.DetectorIndex;

			var tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "eq");
			tmpStr = tmpstr1;
			dt.Columns.Add(tmpStr, typeof(float));
			// Each level column is followed by a format registration using its 1-based position
			// and the weighting index that chose its label.
			AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx);
			tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "max");
			tmpStr = tmpstr1;
			dt.Columns.Add(tmpStr, typeof(float));
			AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx);

			tmpStr = $"{tmpstr1} Time";
			dt.Columns.Add(tmpStr, typeof(DateTime));
			// Registers the Lmax time column for date-time formatting.
			DateTimeColumns.Add(dt.Columns.Count);

			if (rec is not null)
			{
				if (rec.Events?.Any() == true && rec.Events[0].EventRecordVersion is > 3)
				{
					tmpStr = $"{tmpstr1} Tms";
					dt.Columns.Add(tmpStr, typeof(int));
					// The millisecond column for Lmax is registered for formatting without
					// decimals.
					NoDecimalFormatColumn.Add(dt.Columns.Count);
				}
			}

			var peakNdx = (int)rec.PeakWeightIndex;
			// Peak labels always pass -1, so no detector index goes into them.
			tmpstr1 = SlmLegacy.MakeLWeightDetectorString(peakNdx, -1, "peak (max)");
			tmpStr = tmpstr1;
			dt.Columns.Add(tmpStr, typeof(float));
			var sameAsRms = false;
			AddBroadbandConditionalFormat(rec, dt.Columns.Count, peakNdx, sameAsRms);

			if (rec?.Events?.Any() == true && rec.Events[0].EventRecordVersion is > 3)
			{
				// add A, C or Z weighted columns if different from RMS or Peak
				rmsNdx = 0;
				// DataTable column names must be unique, case aside, and adding a duplicate
				// throws. A leading space keeps a heading apart from the earlier column with the
				// record's own weighting, e.g. if RmsWeightIndex is 1, only the index-1 eq and max
				// headings get the space.
				var addSpaces = rmsNdx == (int)rec?.RmsWeightIndex ? " " : "";

				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "eq");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx);
				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "max");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx);

				peakNdx = 0;
				addSpaces = peakNdx == (int)rec?.PeakWeightIndex ? " " : "";
				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(peakNdx, -1, "peak (max)");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				sameAsRms = false;
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, peakNdx, sameAsRms);

				// Weighting indices 0, 1 and 2 each get an eq, a max and a peak column, in that
				// order.
				rmsNdx = 1;
				addSpaces = rmsNdx == (int)rec?.RmsWeightIndex ? " " : "";
				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "eq");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx);
				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "max");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx);

				peakNdx = 1;
				addSpaces = peakNdx == (int)rec?.PeakWeightIndex ? " " : "";
				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(peakNdx, -1, "peak (max)");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				sameAsRms = false;
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, peakNdx, sameAsRms);

				rmsNdx = 2;
				addSpaces = rmsNdx == (int)rec?.RmsWeightIndex ? " " : "";
				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "eq");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx);
				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "max");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx);

				peakNdx = 2;
				addSpaces = peakNdx == (int)rec?.PeakWeightIndex ? " " : "";
				tmpstr1 = SlmLegacy.MakeLWeightDetectorString(peakNdx, -1, "peak (max)");
				tmpStr = $"{addSpaces}{tmpstr1}";
				dt.Columns.Add(tmpStr, typeof(float));
				sameAsRms = false;
				AddBroadbandConditionalFormat(rec, dt.Columns.Count, peakNdx, sameAsRms);

				// Weather columns exist only for version above 3 events, with the weather option
				// purchased and enabled.
				if ((rec.PurOptions & (uint)PurchasedOptionFlags.Weather) > 0 && rec.WeatherOption != WeatherEnable.WeatherOff)
				{
					var typ = typeof(float);
					var text = string.Empty;
					// Compass mode makes both direction columns strings. Every other mode,
					// including unknown values, keeps them float and adds a unit suffix to the
					// heading.
					switch(rec.WindDirection)
					{
						case WindDirection.WindDirCompass:
							text = " (Compass)";
							typ = typeof(string);
							break;
						case WindDirection.WindDirPercent:
							text = " (% Percent)";
							break;
						case WindDirection.WindDirVolts:
							text = " (V Volts)";
							break;
						case WindDirection.WindDirDegrees:
						default:
							text = " (° Degrees)";
							break;
					}
					var name = string.Empty;
					var unitStr = string.Empty;

					tmpstr1 = "Wind Speed @ Lmax";
					// Wind speed and gust speed share the preferred horizontal wind speed unit in
					// their headings.
					unitStr = $" ({rec.GetPreferredUnits(UnitType.HorizontalWindSpeed)})";
					tmpStr = $"{tmpstr1}{unitStr}";
					dt.Columns.Add(tmpStr, typeof(float));

					tmpStr = $"Wind Dir @ Lmax{text}";
					dt.Columns.Add(tmpStr, typ);

					tmpStr = $"Gust Speed{unitStr}";
					dt.Columns.Add(tmpStr, typeof(float));

					tmpStr = $"Gust Dir{text}";
					dt.Columns.Add(tmpStr, typ);
				}
			}

			tmpStr = "Trig. Level";
			dt.Columns.Add(tmpStr, typeof(int));

			// The sound record column appears only when exceedance audio snapshots are enabled.
			if (rec.EnableExceedAudioSnapshot)
			{
				tmpStr = "Sound Record";
				dt.Columns.Add(tmpStr, typeof(string));
			}

			tmpStr = "Overload";
			dt.Columns.Add(tmpStr, typeof(string));
			// Stores the 1-based positions of both overload columns for later formatting.
			OverloadColumn = dt.Columns.Count;

			tmpStr = "OBA Overload";
			dt.Columns.Add(tmpStr, typeof(string));
			ObaOverloadColumn = dt.Columns.Count;

			// rmsNdx is set back to the record's RMS weighting, since the per-weighting block
			// may have changed it.
			rmsNdx = (int)rec.RmsWeightIndex;
			// Exposure column, formatted with two decimals using the record's RMS weighting.
			tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, "E");
			tmpStr = tmpstr1;
			dt.Columns.Add(tmpStr, typeof(float));
			AddBroadbandConditionalFormat(rec, dt.Columns.Count, rmsNdx, false, FormatType.Decimal2);

			// A second exposure column in Pa²s uses the label template E{0}{1} and the two-decimal
			// format list.
			tmpstr1 = SlmLegacy.MakeLWeightDetectorString(rmsNdx, detNdx, " (Pa²s)", "E{0}{1}");
			tmpStr = tmpstr1;
			dt.Columns.Add(tmpStr, typeof(float));
			TwoDecimalFormatColumn.Add(dt.Columns.Count);

			// Two spectrum types means only the eq and max band headings are added.
			var numSpectra = 2;
			AddObaHeadings(rec, dt, numSpectra);
			return dt;
		}
	}
}
