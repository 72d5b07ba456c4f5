using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// UTF-8 text of the bytes up to the first zero byte (LDConvert.ByteArrayToString).
        /// </summary>
        public static string ByteArrayToString(this byte[] bytes) => LDConvert.ByteArrayToString(bytes);
    }
}
