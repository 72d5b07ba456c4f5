#region

using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;

#endregion

namespace BrireTo.SDK.TelvoTec
{
    /// <inheritdoc cref="TranslatorBase" />
    public partial class SlmTranslator : TranslatorBase, ISlmTranslator
    {
        #region PROTECTED METHODS

        /// <summary>
        ///     Gets setup parameters (controls data).
        /// </summary>
        /// <remarks>
        ///     This routine will retrieve the measurement setup parameters (controls).
        ///     Since these parameters could have changed over time a measurement
        ///     may have multiple blocks of setup parameters. This routine
        ///     uses the current block info to position to the correct block of the file.
        ///     Result is copied to the record data members.
        /// </remarks>
        private void ProcessBlockControls(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            // Hook to modern record
            var rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                MeasControls_t c;
                c = new MeasControls_t();

                // Get data length
                var length = Marshal.SizeOf(c);
                // The stored data length includes the trailing 16-byte setup name, so the struct
                // part is dataLen minus 16; a negative result is clamped to zero by the next line.
                var remaining = bi.dataLen - 16;
                // Reads no more than the struct size and no more than the block holds; when the
                // block is shorter, the unread tail of the buffer stays zero, so those fields keep
                // their default values.
                var readLength = Math.Max(0, Math.Min(length, remaining));

                // Read structure
                byte[] buffer = new byte[length];
                // The buffer is always allocated at full struct size, so ByteArrayToStruct below
                // never runs past its end even when only part of it is filled.
                fs.Read(buffer, 0, readLength);

                // Fixup in case if read block is smaller than struct
                if (remaining > length)
                    fs.Seek(remaining - length, SeekOrigin.Current);

                // Get setup name
                byte[] bname = new byte[16];
                // The setup name is read only after any surplus struct bytes have been skipped, so
                // the stream must sit exactly at the name's position; changing the seek above
                // would shift the name.
                fs.Read(bname, 0, bname.Length);
                // Forces a terminator in the last byte so the string conversion stops inside the
                // 16-byte array even when the file stores no terminator.
                bname[15] = 0x00;
                rec.SetupName = LDConvert.ByteArrayToString(bname);

                // retrieve the setup data
                c = LDConvert.ByteArrayToStruct<MeasControls_t>(buffer, 0);

                // Runs before any field is copied, so every value below sees the model-corrected
                // controls rather than the raw file values.
                CorrectControlsForModel(dataRec, ref c);

                // Copy the full properties
                rec.MeasProperties = c;
                // Also store the info
                rec.MeasPropsVersion = bi.ver;
                // Stores the size the file actually carried (dataLen minus 16), not the managed
                // struct size; the two differ when the file version is newer or older than this
                // struct.
                rec.MeasPropsStructSize = remaining;

                // Transfer to record.
                rec.MeasurementPeriod = c.IntervalTime.data;

                rec.SlmGain = c.SlmGain.data;             // 0..5 for 30..80 dB
                rec.AudioCompression = c.AudioCompression.data;

                rec.RmsWeightIndex = (WeightingNdx)c.SlmFrequencyWeighting.data;      // 0..3 => A,C,Z,B
                rec.PeakWeightIndex = (WeightingNdx)c.SlmPeakFrequencyWeighting.data; // 0..3 => A,C,Z,B
                rec.DetectorIndex = (DetectorNdx)c.SlmDetector.data;     // 0..3 => Fast,Slow,Unweighted,Impulse

                rec.FrequencyWeighting = rec.GetRmsWeightId((WeightingNdx)c.SlmFrequencyWeighting.data);
                rec.PeakWeighting = rec.GetPeakWeightId((WeightingNdx)c.SlmPeakFrequencyWeighting.data);
                rec.Detector = rec.GetDetectorId((DetectorNdx)c.SlmDetector.data);

                rec.OverallTitle = c.OverallTitle.data;                           // Measurement Title

                // == Alert Adjustments ========================
                for (var i = 0; i < SlmConstants.DoseChannels; i++)
                {
                    rec.Dose[i].doseName = c.DoseName[i].data;
                    rec.Dose[i].threshEnable = c.DoseThresholdEnable[i].data != 0;
                    rec.Dose[i].exchRate = (byte)c.DoseExRate[i].data;
                    rec.Dose[i].threshold = c.DoseThreshold[i].data;     // dBs
                    rec.Dose[i].critLevel = c.DoseCriterionLevel[i].data;         // dBs
                    rec.Dose[i].critDuration = c.DoseCriterionTime[i].data;      // hrs
                }

                rec.SplTrig1 = c.EventLevel[0].data;
                rec.SplTrig2 = c.EventLevel[1].data;
                rec.PeakTrig1 = c.EventLevel[2].data;
                rec.PeakTrig2 = c.EventLevel[3].data;
                rec.PeakTrig3 = c.EventLevel[4].data;
                for (var i = 0; i < SlmConstants.NumMarkers; i++)
                    rec.MarkerNames[i] = c.MarkerNames[i].data;

                // == Spectra Channels =========================
                rec.ObaBandWidth = (ObaBandwidth)c.ObaBandwidth.data;
                rec.SamplePeriod = (TimeHistoryPeriod)c.TimeHistoryPeriod.data;    // 0=Off, 1=100ms, 2=500ms, 3=1s, 4=2s ...

                // Time History options
                rec.THMngr.THFlags1 = c.TimeHistoryOptions1.data;
                rec.THMngr.THFlags2 = c.TimeHistoryOptions2.data;
                rec.THMngr.THFlags3 = c.TimeHistoryOptions3.data;

                // Bit 0x20 of PurOptions must be set and time history must be enabled in the
                // controls; otherwise every time-history count is forced to zero so no
                // time-history values are expected.
                if ((rec.PurOptions & 0x00000020) > 0 && c.TimeHistoryEnable.data > 0)
                    rec.THMngr.SetNumVals();        // THFlags need to be set before calling this
                else
                {
                    rec.THMngr.NumOba11Vals = 0;    // set to zero -- no time history
                    rec.THMngr.NumOba13Vals = 0;    // set to zero -- no time history
                    rec.THMngr.NumFloatVals = 0;    // set to zero -- no time history
                }

                // == Calculations =============================
                rec.Integration = (IntegrationMethod)c.IntegrationInput.data;
                #region Patch bandwidth in Spectra

                // Update bandwidth for spectral array. Logarithmic spectra (bank of filters)
                // does not depend on type of analysis - this is why fix bandwidth to linear.
                var os = rec.FullOctaveSpectra;
                os.range = c.ObaRange.data;
                os.bandWidth = 0;
                // Values 1 and 3 both mark a full-octave bandwidth, and 3 also marks a
                // third-octave one below, so a single setting can enable both spectra.
                if (c.ObaBandwidth.data == 1 || c.ObaBandwidth.data == 3 /* Full obitave (old proc) , full octave */)
                    os.bandWidth = 1;
                os.type = SlmConstants.FullOctave;
                // The spectra property returns a struct copy, so the edited copy has to be
                // assigned back or the changes are lost.
                rec.FullOctaveSpectra = os;       // copy back

                var to = rec.ThirdOctaveSpectra;
                to.range = c.ObaRange.data;
                to.bandWidth = 0;
                if (c.ObaBandwidth.data == 2 || c.ObaBandwidth.data == 3 /* Third Octave (old proc), 1/3rd Full Octave */)
                    to.bandWidth = 1;
                to.type = SlmConstants.ThirdOctave;

                rec.ThirdOctaveSpectra = to;      // copy back
                #endregion

                for (var i = 0; i < SlmConstants.NumLns; i++) rec.LnValues[i] = c.Percentiles.data[i];

                rec.DayTime = c.DayTime.data;
                rec.EveningTime = c.EveningTime.data;
                rec.NightTime = c.NightTime.data;
                rec.EveningPenalty = c.EveningPenalty.data;
                rec.NightPenalty = c.NightPenalty.data;

                rec.MeasSnapShotEnable = c.SaveMsmtAudioSnapshot.data != 0;
                rec.MeasSnapShotPeriod = c.MsmtAudioSnapshotPeriod.data;
                rec.EnableExceedAudioSnapshot = c.SaveExcdAudioSnapshot.data != 0;
                rec.ExcSnapShotPeriod = c.ExcdAudioSnapshotPeriod.data;
                rec.SnapShotPreTrig = c.ExcdAudioSnapshotPreTriggerPeriod.data;
                rec.ExcdTHSpectra = c.ExceedanceSpectralTimeHistoryEnable.data;
                rec.ExcdTHPeriod = (TimeHistoryPeriod)c.ExceedanceTimeHistoryPeriod.data;
                rec.MeasSpectralLn = c.SpectralLnMode.data;
                rec.ExcdTHCount = c.EventTHCount.data;
                rec.ExcdTHPreCount = c.EventTHPreCount.data;

                rec.ObaWeightIndex = (WeightingNdx)c.ObaWeighting.data;
                rec.WindScale = c.WindScale.data;
                rec.WindUnits = c.WindUnits.data;
                rec.WindDirection = (WindDirection)c.WindDirection.data;
                rec.WindThreshold = c.WindThreshold.data;
                rec.WindExcdLevel = c.WindExcdLevel.data;
                rec.WindHysteresis = c.WindHysteresis.data;
                rec.WindPause = c.WindPause.data;
                rec.ADC1Scale = c.ADC1Scale.data;
                rec.ADC1Offset = c.ADC1Offset.data;
                rec.ADC1Units = c.ADC1Units.data;
                rec.ADC1Description = c.ADC1Description.data;
                rec.ADC2Scale = c.ADC2Scale.data;
                rec.ADC2Offset = c.ADC2Offset.data;
                rec.ADC2Units = c.ADC2Units.data;
                rec.ADC2Description = c.ADC2Description.data;

                rec.WeatherOption = (WeatherEnable)c.EnableWeather.data;

                rec.ObaMaxSpectra = c.ObaMaxSpectrumMode.data;

                // == Instrument Modes =========================
                rec.Mode = (InstrumentMode)c.InstrumentMode.data;

                // Mode-specific settings are read only for modes from Slm to RT60 inclusive; any
                // other value is replaced with Slm and these fields keep their previous values.
                if (rec.Mode >= InstrumentMode.Slm && rec.Mode <= InstrumentMode.RT60)
                {
                    rec.ExitTime = c.ExitTime.data;

                    rec.LoBand = (Frequency)c.LowestFrequency.data;
                    rec.HiBand = (Frequency)c.HighestFrequency.data;

                    rec.Rt60NoiseType = (Rt60NoiseType)c.RT60_NoiseType.data;        // 0=None, 1=InternalGenenerator, 2=External
                    rec.Rt60Attenuation = c.RT60_NoiseAttenuation.data;                  // dB
                    rec.Rt60TriggerMethod = (Rt60Method)c.RT60_Method.data;             // 0=By Time, 1=By Level
                    rec.Rt60TriggerSource = (Frequency)c.RT60_TriggerSource.data;          // 0=Lin, 1=A, 2=C
                    rec.Rt60TriggerLevel = c.RT60_TriggerLevel.data;                    // dB
                    rec.Rt60Bandwidth = (Rt60Bandwidth)c.RT60_Bandwidth.data;            // 0=1 Band, 1=1/3 Band, 2=wideband
                    rec.Rt60BuildTime = c.RT60_BuildTime.data;                       // seconds
                    rec.Rt60RunTime = (Rt60RunTime)c.RT60_RunTime.data;                // 0=15s, 1=30s, 2=60s
                    rec.Rt60RunCount = c.RT60_RunCount.data;                         // 1 to 99
                    rec.Rt60SamplePeriod = (Rt60SamplePeriod)c.RT60_ByTimeSamplePeriod.data;    // 1r to 4s

                    rec.Rt60SaveAverage = c.RT60_SaveAverageTimeSeries.data;
                    rec.Rt60SaveAll = c.RT60_SaveAllTimeSeries.data;


                    //
                    // FFT Sections
                    //
                    rec.FftWindow = (FftWindow)c.FFT_WindowType.data;            // 0=Rectangle, 1=Hanning, 2=Flat Top
                    rec.FftFreqSpan = (FftFrequencySpan)c.FFT_FreqSpan.data;          // 0=10Hz, 1=20Hz. 2=50Hz ... 9=5k, 10=10K, 11=45K, 12=46K, 13=96K
                    rec.FftLines = (FftLines)c.FFT_NumLines.data;             // 400 Lines

                    rec.FftRunMode = (FftRunMode)c.FFT_RunMode.data;              // 0=Off, 1=Lin, 3=RT60, 4=Tone Seek

                    rec.FftTonality = (FftTonalityStandard)c.Tonality_1996_2.data;      // 0=Off, 1=R1998, 2=R2007
                    rec.ToneSeekDelta = (FftToneSeekDelta)c.ToneSeekDelta.data;         // 0=By_2Hz, 1=By_1Hz

                    rec.RegressionRange = (FftRegressionRange)c.RegressionSpan.data;       // 0=Off, 1=10 UFL ... 5=50 UFL

                    rec.RunTimer = c.RunTimer.data;

                    //
                    // Start Section
                    //
                    rec.MeasHistEnabled = c.MeasurementHistoryEnable.data;     // Measurement History Enabled
                    rec.MeasCounts = c.MeasurementCounter.data;    // Measurement History Count

                    rec.ObaRange = (ObaRange)c.ObaRange.data;
                    // Vaisala can only be controled on 820
                    rec.VaisalaHeaterState = (HeaterState)c.VaisalaHeaterState.data;
                    rec.VaisalaHeaterEnaTime = c.VaisalaHeaterEnaTime.data;
                    rec.VaisalaHeaterDisTime = c.VaisalaHeaterDisTime.data;
                }
                else
                    rec.Mode = InstrumentMode.Slm;

                // These alert trigger fields exist only in block version 19 and later; in older
                // files the bytes are not valid for them.
                if (bi.ver >= 19)
                {
                    rec.MeasAlertTriggerSource = c.MeasAlertTriggerSource.data;
                    rec.MeasAlertTriggerLevel = c.MeasAlertTriggerLevel.data;
                }
            }
        }

