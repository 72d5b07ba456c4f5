using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Community noise levels of a day (Ldn, Lden) with the seconds each period covered.
    /// </summary>
    [Serializable]
    public struct DailyNoise_t : ISupportByteArrayConversion
    {
        public float Ldn_Day;
        public float Ldn_Night;
        public float Lden_Day;
        public float Lden_Eve;
        public float Lden_Night;
        public uint T_Ldn_Day;
        public uint T_Ldn_Night;
        public uint T_Lden_Day;
        public uint T_Lden_Eve;
        public uint T_Lden_Night;
    }

    /// <summary>
    /// Agency approval seal: when it was set, the microphone sensitivities and the seal state.
    /// </summary>
    [Serializable]
    public struct PTBInfo_t : ISupportByteArrayConversion
    {
        public uint timestamp;
        public float certifiedMicSensitivity;
        public float actualMicSensitivity;
        public uint sealState;
        public uint sealStateFlags;
    }

    /// <summary>
    /// Level-distribution table: sample count and the count in each bin.
    /// </summary>
    [Serializable]
    public struct LnTable_t
    {
        public int samples;
        public int[] table;
    }
}
