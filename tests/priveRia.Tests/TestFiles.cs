using System;
using System.IO;
using System.Linq;
using System.Text;

namespace priveRia.Tests
{
    /// <summary>
    /// Makes the input files: SREC (S3 records, 16 bytes a line, an optional S9 signature line
    /// first), driver.hex beside the assemblies, and a folder for the rest.
    /// </summary>
    internal static class TestFiles
    {
        public static readonly byte[] DriverData = Enumerable.Range(0, 32).Select(i => (byte)(0xD0 + i)).ToArray();

        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "priveRia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static byte[] Data(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();
        }

        public static string Srec(byte[] data, uint address, string signatureHex = null)
        {
            var text = new StringBuilder();
            if (signatureHex != null)
                text.AppendLine("S9" + signatureHex);
            for (int offset = 0; offset < data.Length; offset += 16)
            {
                byte[] record = BitConverter.GetBytes(address + (uint)offset).Reverse()
                    .Concat(data.Skip(offset).Take(16)).ToArray();
                text.AppendLine("S3" + Record((byte)(record.Length + 1), record, 0));
            }
            text.AppendLine("S70500000000FA");
            string path = Path.Combine(Folder(), "app.srec");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        /// <summary>
        /// driver.hex goes where FlashHandler looks first: the output folder.
        /// </summary>
        public static void DriverHex()
        {
            var text = new StringBuilder();
            for (int offset = 0; offset < DriverData.Length; offset += 16)
            {
                byte[] record = new[] { (byte)(offset >> 8), (byte)offset, (byte)0 }.Concat(DriverData.Skip(offset).Take(16)).ToArray();
                text.AppendLine(":" + Record(16, record, 1));
            }
            // A start linear address record, as linkers put at the end, carries no data.
            text.AppendLine(":0400000520000010C7");
            text.AppendLine(":00000001FF");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "driver.hex"), text.ToString());
        }

        /// <summary>
        /// Count byte, record bytes and the checksum in hex: the one's complement of the sum for
        /// SREC, the two's complement (adjust 1) for Intel HEX.
        /// </summary>
        private static string Record(byte count, byte[] record, int adjust)
        {
            byte[] all = new[] { count }.Concat(record).ToArray();
            return Convert.ToHexString(all) + ((byte)(~all.Sum(b => b) + adjust)).ToString("X2");
        }
    }
}
