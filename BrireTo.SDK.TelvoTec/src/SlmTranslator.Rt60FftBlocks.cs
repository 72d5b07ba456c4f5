using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Interface;
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.TelvoTec.Base;

namespace BrireTo.SDK.TelvoTec
{
    public partial class SlmTranslator : TranslatorBase, ILDTranslator, IDisposable, ISlmTranslator
    {
        private void ProcessBlockRaT2(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                Rt60_AverageT2_t s2 = new Rt60_AverageT2_t();

                int siz = Marshal.SizeOf(s2);

                int dataSize = Math.Min(siz, bi.dataLen);
                Byte[] recBuf = new Byte[dataSize];

                fs.Read(recBuf, 0, dataSize);

                if (bi.dataLen > dataSize)
                {
                    fs.Seek(bi.dataLen - dataSize, SeekOrigin.Current);
                }

                s2 = LDConvert.ByteArrayToStruct<Rt60_AverageT2_t>(recBuf, 0);

                r.P1.Rx.T2.TotalCount = s2.com.totalCount;
                r.P1.Rx.T2.AverageCount = s2.com.averageCount;
                r.P1.Rx.T2.Positions = s2.com.positions;
                Rt60Bandwidth bw = (Rt60Bandwidth)0;
                if (SlmConstants.ThirdOctaveBins == s2.com.numFreqBands)
                {
                    bw = Rt60Bandwidth.ThirdOctave;
                }
                else if (SlmConstants.FullOctaveBins == s2.com.numFreqBands)
                {
                    bw = Rt60Bandwidth.FullOctave;
                }

                r.P1.Rx.T2.Bandwidth = (int)bw;
                r.P1.Rx.T2.SetMaxBins();
                r.P1.Rx.T2.IncludeInAvg = (s2.T2.includedInAvg != 0);
                r.P1.Rx.T2.Position = s2.T2.position;
                r.P1.Rx.T2.SubType = MeasureSubType.Average;

                Rt60Record_t x = r.P1.Rx.T2.Rt60;
                x.recType = MeasureSubType.Average;

                Array.Copy(s2.T2.Leq, x.stAvg.stSam.data[1].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.Lmax, x.stAvg.stSam.data[2].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.Lbk, x.stAvg.stSam.data[3].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.EDT, x.stAvg.stSam.data[16].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.T20, x.stAvg.stSam.data[4].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.T30, x.stAvg.stSam.data[10].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.Cu, x.stAvg.stSam.data[8].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.Cu, x.stAvg.stSam.data[14].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.NL_T20, x.stAvg.stSam.data[7].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.NL_T30, x.stAvg.stSam.data[13].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.SD_T20, x.stAvg.stSam.data[9].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.T2.SD_T30, x.stAvg.stSam.data[15].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(s2.decaysPerPosition, x.stAvg.decaysPerPosition, SlmConstants.MaxDecaysPerPosition);

                r.P1.Rx.T2.Rt60 = x;
            }
        }

