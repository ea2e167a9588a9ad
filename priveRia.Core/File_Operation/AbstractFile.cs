/*
 * Base for parsers of hex-record text files. A subclass's ParseFile fills Lines, then
 * SplitIntoSegments groups lines with contiguous addresses into FileSegments and cuts each
 * segment's hex data into packages. GetMessageCountOfFile and the CRC helpers read Segments, so
 * they depend on segmentation having run first.
 */
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace priveRia.File_Operation
{
    public abstract class AbstractFile
    {
        /// <summary>
        /// Both parsers pass this to SplitIntoSegments, and FillSegment turns it into a chunk
        /// length of 122 * 2 - 4 = 240 hex characters.
        /// </summary>
        protected const int PACKAGE_SIZE = 122;

        public string Filename { get; set; } = "";
        public List<FileLine> Lines { get; set; } = new List<FileLine>();
        public int AllDataLength { get; set; }
        public string Checksum { get; set; } = "";
        public string KeyString { get; set; } = "";
        public List<FileSegment> Segments { get; set; }

        public abstract bool ParseFile();

        /// <summary>
        /// A line joins the current segment when the next line's address equals its own plus its
        /// byte count (two hex characters per byte). For example, a line at 0x0100 with 32 hex
        /// characters is contiguous with one at 0x0110. With fewer than two lines the loop never
        /// runs and no segment is added.
        /// </summary>
        public virtual void SplitIntoSegments(int packageSize)
        {
            var segment = new FileSegment();

            for (int i = 0; i < Lines.Count - 1; i++)
            {
                if (Convert.ToInt32(Lines[i + 1].Address, 16) - Convert.ToInt32(Lines[i].Address, 16) == Lines[i].Data.Length / 2)
                {
                    segment.Lines.Add(Lines[i]);
                    // This is the last pair and it is still contiguous, so the final line is
                    // appended and the segment is closed.
                    if (i == Lines.Count - 2)
                    {
                        FillSegment(segment, i + 1, packageSize);
                    }
                }
                else
                {
                    // There is a gap after line i, so line i closes the current segment. If this
                    // is the last pair, the final line then forms a segment of its own.
                    FillSegment(segment, i, packageSize);
                    segment = new FileSegment();
                    if (i == Lines.Count - 2)
                    {
                        FillSegment(segment, i + 1, packageSize);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the line at index, then derives the start address, concatenated data and byte count
        /// from all of the segment's lines before storing the segment.
        /// </summary>
        private void FillSegment(FileSegment segment, int index, int packageSize)
        {
            segment.Lines.Add(Lines[index]);
            segment.StartAddress = segment.Lines[0].Address;

            foreach (var line in segment.Lines)
            {
                segment.Data.Append(line.Data);
                segment.DataLength += line.Size;
            }
            segment.Packages = priveRiaUtils.SplitStringIntoChunks(segment.Data.ToString(), packageSize * 2 - 4);
            Segments.Add(segment);
        }

        public virtual int GetMessageCountOfFile()
        {
            int messageCount = 0;
            foreach (var segment in Segments)
            {
                messageCount += 2; //request segment, check response

                foreach (var package in segment.Packages)
                {
                    // For example, a 240-character package is 120 bytes, and (120 - 4) / 7 = 16
                    // follow-up messages, so it counts 1 + 16 + 1 = 18.
                    messageCount += 1 + ((package.Length / 2 - 4) / 7) + 1; //send first message, send subsequent messages, check package
                }
                messageCount++; //finish segment
            }
            messageCount++;//sending checksum
            return messageCount;
        }

        /// <summary>
        /// Returns the CRC-32 of all segment data as uppercase hex, two characters per hash byte.
        /// </summary>
        protected string CalculateCrc()
        {
            var sb = new StringBuilder();
            foreach (var segment in Segments)
            {
                sb.Append(segment.Data);
            }
            var data = StringToByteArray(sb.ToString());
            var crc = new Crc32();
            string hash = String.Empty;
            foreach (var bytes in crc.ComputeHash(data)) { hash += bytes.ToString("x2").ToUpper();
        }
        return hash;
        }
        /// <summary>
        /// Computes the NullFX DNP CRC-16 over the bytes of all segments in order. The parsers
        /// byte-swap its hex text into Checksum.
        /// </summary>
        protected uint CalculateChecksumCrc16()
        {
            var sb = new StringBuilder();
            foreach (var segment in Segments)
            {
                sb.Append(segment.Data);
            }
            var data = StringToByteArray(sb.ToString());
            ushort crc_16 = NullFX.CRC.Crc16.ComputeChecksum(NullFX.CRC.Crc16Algorithm.Dnp, data);
            Console.WriteLine("Segment of bytes CRC: {0:X8}", crc_16);
            return crc_16;
        }


        /// <summary>
        /// Runs a 16-bit shift register over the characters of the hex text. A character equal to
        /// '1' feeds a 1 bit and any other feeds a 0.
        /// </summary>
        protected int GetCrc16()
        {
            var sb = new StringBuilder();
            foreach (var segment in Segments)
            {
                sb.Append(segment.Data);
            }

            string message = BitConverter.ToString(StringToByteArray(sb.ToString())).Replace("-", "");

            bool[] remainder = new bool[17];
            bool[] div = new bool[16];
            bool xorOccured = false;
            string crc16 = string.Empty;

            for (int i = 0; i < 16; i++)
            {
                div[i] = false;
            }

            for (int j = 0; j < message.Length; j++)
            {
                xorOccured = ('1' == message[j]) ^ div[15];
                div[15] = div[14];
                div[14] = div[13];
                div[13] = div[12] ^ xorOccured;
                div[12] = div[11] ^ xorOccured;
                div[11] = div[10] ^ xorOccured;
                div[10] = div[9] ^ xorOccured;
                div[9] = div[8];
                div[8] = div[7] ^ xorOccured;
                div[7] = div[6];
                div[6] = div[5] ^ xorOccured;
                div[5] = div[4] ^ xorOccured;
                div[4] = div[3];
                div[3] = div[2];
                div[2] = div[1] ^ xorOccured;
                div[1] = div[0];
                div[0] = xorOccured;
            }

            for (int i = 0; i < 16; i++)
            {
                remainder[15 - i] = div[i];
            }
            remainder[16] = false;

            // The register is read in reverse order with every bit inverted, and the result is
            // parsed as binary.
            for (int i = 0; i < 16; i++)
            {
                if (remainder[i])
                {
                    crc16 += "0";
                }
                else
                {
                    crc16 += "1";
                }
            }
            return Convert.ToInt32(crc16, 2);
        }

        /// <summary>
        /// Reads two hex characters per byte. An odd length makes the last Substring throw.
        /// </summary>
        private byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
            .ToArray();
        }
    }
}
