/*
 * Fixed-length character buffers for marshaling: each struct wraps one char array laid out inline
 * at 16, 32, 64 or 256 elements. The array is null until the caller assigns one.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct String16_t
    {
        /// <summary>
        /// SizeConst fixes the unmanaged field at 16 elements; under the default Ansi character set
        /// each char takes one byte.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public char[] value;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct String256_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public char[] value;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct String32_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public char[] value;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct String64_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] value;
    }
}