        /// <summary>
        ///     Get the calibration history.
        /// </summary>
        /// <remarks>
        ///     This routine will retrieve the Calibration history.
        ///     <para>
        ///         Result is copied to the record data members.
        ///     </para>
        /// </remarks>
        private void ProcessBlockCal(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            // Hook to modern record
            var rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                CalHistory_t c;                      // Cal history result.

                c = new CalHistory_t();                 // Cal history result.

                // Get data length
                var size = Marshal.SizeOf(c);
                // Calibration history has no trailing name, so the full dataLen is compared with
                // the struct size; a shorter block leaves the remaining struct fields zero.
                var length = Math.Max(0, Math.Min(size, bi.dataLen));
                // define buffer
                byte[] buffer = new byte[size];
                // Read buffer
                fs.Read(buffer, 0, length);
                // Fixup in case if read block is smaller than struct
                if (bi.dataLen > length)
                    fs.Seek(bi.dataLen - length, SeekOrigin.Current);

                // Copy block of data (struct) to class
                c = LDConvert.ByteArrayToStruct<CalHistory_t>(buffer, 0);

                // finally - copy data to the container
                rec.OldCalData = c;
            }
        }

        /// <summary>
        ///     Get the overall results.
        /// </summary>
        /// <remarks>
        ///     This routine will retrieve the overall results.
        ///     <para>
        ///         Result is copied to the record data members.
        ///     </para>
        /// </remarks>
        private void ProcessBlockOverall(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            // Hook to modern record
            var rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                slm2 c;                                      // Slm2 structure block of buffer to retrieve.

                c = new slm2();

                // Get data length
                var size = Marshal.SizeOf(c);
                // Same clamped read as the other blocks: a short block leaves the struct tail
                // zero, a long block is skipped past after the read.
                var length = Math.Max(0, Math.Min(size, bi.dataLen));
                // define buffer
                byte[] buffer = new byte[size];
                // Read buffer
                fs.Read(buffer, 0, length);
                // Fixup in case if read block is smaller than struct
                if (bi.dataLen > length)
                    fs.Seek(bi.dataLen - length, SeekOrigin.Current);

                // Copy block of data ( struct ) to class
                c = LDConvert.ByteArrayToStruct<slm2>(buffer, 0);

                // finally - copy data to the container
                rec.AnyData = c;

                #region Parse result into the record
                DetectorTs_t d;
                // Any RMS weighting other than A, C or Z falls back to the A-weighted results.
                switch (rec.FrequencyWeighting)
                {
                    case RmsWeightId.A:
                        d = c.a;
                        break;
                    case RmsWeightId.C:
                        d = c.c;
                        break;
                    case RmsWeightId.Z:
                        d = c.z;
                        break;
                    default:
                        d = c.a;
                        break;
                }
                // hook on peak weighting
                DetectorTs_t p;      // Represents the peak weighting actually selected.
                // Peak Off reads the A-weighted set, the same set used by the default branch.
                switch (rec.PeakWeighting)
                {
                    case PeakWeightId.Off:
                        p = c.a;
                        break;
                    case PeakWeightId.C:
                        p = c.c;
                        break;
                    case PeakWeightId.Z:
                        p = c.z;
                        break;
                    default:
                        p = c.a;
                        break;
                }

                LevelTs_t detector;           // represents the detector actually selected
                // hook on detector
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        detector = d.impulse;
                        break;
                    case DetectorId.Fast:
                        detector = d.fast;
                        break;
                    case DetectorId.Slow:
                        detector = d.slow;
                        break;
                    default:
                        detector = d.fast;
                        break;
                }

                // Bit 0x02 of PurOptions enables full-octave spectra; bit 0x01 below enables
                // third-octave spectra.
                if ((rec.PurOptions & 0x00000002) > 0)
                {
                    /* offset to the band to copy from */
                    var b = 1;
                    // Starting at bin 1 and stepping by 3 places each full-octave value on the
                    // matching third-octave bin; for example, source entries 0, 1, 2 go to bins 1,
                    // 4, 7.
                    var j = b;
                    var icopy = 0;
                    while (j < SlmConstants.ThirdOctaveBins)
                    {
                        // The old full octave spectra was a subset of 1/3 octave spectra data.
                        // Using the center frequency, copy out every third value into the full octave
                        // spectra instance.
                        Detector_t spec;
                        spec = c.octave[icopy];
                        var s = rec.FullOctaveSpectra;
                        LoadSpectraData(ref s, rec.Detector, j, spec, rec.Integration);
                        // The spectra property is a struct copy, so it is written back after each
                        // bin is loaded.
                        rec.FullOctaveSpectra = s;
                        j = j + 1 * 3;
                        icopy++;
                    }

                }

                if ((rec.PurOptions & 0x00000001) > 0)
                {
                    var b = 0;
                    var j = b;
                    var icopy = 0;
                    // Fills every third-octave bin in order, with source index and bin index
                    // advancing together.
                    while (j < SlmConstants.ThirdOctaveBins)
                    {
                        Detector_t spec;
                        spec = c.third[icopy];
                        var s = rec.ThirdOctaveSpectra;
                        LoadSpectraData(ref s, rec.Detector, j, spec, rec.Integration);
                        rec.ThirdOctaveSpectra = s;
                        j++;
                        icopy++;
                    }
                }
                // A zero start time in the block keeps the start time already held in the record.
                rec.StartTime = c.starttime > 0 ? c.starttime : rec.StartTime;
                rec.EndTime = c.endtime;
                // The count is stored in tenths of a second; for example, a count of 36000 gives a
                // run time of 3600 seconds.
                rec.RunTime = c.count / 10f;
                rec.PauseTime = c.pausetime;
                // Overwrites any preamp name with a single space.
                rec.PreampName = " ";
                rec.Peak = SlmConvert.ToDecibels(p.peak.max, true);
                if (rec.Integration == IntegrationMethod.Linear)
                {
                    // With linear integration Leq comes from the linear results of the chosen
                    // weighting, not from the selected detector.
                    rec.Leq = SlmConvert.ToDecibels(d.linear.level, true);
                }
                else
                {
                    rec.Leq = SlmConvert.ToDecibels(detector.level, true);
                }

                rec.Min = SlmConvert.ToDecibels(detector.min, true);
                rec.Max = SlmConvert.ToDecibels(detector.max, true);
                rec.MaxTime = detector.tmax;
                rec.MinTime = detector.tmin;
                rec.PeakMaxTime = p.peak.tmax;
                // SEA is taken from the peak-weighting set, not the RMS weighting set.
                rec.SEA = SlmConvert.ToDecibels(p.peak.level, true);
                if (rec.Integration == IntegrationMethod.Linear)
                {
                    rec.LAeq = SlmConvert.ToDecibels(c.a.linear.level, true);
                    rec.LCeq = SlmConvert.ToDecibels(c.c.linear.level, true);
                }
                else
                {
                    switch (rec.Detector)
                    {
                        case DetectorId.Impulse:
                            rec.LAeq = SlmConvert.ToDecibels(c.a.impulse.level, true);
                            rec.LCeq = SlmConvert.ToDecibels(c.c.impulse.level, true);
                            break;
                        case DetectorId.Fast:
                            rec.LAeq = SlmConvert.ToDecibels(c.a.fast.level, true);
                            rec.LCeq = SlmConvert.ToDecibels(c.c.fast.level, true);
                            break;
                        case DetectorId.Slow:
                            rec.LAeq = SlmConvert.ToDecibels(c.a.slow.level, true);
                            rec.LCeq = SlmConvert.ToDecibels(c.c.slow.level, true);
                            break;
                        // An unknown detector gives invalid LAeq and LCeq here, although the
                        // shared detector selection above falls back to Fast.
                        default:
                            rec.LAeq = LDConstants.InvalidVal;
                            rec.LCeq = LDConstants.InvalidVal;
                            break;
                    }
                }

                // The last four bytes of the block hold the LTm5 value; the seek is absolute from
                // the block start, so it does not depend on how many struct bytes were read.
                fs.Seek(bi.start + bi.len - 4, SeekOrigin.Begin);
                var lt5d = new byte[FloatSize];
                fs.Read(lt5d, 0, FloatSize);
                var lt5 = BitConverter.ToSingle(lt5d, 0);
                rec.LTm5 = SlmConvert.ToDecibels(lt5, true);

                // Impulse and linear levels always use the RMS weighting set, whatever detector is
                // selected.
                rec.LwIeq = SlmConvert.ToDecibels(d.impulse.level, true);
                rec.Lweq = SlmConvert.ToDecibels(d.linear.level, true);

                #endregion

            }

        }


        /// <summary>
        /// Same layout and selection rules as ProcessBlockOverall, but every level passes through
        /// the frequency-analysis unit conversion instead of a plain decibel conversion.
        /// </summary>
        private void ProcessBlockOverallFFT(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            // Hook to modern record
            var rec = dataRec.Record as SlmRecord;
            if (rec == null) return;

            slm2 c;                                      // Slm2 structure block of buffer to retrieve.

            c = new slm2();

            // Get data length
            var size = Marshal.SizeOf(c);
            var length = Math.Max(0, Math.Min(size, bi.dataLen));

            // define buffer
            byte[] buffer = new byte[size];
            // Read buffer
            fs.Read(buffer, 0, length);
            // Fixup in case if read block is smaller than struct
            if (bi.dataLen > length) { fs.Seek(bi.dataLen - length, SeekOrigin.Current); }

            // The conversion function is built from the record's current settings, so the controls
            // block must already have been applied to the record.
            Func<float, float> convertToUnits = FftCore.GenerateUnitsConversionFunc(rec, -1);
            
            // Copy block of data ( struct ) to class
            c = LDConvert.ByteArrayToStruct<slm2>(buffer, 0);

            // finally - copy data to the container
            rec.AnyData = c;

            #region Parse result into the record
            DetectorTs_t d;
            switch (rec.FrequencyWeighting)
            {
                case RmsWeightId.A:
                    d = c.a;
                    break;
                case RmsWeightId.C:
                    d = c.c;
                    break;
                case RmsWeightId.Z:
                    d = c.z;
                    break;
                default:
                    d = c.a;
                    break;
            }
            // hook on peak weighting
            DetectorTs_t p;      // Represents the peak weighting actually selected.
            switch (rec.PeakWeighting)
            {
                case PeakWeightId.Off:
                    p = c.a;
                    break;
                case PeakWeightId.C:
                    p = c.c;
                    break;
                case PeakWeightId.Z:
                    p = c.z;
                    break;
                default:
                    p = c.a;
                    break;
            }

            LevelTs_t detector;           // represents the detector actually selected
            // hook on detector
            switch (rec.Detector)
            {
                case DetectorId.Impulse:
                    detector = d.impulse;
                    break;
                case DetectorId.Fast:
                    detector = d.fast;
                    break;
                case DetectorId.Slow:
                    detector = d.slow;
                    break;
                default:
                    detector = d.fast;
                    break;
            }

            // Full-octave values land on third-octave bins 1, 4, 7 and so on, the same mapping as
            // in the overall block.
            if ((rec.PurOptions & 0x00000002) > 0)
            {
                /* offset to the band to copy from */
                var b = 1;
                var j = b;
                var icopy = 0;
                while (j < SlmConstants.ThirdOctaveBins)

                {
                    // The old full octave spectra was a subset of 1/3 octave spectra data.
                    // Using the center frequency, copy out every third value into the full octave
                    // spectra instance.
                    Detector_t spec;
                    spec = c.octave[icopy];
                    var s = rec.FullOctaveSpectra;
                    LoadSpectraData(ref s, rec.Detector, j, spec, rec.Integration);
                    rec.FullOctaveSpectra = s;
                    j = j + 1 * 3;
                    icopy++;
                }
            }

            if ((rec.PurOptions & 0x00000001) > 0)
            {
                var b = 0;
                var j = b;
                var icopy = 0;
                while (j < SlmConstants.ThirdOctaveBins)
                {
                    Detector_t spec;
                    spec = c.third[icopy];
                    var s = rec.ThirdOctaveSpectra;
                    LoadSpectraData(ref s, rec.Detector, j, spec, rec.Integration);
                    rec.ThirdOctaveSpectra = s;
                    j++;
                    icopy++;
                }
            }

            // Some adjustments are required to use same calculations as in RMS spectra (if assume that 
            // RMS spectra is a gold standard).

            rec.StartTime = c.starttime > 0 ? c.starttime : rec.StartTime;
            rec.EndTime = c.endtime;
            // The count is in tenths of a second, the same as in the overall block.
            rec.RunTime = c.count / 10f;
            rec.PauseTime = c.pausetime;
            rec.PreampName = " ";

            // Every level below uses the unit conversion so the results follow the same
            // calculation as the RMS spectra.
            rec.Peak = convertToUnits(p.peak.max);

            if (rec.Integration == IntegrationMethod.Linear)
            {
                rec.Leq = convertToUnits(d.linear.level);
            }
            else
            {
                rec.Leq = convertToUnits(detector.level);
            }

            rec.Min = convertToUnits(detector.min);
            rec.Max = convertToUnits(detector.max);
            rec.MaxTime = detector.tmax;
            rec.MinTime = detector.tmin;
            rec.PeakMaxTime = p.peak.tmax;
            rec.SEA = convertToUnits(p.peak.level);
            if (rec.Integration == IntegrationMethod.Linear)
            {

                rec.LAeq = convertToUnits(c.a.linear.level);
                rec.LCeq = convertToUnits(c.c.linear.level);
            }
            else
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        rec.LAeq = convertToUnits(c.a.impulse.level);
                        rec.LCeq = convertToUnits(c.c.impulse.level);
                        break;
                    case DetectorId.Fast:
                        rec.LAeq = convertToUnits(c.a.fast.level);
                        rec.LCeq = convertToUnits(c.c.fast.level);
                        break;
                    case DetectorId.Slow:
                        rec.LAeq = convertToUnits(c.a.slow.level);
                        rec.LCeq = convertToUnits(c.c.slow.level);
                        break;
                    default:
                        rec.LAeq = LDConstants.InvalidVal;
                        rec.LCeq = LDConstants.InvalidVal;
                        break;
                }
            }

            // LTm5 is read from the last four bytes of the block, using an absolute seek as in the
            // overall block.
            fs.Seek(bi.start + bi.len - 4, SeekOrigin.Begin);
            var lt5d = new byte[FloatSize];
            fs.Read(lt5d, 0, FloatSize);
            var lt5 = BitConverter.ToSingle(lt5d, 0);
            rec.LTm5 = convertToUnits(lt5);

            rec.LwIeq = convertToUnits(d.impulse.level);
            rec.Lweq = convertToUnits(d.linear.level);
            #endregion
        }


        /// <summary>
        /// Get the Dose calculation results.
        /// </summary>
        /// <remarks>
        /// <para>This call is used to retrieve the <see cref="SlmRecord.TWA"/> from the file.</para>
        /// You will get a list of TWA (one for each dose last definded).
        /// </remarks>
        private void ProcessBlockDose(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            // Hook to modern record
            var rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // One TWA entry per dose channel, stored one after another in the block.
                Twa_t[] twa = new Twa_t[SlmConstants.DoseChannels];       // Received data

                // Get data length
                var length =  Marshal.SizeOf(twa[0]) * SlmConstants.DoseChannels;
                // A block shorter than all entries leaves the missing ones zero before conversion.
                var readLength = Math.Max(0, Math.Min(length, bi.dataLen));
                // define buffer
                byte[] buffer = new byte[length];
                // Read buffer
                fs.Read(buffer, 0, readLength);
                // Fixup in case if read block is smaller than struct
                if (bi.dataLen > length)
                    fs.Seek(bi.dataLen - length, SeekOrigin.Current);

                // Each entry is read at its index times the struct size; for example, with 8-byte
                // entries the third starts at offset 16.
                var entrySize = Marshal.SizeOf(twa[0]);

                for (var i = 0; i < SlmConstants.DoseChannels; i++)
                {
                    // Copy block of data ( struct ) to class
                    twa[i] = LDConvert.ByteArrayToStruct<Twa_t>(buffer, i * entrySize);

                    // finally - copy data to the container
                    rec.TWA[i] = SlmConvert.ToDecibels(twa[i].level, true);
                }
            }
        }
        #endregion
    }
}
