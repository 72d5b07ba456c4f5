namespace BrireTo.SDK.TelvoTec.Utilities
{
    /// <summary>
    /// The checksum of the Spartan block footers.
    /// </summary>
    public static class Crc
    {
        /// <summary>
        /// CRC-16/CCITT (polynomial 0x1021, most significant bit first) of length bytes from
        /// offset, continuing from crc (0 for a new checksum).
        /// </summary>
        public static ushort Crc16(ushort crc, byte[] data, int offset, int length)
        {
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
