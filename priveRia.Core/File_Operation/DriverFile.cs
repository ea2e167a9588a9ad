/*
 * Reads an Intel HEX style text file line by line, keeping only type-00 records as FileLines, then
 * segments them and stores a byte-swapped CRC-16 of the data as Checksum. ParseFile resets its
 * state on each call and returns false instead of throwing.
 */
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace priveRia.File_Operation
{
    public class DriverFile : AbstractFile
    {
        public DriverFile(string filename)
        {
            this.Filename = filename;
            this.Segments = new List<FileSegment>();
        }
        public override bool ParseFile()
        {
            AllDataLength = 0;
            this.Lines = new List<FileLine>();
            Segments = new List<FileSegment>();

            // Relative paths are rejected before any file access.
            if (!Path.IsPathRooted(Filename))
            {
                return false;
            }

            try
            {
                using StreamReader reader = new StreamReader(this.Filename);
                string line = "";

                while ((line = reader.ReadLine()) != null)
                {
                    // Only data (00) records are kept. End-of-file, address and start address
                    // records are skipped, so only the 16-bit address field is kept per line.
                    if (line.Substring(7, 2).Equals("00"))
                    {
                        // The size comes from the line length, not the count field. A 43-character
                        // line with 16 data bytes gives (43 - 11) / 2 = 16.
                        var fileLine = new FileLine((byte)((line.Length - 1 - 2 - 4 - 2 - 2) / 2));
                        fileLine.Address = line.Substring(3, 4);
                        fileLine.RecordType = (Convert.ToByte(line.Substring(7, 2), 16));
                        fileLine.Data = line.Substring(9, line.Length - 11);
                        fileLine.Checksum = Convert.ToByte(line.Substring(line.Length - 2, 2), 16);
                        this.AllDataLength += fileLine.Size;
                        this.Lines.Add(fileLine);
                    }
                }
                this.SplitIntoSegments(PACKAGE_SIZE);
                string checksum = Convert.ToString(CalculateChecksumCrc16(), 16).PadLeft(4, '0');
                // Swaps the two bytes of the lowercase hex text, so "1a2b" becomes "2b1a".
                this.Checksum = checksum.Substring(2) + checksum.Substring(0, 2);
                reader.Close();
            }
            catch(Exception)
            {
                return false;
            }
            return true;
        }
    }
}
