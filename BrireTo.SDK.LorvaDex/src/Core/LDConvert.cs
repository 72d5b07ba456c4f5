using System;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Conversions between meter data and the SDK's types. Not static, so meter-specific
    /// converters can derive from it.
    /// </summary>
    public partial class LDConvert
    {
        /// <summary>
        /// Reads a sequential struct from the bytes at offset; fields past the end of the bytes
        /// read as zero.
        /// </summary>
        public static T ByteArrayToStruct<T>(byte[] data, int offset = 0) where T : struct
        {
            var buffer = data;
            var size = Marshal.SizeOf<T>();
            if (data.Length - offset < size)
            {
                buffer = new byte[size];
                Array.Copy(data, offset, buffer, 0, Math.Max(0, data.Length - offset));
                offset = 0;
            }
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject() + offset);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// The short model name ("831C", "LxT", "730") that keys and daemon arguments carry.
        /// </summary>
        public static string GetModelFromMeterType(MeterType meterType) => meterType.GetConnectionString();

        /// <summary>
        /// Reads a model name as a meter reports or a file stores it ("831C", "M831C",
        /// "Spartan 730", "SoundTrack LxT®"); an unknown name gives Unknown.
        /// </summary>
        public static MeterType GetMeterTypeFromModel(string model)
        {
            var name = (model ?? "").Trim();
            var types = Enum.GetValues(typeof(MeterType)).Cast<MeterType>().Where(t => t > MeterType.Unknown).ToArray();
            var found = types.FirstOrDefault(t => string.Equals(t.GetFullModelString(), name, StringComparison.OrdinalIgnoreCase));
            if (found != MeterType.Unknown) return found;
            foreach (var prefix in new[] { "Model ", "Spartan ", "SoundExpert ", "M" })
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.Length > prefix.Length && (prefix != "M" || char.IsDigit(name[1])))
                {
                    name = name.Substring(prefix.Length).Trim();
                    break;
                }
            }
            return types.FirstOrDefault(t => string.Equals(t.GetConnectionString(), name, StringComparison.OrdinalIgnoreCase));
        }

        public static DeviceType GetDeviceTypeFromMeterType(MeterType meterType) => meterType.GetDeviceTypeFromMeterType();

        public static int ConvertHoursToSeconds(int hours) => hours * 3600;

        public static float ConvertMicroToMilliSeconds(uint microSeconds) => microSeconds / 1000f;

        /// <summary>
        /// UTF-8 text of the bytes up to the first zero byte (or all of them).
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            if (bytes == null) return string.Empty;
            var n = Array.IndexOf(bytes, (byte)0);
            return System.Text.Encoding.UTF8.GetString(bytes, 0, n < 0 ? bytes.Length : n);
        }
    }
}
