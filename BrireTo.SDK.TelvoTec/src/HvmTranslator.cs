/*
 * Abstract base for HVM translators that holds size and offset constants for derived classes,
 * fills an HvmRecord from a sidecar JSON ".meta" file, and converts vibration values between m/s²
 * and the record's selected units. ConvertToMpss turns a stored value into m/s², and
 * ConvertUnitsFromMps2 turns it back, clamping its size and logging overload times in the record.
 * GetA8ForWholeBody chains both, reading each axis through GetIndexedAeq. Derived classes supply
 * the full-file and overall translation methods.
 */
using System;
using System.Dynamic;
using System.IO;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.MimeMex;
using Newtonsoft.Json.Linq;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.TelvoTec
{
    public abstract class HvmTranslator : TranslatorBase, IHvmTranslator
    {
        /// <summary>
        /// This class translates HVM files
        /// </summary>
        /// 

        // Setup variables
        protected readonly int SetupSize = 56;
        protected readonly int RunTimeSize = 8;
        protected readonly int FileNameLengthInBytes = 12;
        protected readonly int FileNameIndex = 28;
        protected readonly int LastSectionLength = 260;
        protected readonly int RecordLength = 2560;
        protected readonly int RunTimeOffset = 2222;
        protected readonly int MaxDataSectionSize = 1920;
        protected readonly int BytesPerSample = 2;
        protected readonly int FileRegisterOffset = 2235;
        /// <summary>
        /// Not readonly and not set here, so it stays 0 unless a derived class assigns it.
        /// </summary>
        protected int FileVersionOffset;
        public float MeterMinFloatValue => _meterMinFloatValue;

        public float MeterMaxFloatValue => _meterMaxFloatValue;

        /// <summary>
        /// These bounds drive the clamping in ConvertUnitsFromMps2, and -1E+9 stands in for the dB
        /// value of zero.
        /// </summary>
        private readonly float _meterMinFloatValue = 1E-9f;

        private readonly float _meterMaxFloatValue = 1E+9f;

        protected string MachineName = Environment.MachineName;
        protected DateTime prevRecEndTime = DateTime.MinValue;

        public HvmTranslator()
        {
        }

        public abstract Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge);

        public abstract Tuple<ServiceReply, IDataFileInfo> TranslateOverallComplete(string fileName);

        /// <summary>
        /// Returns null unless the record is an HvmRecord and a matching .meta file exists.
        /// </summary>
        public override GeneralInfo ReadMetaData(ILDRecord record, string filename)
        {
            GeneralInfo result = null;
            if (record is HvmRecord hvmRecord)
            {
                // The meta file sits beside the data file with the same base name, so
                // "C:\data\run1.hvm" looks for "C:\data\run1.meta".
                string metaFileName = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".meta");
                if (File.Exists(metaFileName))
                {
                    JObject json = JObject.Parse(File.ReadAllText(metaFileName));
                    hvmRecord.Model = (string)json?["Model"];
                    hvmRecord.SerialNumber = (string)json?["SerialNumber"];
                    hvmRecord.FwVersion = (string)json?["FirmwareVersion"];
                    hvmRecord.User = (string)json?["User"];
                    hvmRecord.Location = (string)json?["Location"];
                    hvmRecord.JobDescription = (string)json?["JobDescription"];
                    hvmRecord.Note = (string)json?["Note"];
                    // Unlike the string casts, which give null for a missing key, these explicit
                    // bool and double conversions throw when the key is absent or null.
                    hvmRecord.DisplayLimitLine = (bool)json?["DisplayLimitLine"];
                    hvmRecord.LimitLineValue = (double)json?["LimitLineValue"];

                    // Only the four text fields are copied out, while the device fields stay on
                    // the record.
                    result = new GeneralInfo() { User = hvmRecord.User, Location = hvmRecord.Location, JobDescription = hvmRecord.JobDescription, Note = hvmRecord.Note };
                }
            }
            return result;
        }

        /// <summary>
        /// Pushed the rules for any recalculation outside of determining the preferred units.
        /// For example, VDVs and peak values need to be recalculated when converting from dB to m/s2.
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <param name="rec">Record</param>
        /// <param name="timeStampTicks">The timestamp </param>
        /// <returns>float</returns>
        protected float ConvertUnitsFromMps2(float value, HvmRecord rec, long timeStampTicks = 0)
        {
            var retVal = (double)value;
            var convertG = 1.0;
            var dBRef = 1.0;

            // Values at or above 1.842e9 skip conversion and come back unchanged, and when a
            // timestamp is given, its time is added to rec.Overloads once.
            if (retVal < 1.842e9)
            {
                retVal = rec.GetPreferredUnits(value);
                if (rec.SelectedUnits == HvmUnits.SelectUnitsDb)
                {
                    dBRef = rec.dBReference == ReferenceLevel.RefLevel1uPa ? 1e-6 : 1e-5;
                    // convertG stays 1.0, so the reference alone scales the value: 0.01 with the 1
                    // µPa reference gives 20 * log10(0.01 / 1e-6) = 80. A zero input gives -1E+9
                    // rather than negative infinity.
                    retVal = retVal == 0 ? -MeterMaxFloatValue : 20 * Math.Log10(retVal / (dBRef * convertG));
                }
                else if (Math.Abs(retVal) < MeterMinFloatValue || Math.Abs(retVal) > MeterMaxFloatValue)
                {
                    // For example, 5e-10 becomes 0 and -2e9 becomes -1e9, since negative values
                    // never reach the overload branch.
                    retVal = Math.Abs(retVal) < MeterMinFloatValue ? 0 : retVal;
                    retVal = Math.Abs(retVal) > MeterMaxFloatValue ? Math.Sign(retVal) * MeterMaxFloatValue : retVal;
                }
            }
            else if (timeStampTicks > 0)
            {
                var timeStamp = new DateTime(timeStampTicks);
                if (!rec.Overloads.Contains(timeStamp))
                    rec.Overloads.Add(timeStamp);
            }

            return (float)retVal;
        }

        /// <summary>
        /// Converts raw unshifted data back into m/s
        /// </summary>
        /// <param name="value"></param>
        /// <param name="dBRef"></param>
        /// <param name="units"></param>
        /// <returns></returns>
        protected float ConvertToMpss(float value, ReferenceLevel dBRef, HvmUnits units)
        {
            var retVal = value;
            // Any unit not listed here, such as plain m/s², passes through unchanged.
            switch (units)
            {
                case HvmUnits.SelectUnitsCms:
                    retVal = retVal / 100;
                    break;
                case HvmUnits.SelectUnitsFps:
                    // Converts via the ratio of standard gravity in m/s² to ft/s².
                    retVal = retVal * (float)9.80665 / (float)32.174;
                    break;
                case HvmUnits.SelectUnitsIps:
                    retVal = retVal / (float)39.3701;
                    break;
                case HvmUnits.SelectUnitsDb:
                    // Inverts the dB step in ConvertUnitsFromMps2, because dividing by 10 makes
                    // the references 1e-6 and 1e-5: 80 dB with the 1 µPa reference gives 1e4 *
                    // 1e-6 = 0.01.
                    retVal = (float)(Math.Pow(10, (retVal / 20.0)) * (dBRef == ReferenceLevel.RefLevel1uPa ? 0.00001f : 0.0001f) / 10);
                    break;

                case HvmUnits.SelectUnitsG:
                    retVal *= (float)9.80665;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// A8 is the largest per-axis value of k * Aeq * sqrt(T / 8 h), with A8RunTime in seconds.
        /// It is taken in m/s2 and returned in the record's units.
        /// For example, x Aeq 0.5 over 7200 s gives 1.4 * 0.5 * 0.5 = 0.35.
        /// </summary>
        protected float GetA8ForWholeBody(HvmRecord record, int A8RunTime)
        {
            var retVal = 0.0;
            for (var index = 0; index < 3; index++)
            {
                // Index 0 and 1 (x and y) use a weighting of 1.4 and index 2 (z) uses 1, and the
                // sum at index 3 is never read by this loop.
                var k = index == 2 ? 1 : 1.4;
                var indexAeq = ConvertToMpss((float)GetIndexedAeq(record, index), record.dBReference, record.SelectedUnits);
                // The double cast keeps the time ratio fractional rather than letting integer
                // division truncate it.
                var a8ForAxis = k * indexAeq * Math.Sqrt(A8RunTime / (double)LDConvert.ConvertHoursToSeconds(8));
                if (a8ForAxis > retVal)
                {
                    retVal = a8ForAxis;
                }
            }
            // No timestamp is passed, so an overload-sized result is returned as is without being
            // logged.
            return ConvertUnitsFromMps2((float)retVal, record);
        }

        private double GetIndexedAeq(HvmRecord record, object index)
        {
            var retVal = 0.0;
            // The boxed index must hold an int or the cast throws, and any index outside 0 to 3
            // gives 0.
            switch ((int)index)
            {
                case 0:
                    retVal = record.OvAeqX;
                    break;
                case 1:
                    retVal = record.OvAeqY;
                    break;
                case 2:
                    retVal = record.OvAeqZ;
                    break;
                case 3:
                    retVal = record.OvAeqSum;
                    break;
            }
            return retVal;
        }
    }
}