        private void ProcessBlockRaRt60Record(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                Exceedance_t e = new Exceedance_t();

                int itemSize = Marshal.SizeOf(e);

                int dataSize = Math.Min(itemSize, bi.dataLen);

                Byte[] recBuf = new Byte[dataSize];

                Rt60_SampleT2WithLimits_t t2 = new Rt60_SampleT2WithLimits_t();
                int t2Size = Marshal.SizeOf(t2);

                int preItemSize = itemSize + t2Size;

                int numItems = bi.dataLen / preItemSize;
                EventInfo epi = null;
                for (int i = 0; i < numItems; i++)
                {
                    epi = new EventInfo();
                    // Read Event Info

                    fs.Read(recBuf, 0, dataSize);

                    e = LDConvert.ByteArrayToStruct<Exceedance_t>(recBuf, 0);

                    epi.Id = i;

                    epi.THIndex = e.THrecord;
                    epi.StartTime = e.timestamp;
                    epi.Duration = e.duration;
                    epi.Leq = SlmConvert.ToDecibels(e.level);
                    epi.MaxSPL = SlmConvert.ToDecibels(e.max);
                    epi.PeakMax = SlmConvert.ToDecibels(e.pkmax);
                    epi.MaxSPLTime = e.tmax;
                    epi.NumTHSamples = e.ExTHcount;
                    epi.NumPreTrigTHSamples = e.ExTHpretrigger;
                    epi.NumPostTrigTHSamples = e.ExTHposttrigger;
                    epi.TrigLevel = SlmConvert.ToDecibels(e.triglevel);
                    epi.ObaOverLoad = ((e.flag & 2048u) != 0);
                    epi.OverLoad = ((e.flag & 1024u) != 0);
                    epi.THOverLoad = (e.flag != 0);
                    epi.ObaTHOverLoad = (e.flag != 0);

                    epi.SRNumber = e.NumSR;
                    epi.ExcTHIndex = e.CurrExTHlocation;

                    Byte[] t2buf = new Byte[t2Size];

                    fs.Read(t2buf, 0, t2Size);

                    t2 = LDConvert.ByteArrayToStruct<Rt60_SampleT2WithLimits_t>(t2buf, 0);

                    epi.T2.Bandwidth = (int)r.Rt60Bandwidth;
                    epi.T2.SetMaxBins();
                    epi.T2.IncludeInAvg = t2.T2.includedInAvg != 0;
                    epi.T2.Position = t2.T2.position;
                    epi.T2.SubType = MeasureSubType.Sample;

                    Rt60Record_t y = epi.T2.Rt60;
                    y.recType = MeasureSubType.Sample;
                    Array.Copy(t2.T2.Leq, y.stSpl.stSam.data[1].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.Lmax, y.stSpl.stSam.data[2].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.Lbk, y.stSpl.stSam.data[3].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.EDT, y.stSpl.stSam.data[16].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.T20, y.stSpl.stSam.data[4].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.T30, y.stSpl.stSam.data[10].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.Cu, y.stSpl.stSam.data[8].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.Cu, y.stSpl.stSam.data[14].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.NL_T20, y.stSpl.stSam.data[7].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.NL_T30, y.stSpl.stSam.data[13].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.SD_T20, y.stSpl.stSam.data[9].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(t2.T2.SD_T30, y.stSpl.stSam.data[15].sample, SlmConstants.ThirdOctaveBins);

                    for (int j = 0; j < SlmConstants.ThirdOctaveBins; j++)
                    {
                        y.stSpl.stLim[j].startPoint = t2.idxPts[j].startPoint;
                        y.stSpl.stLim[j].twentydBPoint = t2.idxPts[j].twentydBPoint;
                        y.stSpl.stLim[j].thirtydBPoint = t2.idxPts[j].thirtydBPoint;
                        y.stSpl.stLim[j].stopPoint = t2.idxPts[j].stopPoint;
                    }

                    epi.T2.Rt60 = y;

                    r.Events.Add(epi);
                }
            }
        }

