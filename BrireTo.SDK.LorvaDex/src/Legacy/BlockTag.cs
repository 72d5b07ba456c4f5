namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Tags of the blocks in a data file. A file block carries a tag from 0 to 48, or one of
    /// those plus 10000; 0 means "no block". The pieces name the same tags in several families
    /// (the block parser's names, the block-order names, the BLOCK_* and Xls* metadata names),
    /// so those are alias members of one value. Metadata blocks written beside the record's own
    /// blocks carry the tags from GeneralInfo on; the manifest carries 10000.
    /// </summary>
    public enum BlockTag
    {
        InternalOnly = 0,
        System = 1,
        SystemSettings = System,
        Preferences = 2,
        Meas_Props = 3,
        Overall = 4,
        Summary = Overall,
        Cal_Props = 5,
        Calibration = Cal_Props,
        Dose_Props = 6,
        Dosimetry = Dose_Props,
        LnTable = 7,
        LegacyNumbersStore96 = LnTable,
        SessionLog = 8,
        LogEntryIndex = SessionLog,
        Voice = 9,
        VoiceAbv = Voice,
        Audio = 10,
        SoundRecord = Audio,
        Events = 11,
        EventRecord = 12,
        EventIndex = EventRecord,
        TimeHistory = 13,
        Interval = 14,
        MeasurementsHistory = Interval,
        IntPrintRev4 = 15,
        MeasurementsHistoryIndex = 16,
        EventTimeHist = 17,
        EventTimehistory = EventTimeHist,
        OverloadInfo = 18,
        DailyNoise = 19,
        GPS = 20,
        Gps = GPS,
        SpectralLn = 21,
        SpectralLnSTore = SpectralLn,
        NoiseFloor = 22,
        NoiseFloors = 23,
        NoiseFloorIndex = 24,
        Weather = 25,
        CalHistory = 26,
        CalibrationHistoryIndex = CalHistory,
        CalCheckHistory = 27,
        CalibrationCheck = CalCheckHistory,
        EnvPreampInfo = 28,
        PreAmp = EnvPreampInfo,
        EnvPreampData = 29,
        PreAmpIndex = EnvPreampData,
        RaT2 = 30,
        RaRT60 = 31,
        RaABTSLeq = 32,
        Fft_OverallData = 33,
        FftOverallSpectra = Fft_OverallData,
        Fft_OverallTrigData = 34,
        FftOverallTrigger = Fft_OverallTrigData,
        Fft_MeasurementHistory = 35,
        FftMeasurementHistory = Fft_MeasurementHistory,
        SystemMetrics = 36,
        EventTriggers = 37,
        PTBInfo = 38,
        ContinuousMeasurements = 39,
        TimeHistoryIndex = 40,
        VoiceIndex = 41,
        SoundRecordIndex = 42,

        // Metadata blocks
        GeneralInfo = 43,
        BLOCK_GENERAL = GeneralInfo,
        XlsGeneralInformation = GeneralInfo,
        MetaNote = GeneralInfo,
        EditBands = 44,
        BLOCK_EDIT_BAND = EditBands,
        XlsEditBands = EditBands,
        MetaImage = EditBands,
        Comments = 45,
        BLOCK_COMMENT = Comments,
        XlsComment = Comments,
        MetaAudio = Comments,
        Rt60Decay = 46,
        BLOCK_RT60_DECAY = Rt60Decay,
        XlsBlockRt60Decay = Rt60Decay,
        MetaVideo = Rt60Decay,
        ChartInfo = 47,
        BLOCK_CHART = ChartInfo,
        XlsChartInformation = ChartInfo,
        MetaGeneric = ChartInfo,
        SoundRecords = 48,
        BLOCK_SOUND_RECORD = SoundRecords,
        XlsBlockSoundRecords = SoundRecords,
        DoseData = SoundRecords,
        XlsLast = 49,
        BLOCK_STOP = XlsLast,
        Last = 50,

        Manifest = 10000,
        LegacyEvtGeneral = 10001,
        LegacyEvtOptions = 10002,
        LegacyAsciiData = 10003,
        LegacyEvtRecInfo = 10004,
        LegacyEvtSpecData = 10005
    }

    /// <summary>
    /// Token in the last 8 bytes of a data file that carries a manifest (followed by the
    /// manifest's offset from the end of the file).
    /// </summary>
    public enum BlockToken
    {
        Manifest = 0x4D414E49
    }

    /// <summary>
    /// Data tag of an SLM data file ("DL").
    /// </summary>
    public enum srmdatatype_e
    {
        SRMDATATYPE_Default = 0x4C44
    }

    public enum DeviceId
    {
        FireFly = 4344142
    }
}
