/*
 * Decodes a meter's BLE advertisement payload into readable fields and maps its model byte to a
 * MeterType. Update parses a raw packet into the existing instance, so one object can be refreshed
 * as new advertisements arrive, and fields a packet does not fill keep their earlier values. Dose
 * and Leq share a slot in the packet, and the mode bit in the config byte decides which one is
 * filled.
 */
using System;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LDBleAdvData
    {
        public ushort CompanyId { get; set; }
        public string Address { get; set; }
        public int Rssi { get; set; }
        public int Dose1Config { get; private set; }
        public int Dose1Mode { get; private set; }
        public int AlertState { get; private set; }
        public int Dose1Weight { get; private set; }
        public string SerialNumber { get; set; }
        public SpartanMeterType ModelIndex { get; private set; }

        /// <summary>
        /// Excluded from JSON; the whole-second count RunTime is serialized instead.
        /// </summary>
        [JsonIgnore]
        public TimeSpan Runtime { get; set; }
        public int RunTime => (int) Runtime.TotalSeconds;
        public double Dose { get; set; }
        public double ProjectedDose { get; private set; }
        public double Leq { get; set; }
        public byte BatteryPercent { get; set; }
        public byte RunState { get; private set; }
        public bool AuthNeeded { get; set; }
        public int FileCountInd { get; set; }

        /// <summary>
        /// Set to true the first time a packet carries byte 21 and never reset; it decides how
        /// GetMeterTypeFromBLEModelIndex maps model indexes.
        /// </summary>
        private bool _hasModelIndex;

        public LDBleAdvData()
        {
        }

        public LDBleAdvData(string address)
        {
            Address = address;
        }

        /// <summary>
        /// Build the relevant object using the ADV data
        /// </summary>
        /// <remarks>
        /// Format is as follows:
        /// Company ID            (2)
        /// Device Serial Number  (7)
        /// Runtime               (4)
        /// Dose*                 (2)
        /// Projected Dose        (2)
        /// Battery %             (1)
        /// Mode / RunState       (1)
        /// </remarks>
        /// <remarks>
        /// Bit 0: Runstate
        /// Bit 1: Runstate
        /// Bit 2: Runstate
        /// Bit 3: Runstate
        /// Bit 4: Runstate
        /// Bit 5: File count
        /// Bit 6: File count
        /// Bit 7: Auth Needed
        /// </remarks>
        public bool Update(byte[] data)
        {
            bool updated = false;
            // Packets shorter than 21 bytes leave every property unchanged and return false.
            if (data.Length >= 21)
            {
                // Byte offsets read here: 0-1 company ID, 2-8 serial, 10-13 runtime seconds, 14-15
                // dose, 16-17 projected dose or Leq, 18 battery, 19 mode/state, 20 config; byte 9
                // is not read, and multi-byte values use BitConverter's platform byte order.
                CompanyId = BitConverter.ToUInt16(data, 0);

                SerialNumber = Encoding.UTF8.GetString(data, 2, 7).ToPrintableString();

                Runtime = TimeSpan.FromSeconds(BitConverter.ToInt32(data, 10));
                
                var dose = BitConverter.ToUInt16(data, 14);
                var doseProjected = BitConverter.ToUInt16(data, 16);

                BatteryPercent = data[18];
                var modeStateByte = data[19];
                var configByte = data[20];
                if (data.Length >= 22)
                {
                    ModelIndex = (SpartanMeterType)data[21];
                    _hasModelIndex = true;
                }

                // Config byte layout: bits 5-7 are Dose1Config, bit 4 is Dose1Mode, bits 2-3 are
                // AlertState and bits 0-1 are Dose1Weight; e.g. 0xB6 (1011 0110) gives 5, 1, 1 and
                // 2.
                Dose1Config = (configByte & ((1 << 3) - 1) << 5) >> 5;
                Dose1Mode = (configByte & ((1 << 1) - 1) << 4) >> 4;
                AlertState = (configByte & ((1 << 2) - 1) << 2) >> 2;

                Dose1Weight = configByte & ((1 << 2) - 1);

                // Mode 0 reads both words as tenths (1234 gives 123.4) and leaves Leq alone;
                // otherwise only the second word is used, as hundredths (8512 gives Leq 85.12),
                // and Dose and ProjectedDose keep their old values.
                if (Dose1Mode == 0 /*true cDose*/)
                {
                    Dose = Convert.ToDouble(dose) / 10.0;
                    ProjectedDose = Convert.ToDouble(doseProjected) / 10.0;
                }
                else
                {
                    Leq = Convert.ToDouble(doseProjected) / 100.0;
                }

                // Mode/state byte: bits 0-4 are RunState, bits 5-6 are FileCountInd (0-3) and bit
                // 7 is AuthNeeded; e.g. 0xE3 gives RunState 3, FileCountInd 3 and AuthNeeded true.
                RunState = (byte)(modeStateByte & ((1 << 5) - 1));
                FileCountInd = ((modeStateByte & (1 << 5)) | (modeStateByte & (1 << 6)))>>5;
                AuthNeeded = (modeStateByte & (1 << 7)) > 0;

                updated = true;
            }

            return updated;
        }

        /// <summary>
        /// Get Meter Type from BLE Model Index
        /// </summary>
        /// <returns></returns>
        public MeterType GetMeterType()
        {
            return GetMeterTypeFromBLEModelIndex(ModelIndex);
        }

        public MeterType GetMeterTypeFromBLEModelIndex(SpartanMeterType modelIndex)
        {
            MeterType ret;

            // The argument is consulted only once this instance has seen a model byte; before that
            // every call reports M730, and model values not listed map to Unknown.
            if(_hasModelIndex)
            {
                switch (modelIndex)
                {
                    case SpartanMeterType.M730:
                        ret = MeterType.M730;
                        break;
                    case SpartanMeterType.M730IS:
                        ret = MeterType.M730IS;
                        break;
                    case SpartanMeterType.MWD730:
                        ret = MeterType.MWD730;
                        break;
                    case SpartanMeterType.M821:
                        ret = MeterType.M821;
                        break;
                    case SpartanMeterType.M721:
                        ret = MeterType.M721;
                        break;
                    case SpartanMeterType.M821SE:
                        ret = MeterType.M821SE;
                        break;
                    case SpartanMeterType.M721SE:
                        ret = MeterType.M721SE;
                        break;
                    default:
                        ret = MeterType.Unknown;
                        break;
                }
            } else {
                ret = MeterType.M730;
            }

            return ret;
        }

        public override string ToString()
        {
            return SerialNumber;
        }
    }
}
