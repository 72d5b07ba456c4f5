/*
 * Base for a connected meter, holding its serial number, display name, model and last connection
 * time, and mapping the model to a short label for display.
 */
using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public abstract class LDDeviceNode
    {
        public string    SerialNumber  { get; set; }
        public string    MeterName     { get; set; }
        public MeterType MeterType     { get; set; }
        public DateTime  LastConnected { get; set; }

        /// <summary>
        /// Only serial number and model are set here; MeterName and LastConnected keep their
        /// defaults until assigned.
        /// </summary>
        public LDDeviceNode(string sn, MeterType type)
        {
            SerialNumber = sn;
            MeterType    = type;
        }

        public string MeterTypeString()
        {
            var result = string.Empty;

            // Related models share a label, such as M831 and M831C both giving "831"; any model
            // not listed leaves the empty string.
            switch (MeterType)
            {
                case MeterType.M831:
                case MeterType.M831C:
                    result = "831";
                    break;
                case MeterType.LxT:
                case MeterType.LxTse:
                    result = "LxT";
                    break;
                case MeterType.HVM200:
                    result = "HVM200";
                    break;
                case MeterType.HVM100:
                    result = "HVM100";
                    break;
                case MeterType.M730:
                    result = "Dosi 730";
                    break;
                case MeterType.M821:
                    result = "821";
                    break;
            }

            return result;
        }
    }
}
