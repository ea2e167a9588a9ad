/*
 * Converts between hex strings, byte arrays, binary bit strings and numeric CAN ids, and builds
 * TALRETORMessage objects from an id and hex data.
 */
using System;
using System.IO.Ports;
using System.Text;
using priveRia.HardwareDriver;
namespace priveRia.Utils
{
    public static class CanUtils
    {
        /// <summary>
        /// Writes two lowercase hex digits per byte, so {0x02, 0xAB} gives "02ab".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        //used by AES
        public static byte[] StringToByteArray(string hex)
        {
            int len = hex.Length;
            var arr = new byte[len / 2];

            // Reads two characters per byte, so an odd-length string throws once the last single
            // character is reached.
            for (int i = 0; i < len; i += 2)
            {
                arr[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return arr;
        }

        /// <summary>
        /// Only the first dlc bytes are used: dlc 2 with bytes 01 02 gives 258, then
        /// "0000000100000010". Any exception, such as a dlc larger than data, yields null.
        /// </summary>
        public static string GetBinaryStringOfMessage(TALRETORMessage message)
        {

            try
            {
                byte[] data = new byte[message.dlc];

                for (int i = 0; i < message.dlc; i++)
                {
                    data[i] = message.data[i];
                }

                return Convert.ToString(
                Convert.ToInt64(BitConverter.ToString(data).Replace("-", ""), 16), 2)
                .PadLeft(message.dlc * 8, '0');
            }
            catch (Exception)
            {
                return null;
            }

        }
        public static string GetBinaryStringOfMessageID(uint id) { 
             return Convert.ToString(id, 2).PadLeft(29, '0');
        }

        public static uint ConvertToTalreTorMessageID(string messageId)
        {
            // Parses a decimal string, writes it as 32 bits and drops the top 3, which keeps the
            // low 29 bits: "4294967295" becomes 0x1FFFFFFF.
            messageId= Convert.ToString(Convert.ToUInt32(messageId), 2).PadLeft(32, '0').Substring(3);
            return Convert.ToUInt32(messageId, 2);
        }
        /// <summary>
        /// Bits per second of a flashing baudrate: "50K" gives 50000 and "1M" gives 1000000.
        /// </summary>
        public static uint GetBitrate(string baudrate)
        {
            // A string with neither suffix falls into the K branch, so "500" gives 500000.
            return baudrate.EndsWith("M")
                ? uint.Parse(baudrate.TrimEnd('M')) * 1000000
                : uint.Parse(baudrate.TrimEnd('K')) * 1000;
        }

        public static TALRETORMessage CreateTalreTorMessage(uint messId, string hexData)
        {
            var message = new TALRETORMessage()
            {
                id = messId,
                HexStringData = hexData
            };

            return message;
        }
    }
}
