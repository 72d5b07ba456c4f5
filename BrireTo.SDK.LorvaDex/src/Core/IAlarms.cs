/*
 * Alarm sources, and the settings of one alarm: two on/off switches, the source it watches, and
 * two float levels.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum AlarmSource
    {
        /// <summary>
        /// Members take the values 0 to 9 in declared order, so reordering them changes the Source
        /// value held in AlarmConfig_t.
        /// </summary>
        PDose,
        Dose,
        PTwa,
        Twa,
        PLepd,
        Lepd,
        LAeq,
        Lavg,
        LCpk,
        LZpk
    }

    [Serializable]  // Bluetooth requirement
    public struct AlarmConfig_t : ISupportByteArrayConversion
    {
        public PropOnOff_t Enable;
        public PropOnOff_t LEDIndicator;
        public AlarmSource Source;
        public float ActionLevel;
        public float LimitLevel;
    }
}
