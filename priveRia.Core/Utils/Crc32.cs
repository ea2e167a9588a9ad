using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace priveRia.Utils
{
    /// <summary>
    /// CRC-32 as a HashAlgorithm, computed by System.IO.Hashing. The hash bytes are big-endian, so
    /// their hex text reads as the CRC value.
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        private readonly System.IO.Hashing.Crc32 _crc = new System.IO.Hashing.Crc32();

        public Crc32()
        {
            HashSizeValue = 32;
        }

        public override void Initialize()
        {
            _crc.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _crc.Append(new ReadOnlySpan<byte>(array, ibStart, cbSize));
        }

        protected override byte[] HashFinal()
        {
            byte[] hash = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(hash, _crc.GetCurrentHashAsUInt32());
            _crc.Reset();
            return hash;
        }
    }
}