        private void ProcessBlockRaAbtsLevel(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                ByTimeSpectraLevel_t s = new ByTimeSpectraLevel_t();

                int siz = Marshal.SizeOf(s);

                int dataSize = Math.Min(siz, bi.dataLen);
                Byte[] recBuf = new Byte[dataSize];

                fs.Read(recBuf, 0, dataSize);

                if (bi.dataLen > dataSize)
                {
                    fs.Seek(bi.dataLen - dataSize, SeekOrigin.Current);
                }

                s = LDConvert.ByteArrayToStruct<ByTimeSpectraLevel_t>(recBuf, 0);

                Rt60Bandwidth bw = (Rt60Bandwidth)0;
                if (SlmConstants.ThirdOctaveBins == s.numFreqBands)
                {
                    bw = Rt60Bandwidth.ThirdOctave;
                }
                else if (SlmConstants.FullOctaveBins == s.numFreqBands)
                {
                    bw = Rt60Bandwidth.FullOctave;
                }

                r.P1.Rx.T2.Bandwidth = (int)bw;

                r.P1.Rx.T2.SetMaxBins();
                r.P1.Rx.T2.SampleCount = s.sampleCount;
                r.P1.Rx.T2.InitByTimeAverage();

                if (r.P1.Rx.T2.ByTimeAverageInitialized)
                {
                    Rt60ByTime_t bt = r.P1.Rx.T2.Rt60ByTime;
                    Rt60CalcLines_t cl = r.P1.Rx.T2.Rt60CalcLines;

                    int numBins = r.P1.Rx.T2.MaxBins;
                    DataLimitsEDT_t[] edt = new DataLimitsEDT_t[SlmConstants.ThirdOctaveBins];
                    Rt60Data_t[] rt = new Rt60Data_t[numBins];
                    for (int iBin = 0; iBin < numBins; iBin++)
                    {

                        float lastVal = -10.00f;
                        for (int j = 0; j < s.sampleCount && j < SlmConstants.NumRt60TimeSamples; j++)
                        {
                            float val = s.freq[iBin].sample[j];
                            bt.freq[iBin].sample[j] = val;
                            if (val > lastVal)
                            {
                                lastVal = val;
                            }
                        }

                        r.P1.Rx.T2.Rt60ByTime.stLim[iBin].startPoint = s.idxPts[iBin].startPoint;
                        r.P1.Rx.T2.Rt60ByTime.stLim[iBin].twentydBPoint = s.idxPts[iBin].twentydBPoint;
                        r.P1.Rx.T2.Rt60ByTime.stLim[iBin].thirtydBPoint = s.idxPts[iBin].thirtydBPoint;
                        r.P1.Rx.T2.Rt60ByTime.stLim[iBin].stopPoint = s.idxPts[iBin].stopPoint;

                        int sp = r.P1.Rx.T2.Rt60ByTime.stLim[iBin].stopPoint;
                        if (sp > 0 && sp < s.sampleCount)
                        {
                            int j = sp;
                            if (r.Rt60TriggerMethod == Rt60Method.OverallLevel)
                            {
                                float total = 0.0f;

                                while (j >= 0 && j <= sp)
                                {
                                    total += bt.freq[iBin].sample[j];
                                    cl.schroederByFreq[iBin].sample[j] = SlmConvert.ToDecibels(total);
                                    j--;
                                }
                            }
                            else
                            {
                                j = 0;
                                while (j < sp)
                                {
                                    cl.schroederByFreq[iBin].sample[j] = SlmConvert.ToDecibels(bt.freq[iBin].sample[j]);
                                    j++;
                                }
                            }

                        }

                        r.rt60_calc_slopes(cl.schroederByFreq[iBin].sample, r.P1.Rx.T2.Rt60ByTime.stLim[iBin], 
                            ref edt[iBin], (int)r.Rt60TriggerMethod, ref rt[iBin]);

                        cl.regressionLineByFreq[iBin].sample[0] = rt[iBin].slopeT20;
                        cl.regressionLineByFreq[iBin].sample[1] = rt[iBin].interceptT20;
                        cl.regressionLineByFreq[iBin].sample[2] = rt[iBin].slopeT30;
                        cl.regressionLineByFreq[iBin].sample[3] = rt[iBin].interceptT30;

                        // The series is kept in dB, as each decay's series is once its slopes are found.
                        for (int j = 0; j < s.sampleCount && j < bt.freq[iBin].sample.Length; j++)
                            bt.freq[iBin].sample[j] = SlmConvert.ToDecibels(bt.freq[iBin].sample[j]);
                    }
                }
            }
        }

#if !NETFX_CORE
        public int Rt60CalcData(IDataRecordInfo dataRec, int posIndex = -1)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                if (r.MetaRec.Rt60DecayBlock.Decays.Count > 0)
                {
                    r.UpdateDecaysWithMetaData();
                }

