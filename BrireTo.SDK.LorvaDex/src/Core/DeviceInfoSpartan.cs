/*
 * Two device-information structs laid out for marshalling, each with an explicit conversion from
 * DeviceInfoSpartanV1_t that uses reflection to copy every public field of the source onto the
 * target field with the same name. The copy writes into a boxed target so the writes persist, then
 * unboxes the result. Target fields with no counterpart in the source keep their default values.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Core
{
    /*
     * Device Information
     */
    [Serializable()]
    public struct DeviceInfoSpartan_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// When marshalled, ByValTStr fields become fixed inline character buffers; a longer string
        /// is cut to SizeConst minus one characters so the terminating null fits.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String HWVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String FWVersion;

        public Single Sensitivity;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Manufacturer;

        public UInt32 FWDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U4)]
        public UInt32[] Options;

        public UInt32 SequenceId;

        public static explicit operator DeviceInfoSpartan_t(DeviceInfoSpartanV1_t v)
        {
            var val = new DeviceInfoSpartan_t();
            Object from = v;
            // The target must be boxed first, because FieldInfo.SetValue on the unboxed struct
            // would change only a temporary copy. Here the fields are written into this one box
            // and read back by the cast at the end.
            Object to = val;
            Type t1 = typeof(DeviceInfoSpartanV1_t);
            Type t2 = typeof(DeviceInfoSpartan_t);
            foreach (var fieldFrom in t1.GetFields())
            {
                //destination field with same name
                var fieldTo = t2.GetField(fieldFrom.Name);
                // Every public V1 field needs a field here with the same name and an assignable
                // type, since GetField returns null for a name this type lacks.
                fieldTo.SetValue(to, fieldFrom.GetValue(from));
            }
            return (DeviceInfoSpartan_t)to;
        }
    }

    [Serializable()]
    public struct DeviceInfoSpartanV2_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String HWVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String FWVersion;

        public Single Sensitivity;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Manufacturer;

        public UInt32 FWDate;

        /// <summary>
        /// Sequential layout with Size = 32 makes this marshal as 32 bytes, room for eight UInt32
        /// flags, while managed code reaches only the first of them through FixedElementField.
        /// </summary>
        [UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 32)]
        public struct fo
        {
            public UInt32 FixedElementField;//minimum one field

        } //Options Flags
        public fo Options;

        public static explicit operator DeviceInfoSpartanV2_t(DeviceInfoSpartanV1_t v)
        {
            var val = new DeviceInfoSpartanV2_t();
            Object from = v;
            Object to = val;
            Type t1 = typeof(DeviceInfoSpartanV1_t);
            Type t2 = typeof(DeviceInfoSpartanV2_t);
            foreach (var fieldFrom in t1.GetFields())
            {
                //destination field with same name
                var fieldTo = t2.GetField(fieldFrom.Name);
                fieldTo.SetValue(to, fieldFrom.GetValue(from));
            }
            return (DeviceInfoSpartanV2_t)to;
        }
    }
}
