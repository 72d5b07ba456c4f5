/*
 * Extension methods that sort MeterType values into meter families and map them to device types
 * and display names. Is730, IsSpartanLxT, IsFullSlm and IsLegacyLxT each test for a fixed set of
 * values. IsSupported and GetDeviceTypeFromMeterType are built from those tests plus HVM100 and
 * HVM200, so a new meter type counts as supported only once it is added to one of them. Model
 * strings are converted to and from MeterType by LDConvert.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class MeterTypeExtensions
    {
        /// <summary>
        /// The 730 dosimeter family.
        /// </summary>
        public static bool Is730(this MeterType type) => type == MeterType.M730 || type == MeterType.M730IS || type == MeterType.MWD730;

        /// <summary>
        /// The 721/821 sound level meters.
        /// </summary>
        public static bool IsSpartanLxT(this MeterType type) => type == MeterType.M821 || type == MeterType.M721 || type == MeterType.M821SE || type == MeterType.M721SE;

        /// <summary>
        /// The 831 and 831C; with the legacy LxT types these map to DeviceType.Slm.
        /// </summary>
        public static bool IsFullSlm(this MeterType type) => type == MeterType.M831 || type == MeterType.M831C;

        public static bool IsLegacyLxT(this MeterType type) => type == MeterType.LxT || type == MeterType.LxTse;

        /// <summary>
        /// A meter this SDK reads and talks to.
        /// </summary>
        public static bool IsSupported(this MeterType type) => type.IsFullSlm() || type.IsLegacyLxT() || type.Is730() || type.IsSpartanLxT() || type == MeterType.HVM200 || type == MeterType.HVM100;

        /// <summary>
        /// The tests run in order: the SLM families first, then HVM100/200, then the 730 and
        /// 721/821 families, which share DeviceType.Spartan. Any type that IsSupported rejects
        /// gives DeviceType.None.
        /// </summary>
        public static DeviceType GetDeviceTypeFromMeterType(this MeterType type) =>
            type.IsFullSlm() || type.IsLegacyLxT() ? DeviceType.Slm
            : type == MeterType.HVM200 || type == MeterType.HVM100 ? DeviceType.Hvm
            : type.Is730() || type.IsSpartanLxT() ? DeviceType.Spartan
            : DeviceType.None;

        /// <summary>
        /// Lets a model string be written as model.GetMeterTypeFromModel(); LDConvert does the
        /// parsing.
        /// </summary>
        public static MeterType GetMeterTypeFromModel(this string model) => LDConvert.GetMeterTypeFromModel(model);

        /// <summary>
        /// The model's full product name; a type without one gives its short model name.
        /// </summary>
        public static string GetFullModelString(this MeterType type)
        {
            switch (type)
            {
                case MeterType.M831C: return LDConstants.ModelName831C;
                case MeterType.M831: return LDConstants.ModelName831;
                case MeterType.LxT: return LDConstants.ModelNameLxT;
                case MeterType.LxTse: return LDConstants.ModelNameLxTse;
                case MeterType.HVM200: return LDConstants.ModelNameHVM200;
                case MeterType.HVM100: return LDConstants.ModelNameHVM100;
                case MeterType.M730: return LDConstants.ModelName730;
                case MeterType.M730IS: return LDConstants.ModelName730IS;
                case MeterType.MWD730: return LDConstants.ModelNameWD730;
                case MeterType.M821: return LDConstants.ModelName821;
                case MeterType.M721: return LDConstants.ModelName721;
                case MeterType.M821SE: return LDConstants.ModelName821se;
                case MeterType.M721SE: return LDConstants.ModelName721se;
                // Every type without an LDConstants name falls back to LDConvert's short model
                // name, including unsupported ones.
                default: return LDConvert.GetModelFromMeterType(type);
            }
        }
    }
}
