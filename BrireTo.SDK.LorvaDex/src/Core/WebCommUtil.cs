/*
 * Declares UsedByJS, a marker attribute with no data for methods. Also declares the report types
 * AnyDataDefinition and AnyDataRow. AnyDataDefinition turns one SlmRecord's A, C and Z detector
 * data into eight rows, each with a decibel level and a time per weighting. Each AnyDataRow
 * decides on construction whether it is visible.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
  /// <summary>
  /// Placed only on methods. It may be repeated, and Inherited = false keeps it from being seen on
  /// overriding methods.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
  public sealed class UsedByJSAttribute : Attribute
  {
    public UsedByJSAttribute() { }
  }
}

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class AnyDataDefinition
    {
        /// <summary>
        /// Each row takes, for A, C and Z in that order, a level converted by ToDecibels with the
        /// flag true, paired with its time. Max rows use tmax and min rows use tmin.
        /// </summary>
        public AnyDataDefinition(SlmRecord record)
        {
            // The Leq row has no times, so 0u is passed for all three.
            Leq = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.linear.level, true), 0u, 
                                 SlmConvert.ToDecibels(record.AnyData.c.linear.level, true), 0u, 
                                 SlmConvert.ToDecibels(record.AnyData.z.linear.level, true), 0u);

            LSmax = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.slow.max, true), record.AnyData.a.slow.tmax,
                                   SlmConvert.ToDecibels(record.AnyData.c.slow.max, true), record.AnyData.c.slow.tmax,
                                   SlmConvert.ToDecibels(record.AnyData.z.slow.max, true), record.AnyData.z.slow.tmax);

            LFmax = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.fast.max, true), record.AnyData.a.fast.tmax,
                                   SlmConvert.ToDecibels(record.AnyData.c.fast.max, true), record.AnyData.c.fast.tmax,
                                   SlmConvert.ToDecibels(record.AnyData.z.fast.max, true), record.AnyData.z.fast.tmax);

            LImax = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.impulse.max, true), record.AnyData.a.impulse.tmax,
                                   SlmConvert.ToDecibels(record.AnyData.c.impulse.max, true), record.AnyData.c.impulse.tmax,
                                   SlmConvert.ToDecibels(record.AnyData.z.impulse.max, true), record.AnyData.z.impulse.tmax);

            LSmin = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.slow.min, true), record.AnyData.a.slow.tmin,
                                   SlmConvert.ToDecibels(record.AnyData.c.slow.min, true), record.AnyData.c.slow.tmin,
                                   SlmConvert.ToDecibels(record.AnyData.z.slow.min, true), record.AnyData.z.slow.tmin);

            LFmin = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.fast.min, true), record.AnyData.a.fast.tmin,
                                   SlmConvert.ToDecibels(record.AnyData.c.fast.min, true), record.AnyData.c.fast.tmin,
                                   SlmConvert.ToDecibels(record.AnyData.z.fast.min, true), record.AnyData.z.fast.tmin);

            LImin = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.impulse.min, true), record.AnyData.a.impulse.tmin,
                                   SlmConvert.ToDecibels(record.AnyData.c.impulse.min, true), record.AnyData.c.impulse.tmin,
                                   SlmConvert.ToDecibels(record.AnyData.z.impulse.min, true), record.AnyData.z.impulse.tmin);

            // The peak row uses the peak detector's max level and its tmax.
            Lpeak = new AnyDataRow(SlmConvert.ToDecibels(record.AnyData.a.peak.max, true), record.AnyData.a.peak.tmax,
                                   SlmConvert.ToDecibels(record.AnyData.c.peak.max, true), record.AnyData.c.peak.tmax,
                                   SlmConvert.ToDecibels(record.AnyData.z.peak.max, true), record.AnyData.z.peak.tmax);
        }

        /// <summary>
        /// Every row is set in the constructor and cannot be replaced from outside.
        /// </summary>
        public AnyDataRow Leq { get; private set; }
        public AnyDataRow LSmax { get; private set; }
        public AnyDataRow LFmax { get; private set; }
        public AnyDataRow LImax { get; private set; }
        public AnyDataRow LSmin { get; private set; }
        public AnyDataRow LFmin { get; private set; }
        public AnyDataRow LImin { get; private set; }
        public AnyDataRow Lpeak { get; private set; }
    }
}

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class AnyDataRow
    {
        public AnyDataRow(double aLvl, uint aTm, double cLvl, uint cTm, double zLvl, uint zTm)
        {
            ALevel = aLvl;
            ATime = aTm;

            CLevel = cLvl;
            CTime = cTm;

            ZLevel = zLvl;
            ZTime = zTm;

            // Visible if at least one level is above -99 dB. For example, A and C at -120 with Z
            // at -50 is visible, but all three at exactly -99 is hidden.
            Visible = aLvl > -99 || cLvl > -99 || zLvl > -99;
        }

        public bool Visible { get; private set; }
        public double ALevel { get; private set; }
        public uint ATime { get; private set; }
        public double CLevel { get; private set; }
        public uint CTime { get; private set; }
        public double ZLevel { get; private set; }
        public uint ZTime { get; private set; }
    }
}