                if (r.Rt60SaveAll != 0)
                {
                    r.Rt60CalcData(r, posIndex);
                }
            }

            return posIndex;
        }
#endif

        private void ProcessBlockFftOverallSpectraData(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                FftRecord_t theFft = new FftRecord_t();

                int itemSize = Marshal.SizeOf(theFft.stInfo);

                int dataSize = Math.Min(itemSize, bi.dataLen);
                int totalRead = dataSize;
                Byte[] recBuf = new Byte[dataSize];

                fs.Read(recBuf, 0, dataSize);

                theFft.stInfo = LDConvert.ByteArrayToStruct<FftInfo_t>(recBuf, 0);

                r.FftOverall.Fft = theFft;

                // Read the arrays into the proper places. Start by determining the array length. Then use that to allocate
                // the arrays, then read the data into them
                UInt32 fftLines = theFft.stInfo.arrSize;

                if (fftLines > 0 && (long)fftLines * 2 * FloatSize <= (long)bi.dataLen - totalRead)
                {
                    r.FftOverall.InitLevelArrays(fftLines);

                    theFft = r.FftOverall.Fft;
                    dataSize = (FloatSize * (int)fftLines);
                    recBuf = new byte[dataSize];

                    fs.Read(recBuf, 0, dataSize);
                    totalRead += dataSize;

                    for (int i = 0; i < fftLines; i++)
                    {
                        theFft.stLevels.levelAvg[i] = BitConverter.ToSingle(recBuf, i * FloatSize);
                    }

                    fs.Read(recBuf, 0, dataSize);
                    totalRead += dataSize;
                    for (int i = 0; i < fftLines; i++)
                    {
                        theFft.stLevels.levelMax[i] = BitConverter.ToSingle(recBuf, i * FloatSize);
                    }
                }
                if (bi.dataLen > totalRead)
                {
                    fs.Seek(bi.dataLen - totalRead, SeekOrigin.Current);
                }

                r.FftOverall.FrequencySpan = r.FftFreqSpan;
                r.FftOverall.NumLines = r.FftLines;
                r.FftOverall.Window = r.FftWindow;
                r.FftOverall.ToneInfo = FftCore.FindTones(r, r.FftOverall);
            }
        }

        private void ProcessBlockFftOverallTriggerData(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                FftTriggerInfo_t ftest = new FftTriggerInfo_t();

                int siz = Marshal.SizeOf(ftest);

                int dataSize = Math.Min(siz, bi.dataLen);
                Byte[] recBuf = new Byte[dataSize];

                fs.Read(recBuf, 0, dataSize);

                ftest = LDConvert.ByteArrayToStruct<FftTriggerInfo_t>(recBuf, 0);

                r.FftOverall.TriggerInfo = ftest;
            }
        }

        private bool ProcessBlockFftMeasurementHistoryData(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            bool retVal = true;
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                FftRecord_t theFft = new FftRecord_t();

                int itemSize = Marshal.SizeOf(theFft.stInfo);

                int dataSize = Math.Min(itemSize, bi.dataLen);
                int totalRead = dataSize;
                Byte[] recBuf = new Byte[dataSize];

                fs.Read(recBuf, 0, dataSize);

                theFft.stInfo = LDConvert.ByteArrayToStruct<FftInfo_t>(recBuf, 0);

                MeasureFft lu = new MeasureFft();
                lu.Fft = theFft;

                // Read the arrays into the proper places. Start by determining the array length. Then use that to allocate
                // the arrays, then read the data into them
                UInt32 fftLines = theFft.stInfo.arrSize;

                if (fftLines > 0 && (long)fftLines * 2 * FloatSize <= (long)bi.dataLen - totalRead)
                {
                    lu.InitLevelArrays(fftLines);

                    theFft = lu.Fft;
                    dataSize = (FloatSize * (int)fftLines);
                    recBuf = new byte[dataSize];

                    fs.Read(recBuf, 0, dataSize);
                    totalRead += dataSize;

                    if (Environment.Is64BitProcess || r.FftHistory.Count < 500 || !_limitFor32Bit)
                    {
                        for (int i = 0; i < fftLines; i++)
                        {
                            theFft.stLevels.levelAvg[i] = BitConverter.ToSingle(recBuf, i * FloatSize);
                        }
                    }

                    fs.Read(recBuf, 0, dataSize);
                    totalRead += dataSize;

                    if (Environment.Is64BitProcess || r.FftHistory.Count < 500 || !_limitFor32Bit)
                    {
                        for (int i = 0; i < fftLines; i++)
                        {
                            theFft.stLevels.levelMax[i] = BitConverter.ToSingle(recBuf, i * FloatSize);
                        }
                    }
                }
                if (bi.dataLen > totalRead)
                {
                    fs.Seek(bi.dataLen - totalRead, SeekOrigin.Current);
                }

                lu.FrequencySpan = r.FftFreqSpan;
                lu.NumLines = r.FftLines;
                lu.ToneInfo = FftCore.FindTones(r, lu);

                if (Environment.Is64BitProcess || r.FftHistory.Count < 500 || !_limitFor32Bit)
                {
                    _excessFftHistories = 0;
                    r.FftHistory.Add(lu);
                }
                else if (r.FftHistory.Count == 500)
                {
                    _excessFftHistories++;
                    retVal = false;
                }
            }
            return retVal;
        }

        private void ProcessBlockSystemMetricsData(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                SystemMetrics_t met = new SystemMetrics_t();

                int itemSize = Marshal.SizeOf(met);

                int dataSize = Math.Min(itemSize, bi.dataLen);

                Byte[] recBuf = new Byte[dataSize];

                fs.Read(recBuf, 0, dataSize);

                {
                    if (bi.dataLen > dataSize)
                    {
                        fs.Seek(bi.dataLen - dataSize, SeekOrigin.Current);
                    }

                    met = LDConvert.ByteArrayToStruct<SystemMetrics_t>(recBuf, 0);

                    r.SystemMetrics = met;
                }
            }
        }

        private void ProcessBlockEventTriggers(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                EventTriggerConfig_t e = new EventTriggerConfig_t();

                int itemSize = Marshal.SizeOf(e);

                int itemSize2 = bi.dataLen / bi.numRecords;

                int dataSize = Math.Min(itemSize, itemSize2);
                Byte[] recBuf = new Byte[dataSize];

                for (int i = 0; i < bi.numRecords; i++)
                {
                    // Read Event Info

                    fs.Read(recBuf, 0, dataSize);

                    e = LDConvert.ByteArrayToStruct<EventTriggerConfig_t>(recBuf, 0);

                    r.EventTriggers.Add(e);

                    if (itemSize2 > dataSize)
                    {
                        fs.Seek(itemSize2 - dataSize, SeekOrigin.Current);
                    }

                }
            }
        }

        private void ProcessBlockPTBInfo(FileStream fs, IDataRecordInfo dataRec, BlockInfo bi)
        {
            SlmRecord r = dataRec.Record as SlmRecord;
            if (r != null)
            {
                PTBInfo_t p = new PTBInfo_t();

                int itemSize = Marshal.SizeOf(p);

                int dataSize = Math.Min(itemSize, bi.dataLen);

                Byte[] recBuf = new Byte[dataSize];

                fs.Read(recBuf, 0, dataSize);

                if (bi.dataLen > dataSize)
                {
                    fs.Seek(bi.dataLen - dataSize, SeekOrigin.Current);
                }

                p = LDConvert.ByteArrayToStruct<PTBInfo_t>(recBuf, 0);

                r.PTBInfo = p;
            }
        }
    }
}
