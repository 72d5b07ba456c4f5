/*
 * Parses the per-block payloads of a legacy .slm file into the SlmRecord held by the data record:
 * event lists, event time histories with optional RT60 decay analysis, spectral percentile tables,
 * and several fixed-layout blocks. Each method reads from the stream's current position, which
 * must be the start of the block's data. If the record is not an SlmRecord, the method reads
 * nothing and leaves the stream where it was. Most fixed-layout blocks read at most the marshalled
 * struct size, then seek past any remaining bytes so the stream ends at the block's end.
 * ProcessBlockEventTimeHistory depends on ProcessBlockEventRecord having already filled
 * rec.Events.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Translator class for legacy LD *.slm files.
    /// </summary>
    public partial class SlmTranslator : TranslatorBase, BrireTo.SDK.TelvoTec.Interface.ILDTranslator, IDisposable, BrireTo.SDK.TelvoTec.Interface.ISlmTranslator
    {
        /// <summary>
        /// Process block_event, read all event records at once
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockEventRecord(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            // When the cast fails, nothing is read and the stream position is unchanged, so the
            // caller's position bookkeeping must not assume this block was consumed.
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                EventRecord_t trec = new EventRecord_t();
                // storeSize is the marshalled size of EventRecord_t, the most bytes that can be
                // mapped into the struct.
                int storeSize = Marshal.SizeOf(trec);
                // exCmpSize counts the bytes of octave spectra appended to each record: two float
                // arrays (Leq, then Lmax) per enabled bandwidth, e.g. FloatSize * 2 *
                // FullOctaveBins for full octave.
                int exCmpSize = 0;
                // A spectrum set is counted only when its option bit is set and the bandwidth
                // matches or is Both; the reading code below uses the same conditions, so bytes
                // counted here match bytes consumed there.
                if ((rec.PurOptions & (uint)(PurOptions.ObaBinary)) > 0)
                {
                    if ((rec.ObaBandWidth == ObaBandwidth.FullOctave) || (rec.ObaBandWidth == ObaBandwidth.Both))
                    {
                        exCmpSize += (FloatSize * 2 * SlmConstants.FullOctaveBins);
                    }
                }
                if ((rec.PurOptions & (uint)(PurOptions.ThirdOctaveBinary)) > 0)
                {
                    if ((rec.ObaBandWidth == ObaBandwidth.ThirdOctave) || (rec.ObaBandWidth == ObaBandwidth.Both))
                    {
                        exCmpSize += (FloatSize * 2 * (int)SlmConstants.ThirdOctaveBins);
                    }
                }

                // The on-disk size of one record comes from splitting the block length evenly over
                // the record count; a numRecords of zero throws DivideByZeroException here.
                int recSize = bi.dataLen / bi.numRecords;
                // extSize is the fixed, struct-shaped part of each record, without the trailing
                // spectra.
                int extSize = recSize - exCmpSize;
                // Taking the minimum handles both layouts: if extSize is 200 and storeSize 180,
                // 180 bytes are mapped and 20 skipped; if extSize is 160, only 160 bytes are read
                // into the buffer.
                int reqSize = Math.Min(storeSize, extSize);
                byte[] data = new byte[reqSize];
                // numRecs is recomputed from recSize; with dataLen 1000 and numRecords 3, recSize
                // is 333 and numRecs is 1000/333 = 3, so any remainder bytes are not read.
                int numRecs = bi.dataLen / recSize;
                EventInfo emInfo = null;
                for (int i = 0; i < numRecs; i++)
                {
                    emInfo = new EventInfo();
                    fs.Read(data, 0, reqSize);

                    trec = LDConvert.ByteArrayToStruct<EventRecord_t>(data, 0);
                    // Skipping the unmapped tail of the fixed part leaves the stream at the start
                    // of this record's spectra.
                    if (extSize > reqSize)
                    {
                        fs.Seek(extSize - reqSize, SeekOrigin.Current);
                    }

                    // Id is the record's index within this block, not a value from the file.
                    emInfo.Id = i;
                    emInfo.THIndex = trec.THrecord;
                    emInfo.StartTime = trec.timestamp;
                    emInfo.Duration = trec.duration;
                    emInfo.Leq = SlmConvert.ToDecibels(trec.level);
                    emInfo.MaxSPL = SlmConvert.ToDecibels(trec.max);
                    emInfo.PeakMax = SlmConvert.ToDecibels(trec.pkmax);
                    emInfo.MaxSPLTime = trec.tmax;
                    emInfo.NumTHSamples = trec.ExTHcount;
                    emInfo.NumPreTrigTHSamples = trec.ExTHpretrigger;
                    emInfo.NumPostTrigTHSamples = trec.ExTHposttrigger;
                    emInfo.TrigLevel = SlmConvert.ToDecibels(trec.triglevel);
                    // TriggerLevel starts as the legacy trigger level; for versions above 3 it is
                    // overwritten from the trigger sub-struct.
                    emInfo.TriggerLevel = emInfo.TrigLevel;
                    // Bit 0x0800 of flag sets ObaOverLoad and bit 0x0400 sets OverLoad, while any
                    // non-zero flag sets both time-history overload flags.
                    emInfo.ObaOverLoad = (trec.flag & 0x0800) != 0;
                    emInfo.OverLoad = (trec.flag & 0x0400) != 0;
                    emInfo.THOverLoad = (trec.flag != 0);
                    emInfo.ObaTHOverLoad = (trec.flag != 0);
                    emInfo.SRNumber = trec.NumSR;
                    emInfo.ExcTHIndex = trec.CurrExTHlocation;

                    // The version-dependent fields are guarded so an exception is logged and the
                    // event is still added with its legacy fields, and the loop goes on to the
                    // next record.
                    try
                    {
                        emInfo.EventRecordVersion = bi.ver;
                        // Only block versions above 3 carry microsecond times, trigger details,
                        // per-weighting A/C/Z levels and weather; for older blocks these
                        // properties keep their defaults.
                        if (bi.ver > 3)
                        {
                            emInfo.StartTimeMicro = LDConvert.ConvertMicroToMilliSeconds(trec.timestamp_usec);
                            emInfo.MaxSPLTimeMicro = LDConvert.ConvertMicroToMilliSeconds(trec.tmax_usec);

                            emInfo.EventTriggerInfo = trec.trigger;
                            emInfo.TriggerSource = trec.trigger.source_id;
                            emInfo.TriggerLevel = SlmConvert.ToDecibels(trec.trigger.level);

                            emInfo.EventLevelInfo = trec.levels;
                            emInfo.LAeq = SlmConvert.ToDecibels(trec.levels.a_leq);
                            emInfo.LAmax = SlmConvert.ToDecibels(trec.levels.a_lmax);
                            emInfo.LApeak = SlmConvert.ToDecibels(trec.levels.a_lpeak);
                            emInfo.LCeq = SlmConvert.ToDecibels(trec.levels.c_leq);
                            emInfo.LCmax = SlmConvert.ToDecibels(trec.levels.c_lmax);
                            emInfo.LCpeak = SlmConvert.ToDecibels(trec.levels.c_lpeak);
                            emInfo.LZeq = SlmConvert.ToDecibels(trec.levels.z_leq);
                            emInfo.LZmax = SlmConvert.ToDecibels(trec.levels.z_lmax);
                            emInfo.LZpeak = SlmConvert.ToDecibels(trec.levels.z_lpeak);

                            emInfo.EventWeatherInfo = trec.weather;
                            emInfo.LMaxWindSpeed = trec.weather.lmax_wind_speed;
                            emInfo.LMaxWindDir = trec.weather.lmax_wind_dir;
                            emInfo.MaxWindSpeed = trec.weather.max_wind_speed;
                            emInfo.MaxWindDir = trec.weather.max_wind_dir;
                        }
                    }
                    catch (Exception e)
                    {
                        LogFileStd.WriteLog("SlmTranslator.cs: ProcessBlockEventRecord(): Exception: " + e.Message);
                    }

                    // One FloatSize buffer is reused for every spectrum value of this record.
                    byte[] data2 = new byte[FloatSize];
                    float tempVal2 = 0.0f;
                    // Spectra follow the fixed part in this order: full-octave Leq bins,
                    // full-octave Lmax bins, third-octave Leq bins, third-octave Lmax bins, each a
                    // float converted to decibels.
                    if ((rec.PurOptions & (uint)(PurOptions.ObaBinary)) > 0)
                    {
                        if ((rec.ObaBandWidth == ObaBandwidth.FullOctave) || (rec.ObaBandWidth == ObaBandwidth.Both))
                        {
                            emInfo.FullOctaveLeq = new float[SlmConstants.FullOctaveBins];
                            emInfo.FullOctaveLMax = new float[SlmConstants.FullOctaveBins];

                            for (int j = 0; j < SlmConstants.FullOctaveBins; j++)
                            {
                                fs.Read(data2, 0, FloatSize);
                                tempVal2 = BitConverter.ToSingle(data2, 0);
                                emInfo.FullOctaveLeq[j] = SlmConvert.ToDecibels(tempVal2, true);
                            }
                            for (int j = 0; j < SlmConstants.FullOctaveBins; j++)
                            {
                                fs.Read(data2, 0, FloatSize);
                                tempVal2 = BitConverter.ToSingle(data2, 0);
                                emInfo.FullOctaveLMax[j] = SlmConvert.ToDecibels(tempVal2, true);
                            }
                        }
                    }
                    // Same condition as in the exCmpSize calculation; if the two diverged, the
                    // stream would drift off the next record's start.
                    if ((rec.PurOptions & (uint)(PurOptions.ThirdOctaveBinary)) > 0)
                    {
                        if ((rec.ObaBandWidth == ObaBandwidth.ThirdOctave) || (rec.ObaBandWidth == ObaBandwidth.Both))
                        {
                            emInfo.ThirdOctaveLeq = new float[(int)SlmConstants.ThirdOctaveBins];
                            emInfo.ThirdOctaveLMax = new float[(int)SlmConstants.ThirdOctaveBins];

                            for (int j = 0; j < (int)SlmConstants.ThirdOctaveBins; j++)
                            {
                                fs.Read(data2, 0, FloatSize);
                                tempVal2 = BitConverter.ToSingle(data2, 0);
                                emInfo.ThirdOctaveLeq[j] = SlmConvert.ToDecibels(tempVal2, true);
                            }
                            for (int j = 0; j < (int)SlmConstants.ThirdOctaveBins; j++)
                            {
                                fs.Read(data2, 0, FloatSize);
                                tempVal2 = BitConverter.ToSingle(data2, 0);
                                emInfo.ThirdOctaveLMax[j] = SlmConvert.ToDecibels(tempVal2, true);
                            }
                        }
                    }

                    // Events are appended in file order; ProcessBlockEventTimeHistory later
                    // searches this list.
                    rec.Events.Add(emInfo);
                }
            }
        }

        /// <summary>
        /// Process block_event_time_history: reads the time history samples of the event
        /// whose time history location matches the given offset, and computes the RT60
        /// decay curves and regression lines when the instrument was in RT60 mode.
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        /// <param name="ethOffset"></param>
        private void ProcessBlockEventTimeHistory(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi, long ethOffset)
        {
            // Works only on events already added by ProcessBlockEventRecord; with an empty list
            // nothing is read from the stream.
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                for (int i = 0; i < rec.Events.Count; i++)
                {
                    EventInfo evnt = rec.Events[i];
                    // An event matches when its stored time-history location is within 30 of
                    // ethOffset; each matching event reads its samples from the stream's current
                    // position in turn.
                    if (Math.Abs(evnt.ExcTHIndex - ethOffset) < 30)
                    {
                        evnt.ETHData.EventTHRecordVersion = bi.ver;
                        // A negative pre-trigger count is clamped to zero before it is added into
                        // the sample total.
                        if (evnt.NumPreTrigTHSamples < 0)
                            evnt.NumPreTrigTHSamples = 0;
                        // In RT60 mode, the exceedance spectra settings are replaced by one
                        // spectrum set at the RT60 bandwidth.
                        int exSpectra = rec.ExcdTHSpectra;
                        int exSpectraBinary = (int)rec.ObaBandWidth;
                        if (InstrumentMode.RT60 == rec.Mode)
                        {
                            exSpectra = 1;
                            exSpectraBinary = (int)rec.Rt60Bandwidth;
                        }
                        int spectraSize = CalcNumSpectra(exSpectra, exSpectraBinary);
                        // The sample count is the sum of main, pre-trigger and post-trigger
                        // counts, e.g. 100 + 20 + 30 gives 150 samples.
                        int samples = (int)(evnt.NumTHSamples + evnt.NumPreTrigTHSamples + evnt.NumPostTrigTHSamples);
                        evnt.ETHData.SetNumVals(samples, spectraSize);
                        // T2 is given the sample count that SetNumVals settled on, so the RT60
                        // arrays and ETHRecs use the same length.
                        evnt.T2.SampleCount = evnt.ETHData.NumSamples;

                        byte[] data = new byte[FloatSize];
                        float tempVal = 0.0f;
                        // RT60 analysis is switched by MeasProperties.InstrumentMode, separately
                        // from the rec.Mode check that chose the spectrum layout above.
                        bool calcRt60 = ((rec.MeasProperties.InstrumentMode.data == 1) ? true : false);
                        // The by-time averaging structures are initialised only once per event,
                        // before any samples are stored into them.
                        if (calcRt60 && !evnt.T2.ByTimeAverageInitialized)
                        {
                            evnt.T2.InitByTimeAverage();
                        }
                        Rt60ByTime_t rt60ByTime = evnt.T2.Rt60ByTime;
                        // Each sample is laid out as one broadband level float, then ObaSize band
                        // floats, then optionally two wind floats.
                        for (int j = 0; j < evnt.ETHData.NumSamples; j++)
                        {
                            fs.Read(data, 0, FloatSize);
                            tempVal = BitConverter.ToSingle(data, 0);
                            evnt.ETHData.ETHRecs[j].level = SlmConvert.ToDecibels(tempVal);
                            for (int k = 0; k < evnt.ETHData.ObaSize; k++)
                            {
                                fs.Read(data, 0, FloatSize);
                                tempVal = BitConverter.ToSingle(data, 0);
                                evnt.ETHData.ETHRecs[j].oba[k] = SlmConvert.ToDecibels(tempVal);
                                if (calcRt60)
                                {
                                    // The raw linear band value is kept for RT60, because the
                                    // Schroeder sums below need linear values; it is converted to
                                    // decibels only after the slopes are computed.
                                    rt60ByTime.freq[k].sample[j] = tempVal;
                                }
                            }
                            // Wind speed and direction are present per sample only for record
                            // versions above 1 with a weather option enabled; otherwise those
                            // bytes are not in the block.
                            if ((evnt.ETHData.EventTHRecordVersion > 1) && ((int)rec.WeatherOption > 0))
                            {
                                fs.Read(data, 0, FloatSize);
                                tempVal = BitConverter.ToSingle(data, 0);
                                evnt.ETHData.ETHRecs[j].wind.max_speed = tempVal;
                                fs.Read(data, 0, FloatSize);
                                tempVal = BitConverter.ToSingle(data, 0);
                                evnt.ETHData.ETHRecs[j].wind.direction = tempVal;
                            }
                        }
                        if (calcRt60)
                        {
                            Rt60Record_t rt60 = evnt.T2.Rt60;
                            Rt60CalcLines_t rt60Calc = evnt.T2.Rt60CalcLines;
                            // Both arrays are sized for every third-octave band and indexed by
                            // band number f.
                            DataLimitsEDT_t[] limEDT = new DataLimitsEDT_t[(uint)SlmConstants.ThirdOctaveBins];
                            Rt60Data_t[] lrt60 = new Rt60Data_t[(uint)SlmConstants.ThirdOctaveBins];
                            // step is 1 when RT60_Bandwidth is 2, otherwise 3; band indices are
                            // (frequency index - 2) / step, clamped to the array, e.g.
                            // LowestFrequency 8 with step 3 gives firstf 2.
                            int step = (rec.MeasProperties.RT60_Bandwidth.data == 2 ? 1 : 3);
                            int firstf = Math.Max((rec.MeasProperties.LowestFrequency.data - 2) / step, 0);
                            int lastf = Math.Min((rec.MeasProperties.HighestFrequency.data - 2) / step, limEDT.Length - 1);
                            for (int f = firstf; f <= lastf; f++)
                            {
                                // The limits give the start and stop sample indices of the decay
                                // for band f.
                                Rt60DataLimits_t lims = rt60.stSpl.stLim[f];
                                int n = lims.stopPoint;
                                // The Schroeder curve is rebuilt only when both limit points are
                                // positive and inside the sample range; otherwise rt60_calc_slopes
                                // still runs on whatever schroederByFreq already holds for that
                                // band.
                                if ((n < evnt.ETHData.NumSamples)
                                    && (lims.startPoint < evnt.ETHData.NumSamples)
                                    && (n > 0)
                                    && (lims.startPoint > 0))
                                {
                                    // Backward method: summing from stopPoint down to 0 gives each
                                    // index the decibel value of the sum of samples from it to
                                    // stopPoint, e.g. linear samples 1.0 at indices 2 and 3 with
                                    // stopPoint 3 give ToDecibels(1) at 3 and ToDecibels(2) at 2.
                                    if (rec.Rt60TriggerMethod == Rt60Method.Backward)
                                    {
                                        float sum = 0.0f;
                                        while (n >= 0)
                                        {
                                            sum += rt60ByTime.freq[f].sample[n];
                                            rt60Calc.schroederByFreq[f].sample[n] = SlmConvert.ToDecibels(sum);
                                            n--;
                                        }
                                    }
                                    else
                                    {
                                        // Other methods use no integration: each index from 0 up
                                        // to stopPoint - 1 gets the decibel value of its own raw
                                        // sample.
                                        n = 0;
                                        while (n < lims.stopPoint)
                                        {
                                            rt60Calc.schroederByFreq[f].sample[n] = SlmConvert.ToDecibels(rt60ByTime.freq[f].sample[n]);
                                            n++;
                                        }
                                    }
                                }
                                // The slope results are packed into the regression line as T20
                                // slope, T20 intercept, T30 slope, T30 intercept in slots 0 to 3.
                                rec.rt60_calc_slopes(rt60Calc.schroederByFreq[f].sample, lims, ref limEDT[f], (int)rec.Rt60TriggerMethod, ref lrt60[f]);
                                rt60Calc.regressionLineByFreq[f].sample[0] = lrt60[f].slopeT20;
                                rt60Calc.regressionLineByFreq[f].sample[1] = lrt60[f].interceptT20;
                                rt60Calc.regressionLineByFreq[f].sample[2] = lrt60[f].slopeT30;
                                rt60Calc.regressionLineByFreq[f].sample[3] = lrt60[f].interceptT30;

                                // The band's linear samples are converted to decibels in place
                                // only now, after the Schroeder curve and slopes have used the
                                // linear values.
                                for (int v = 0; v < evnt.ETHData.NumSamples; v++)
                                {
                                    rt60ByTime.freq[f].sample[v] = SlmConvert.ToDecibels(rt60ByTime.freq[f].sample[v]);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process block_oba_overload
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockOverload(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                Overload_t ol = new Overload_t();
                // With a block shorter than the struct only dataLen bytes are read; with a longer
                // one the extra bytes are skipped so the stream ends at the block end.
                int reqSize = Math.Min(Marshal.SizeOf(ol), bi.dataLen);
                byte[] data = new byte[reqSize];
                fs.Read(data, 0, reqSize);
                if (bi.dataLen > reqSize)
                {
                    fs.Seek(bi.dataLen - reqSize, SeekOrigin.Current);
                }

                ol = LDConvert.ByteArrayToStruct<Overload_t>(data, 0);
                rec.OverLoads = ol;
            }
        }

        /// <summary>
        /// Process block_daily
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockDailyNoise(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // Same read-then-skip pattern as ProcessBlockOverload, mapped into DailyNoise_t.
                DailyNoise_t dn = new DailyNoise_t();
                int reqSize = Math.Min(Marshal.SizeOf(dn), bi.dataLen);
                byte[] data = new byte[reqSize];
                fs.Read(data, 0, reqSize);
                if (bi.dataLen > reqSize)
                {
                    fs.Seek(bi.dataLen - reqSize, SeekOrigin.Current);
                }

                dn = LDConvert.ByteArrayToStruct<DailyNoise_t>(data, 0);
                rec.DailyNoise = dn;

            }
        }

        /// <summary>
        /// Process block_gps
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockGPS(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // Same read-then-skip pattern as ProcessBlockOverload, mapped into Gps_t.
                Gps_t gps = new Gps_t();
                int reqSize = Math.Min(Marshal.SizeOf(gps), bi.dataLen);
                byte[] data = new byte[reqSize];
                fs.Read(data, 0, reqSize);
                if (bi.dataLen > reqSize)
                {
                    fs.Seek(bi.dataLen - reqSize, SeekOrigin.Current);
                }

                gps = LDConvert.ByteArrayToStruct<Gps_t>(data, 0);
                rec.GPSData = gps;
            }
        }

        /// <summary>
        /// Process block_percenctiles
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockSpectralLn(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // The band count comes from the spectral Ln setting and bandwidth; when it is
                // zero, nothing is read and SpectralLns keeps its previous value.
                rec.NumOBA = CalcNumSpectra(rec.MeasSpectralLn, (int)rec.ObaBandWidth);
                if (rec.NumOBA > 0)
                {
                    rec.SpectralLns = new int[rec.NumOBA, SlmConstants.NumStatBins];
                    // Each band row is NumStatBins values; the buffer is sized with FloatSize
                    // while each value is decoded as an Int32 at IntSize strides.
                    int size = FloatSize * (int)SlmConstants.NumStatBins;
                    byte[] data = new byte[size];
                    // No seek to the block end follows, so the stream ends after NumOBA rows
                    // rather than at bi.dataLen.
                    for (int i = 0; i < rec.NumOBA; i++)
                    {
                        fs.Read(data, 0, size);
                        for (int j = 0; j < SlmConstants.NumStatBins; j++)
                        {
                            rec.SpectralLns[i, j] = BitConverter.ToInt32(data, (j * IntSize));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process block_weather
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockWeather(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // Same read-then-skip pattern as ProcessBlockOverload, mapped into WeatherData_t.
                WeatherData_t wd = new WeatherData_t();
                int reqSize = Math.Min(Marshal.SizeOf(wd), bi.dataLen);
                byte[] data = new byte[reqSize];
                fs.Read(data, 0, reqSize);
                if (bi.dataLen > reqSize)
                {
                    fs.Seek(bi.dataLen - reqSize, SeekOrigin.Current);
                }

                wd = LDConvert.ByteArrayToStruct<WeatherData_t>(data, 0);
                // When the maximum wind speed is at or below -1e12, that same value is copied into
                // WindSpeedAvg.
                if (wd.WindSpeedMax <= -1e12)
                {
                    wd.WindSpeedAvg = wd.WindSpeedMax;
                }

                rec.Weather = wd;
            }
        }

        /// <summary>
        /// Process block_cal_history
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockCalHistory(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // Same read-then-skip pattern as ProcessBlockOverload, mapped into CalHistory2_t.
                CalHistory2_t ch = new CalHistory2_t();
                int reqSize = Math.Min(Marshal.SizeOf(ch), bi.dataLen);
                byte[] data = new byte[reqSize];
                fs.Read(data, 0, reqSize);
                if (bi.dataLen > reqSize)
                {
                    fs.Seek(bi.dataLen - reqSize, SeekOrigin.Current);
                }

                ch = LDConvert.ByteArrayToStruct<CalHistory2_t>(data, 0);
                rec.CalHistory = ch;
                // InitCalHistoryData runs only after CalHistory has been assigned.
                rec.InitCalHistoryData();
            }
        }

        /// <summary>
        /// Process block_cal_check_history
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockCalCheckHistory(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                CalCheckHistory_t calCheck = new CalCheckHistory_t();
                int reqSize = Math.Min(Marshal.SizeOf(calCheck), bi.dataLen);
                byte[] data = new byte[reqSize];
                fs.Read(data, 0, reqSize);
                if (bi.dataLen > reqSize)
                {
                    fs.Seek(bi.dataLen - reqSize, SeekOrigin.Current);
                }

                calCheck = LDConvert.ByteArrayToStruct<CalCheckHistory_t>(data, 0);
                // curr is the block end reached by the read and skip above, saved so the stream
                // can be returned there.
                long curr = fs.Position;
                long strt = bi.dataStart;
                // The standard levels are read from an offset past CalHists CalData2_t entries
                // from the block's data start, and they overwrite the standardLevel values mapped
                // from the struct.
                strt += Marshal.SizeOf(default(CalData2_t)) * SlmConstants.CalHists;
                fs.Seek(strt, SeekOrigin.Begin);
                byte[] floatBytes = new byte[FloatSize];
                float tempVal = 0.0f;
                for (int j = 0; j < SlmConstants.CalHists; j++)
                {
                    fs.Read(floatBytes, 0, FloatSize);
                    tempVal = BitConverter.ToSingle(floatBytes, 0);
                    // standardLevel must hold at least CalHists elements, or this indexing throws.
                    calCheck.standardLevel[j] = tempVal;
                }
                // return the read point to where it was...
                if (curr != fs.Position)
                {
                    // Returning to the saved position leaves the stream at the block end for the
                    // next block.
                    fs.Seek(curr, SeekOrigin.Begin);
                }

                rec.CalCheckHistory = calCheck;
            }
        }

        /// <summary>
        /// Process block_environmental_setup
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockEnvPreampInfo(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // Same read-then-skip pattern as ProcessBlockOverload, mapped into
                // EnvPreampInfo_t.
                EnvPreampInfo_t env = new EnvPreampInfo_t();
                int reqSize = Math.Min(Marshal.SizeOf(env), bi.dataLen);
                byte[] data = new byte[reqSize];
                fs.Read(data, 0, reqSize);
                if (bi.dataLen > reqSize)
                {
                    fs.Seek(bi.dataLen - reqSize, SeekOrigin.Current);
                }

                env = LDConvert.ByteArrayToStruct<EnvPreampInfo_t>(data, 0);
                rec.EnvPreampInfo = env;
            }
        }

        /// <summary>
        /// Process block_environmental_setup
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        private void ProcessBlockEnvPreampData(FileStream fs, BrireTo.SDK.TelvoTec.Interface.IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // Same read-then-skip pattern as ProcessBlockOverload, mapped into
                // EnvPreampData_t; here data names the struct and temp the byte buffer.
                EnvPreampData_t data = new EnvPreampData_t();
                int reqSize = Math.Min(Marshal.SizeOf(data), bi.dataLen);
                byte[] temp = new byte[reqSize];
                fs.Read(temp, 0, reqSize);
                if (bi.dataLen > reqSize)
                {
                    fs.Seek(bi.dataLen - reqSize, SeekOrigin.Current);
                }

                data = LDConvert.ByteArrayToStruct<EnvPreampData_t>(temp, 0);
                rec.EnvPreampData = data;
            }
        }
    }
}
