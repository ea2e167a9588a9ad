// Stand-in for the NullFX.CRC package (not served by the registry): only the CRC-16/DNP checksum
// that AbstractFile calls.
namespace NullFX.CRC
{
    /// <summary>
    /// The CRC-16 variants this stand-in computes.
    /// </summary>
    public enum Crc16Algorithm
    {
        Dnp
    }

    /// <summary>
    /// CRC-16/DNP: polynomial 0x3D65 reflected (0xA6BC), initial value 0, output inverted.
    /// "123456789" gives 0xEA82.
    /// </summary>
    public static class Crc16
    {
        public static ushort ComputeChecksum(Crc16Algorithm algorithm, byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA6BC) : (ushort)(crc >> 1);
                }
            }
            return (ushort)~crc;
        }
    }
}
