/*
 * Parses a Motorola S-record text file. S1, S2 and S3 data records become FileLines with 16-, 24-
 * or 32-bit addresses, and the tail of an S9 record is kept as KeyString. The lines are then
 * segmented, and Checksum is set to the CRC-16 of the segment data with its two bytes swapped.
 * ParseFile resets its state on each call and reports any failure as false.
 */
using System;
using System.IO;
using System.Windows;

namespace priveRia.File_Operation
{
    public class SrecFile : AbstractFile
    {
        public SrecFile(string filename)
        {
            this.Filename = filename;
            this.Segments = new System.Collections.Generic.List<FileSegment>();
        }

        public override bool ParseFile()
        {
            AllDataLength = 0;
            this.Lines = new System.Collections.Generic.List<FileLine>();
            this.Segments = new System.Collections.Generic.List<FileSegment>();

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

                    // Other record types, such as S0 headers, are skipped unless they are S9.
                    if (line.Substring(0, 2) == "S1" || line.Substring(0, 2) == "S2" || line.Substring(0, 2) == "S3")
                    {
                        FileLine fileLine = new FileLine(0);
                        // RecordType is the single digit after 'S', so it is 1, 2 or 3.
                        fileLine.RecordType = (Convert.ToByte(line.Substring(1, 1), 16));
                        fileLine.Checksum = Convert.ToByte(line.Substring(line.Length - 2, 2), 16);

                        switch (line.Substring(0, 2))
                        {
                            case "S1":
                                // The size comes from the line length, not the count field. A
                                // 42-character S1 line with 16 data bytes gives (42 - 10) / 2 =
                                // 16.
                                fileLine.Size = (byte) ((line.Length - 2 - 2 - 4 - 2) / 2);
                                fileLine.Address = line.Substring(4, 4); //discard "S1"
                                fileLine.Data = line.Substring(8, line.Length - 10);
                                break;
                            case "S2":
                                fileLine.Size = (byte) ((line.Length - 2 - 2 - 6 - 2) / 2);
                                fileLine.Address = line.Substring(4, 6); //discard "S2"
                                fileLine.Data = line.Substring(10, line.Length - 12);
                                break;
                            case "S3":
                                fileLine.Size = (byte) ((line.Length - 2 - 2 - 8 - 2) / 2);
                                fileLine.Address = line.Substring(4, 8); //discard "S3"
                                fileLine.Data = line.Substring(12, line.Length - 14);
                                break;
                        }
                        this.AllDataLength += fileLine.Size;
                        this.Lines.Add(fileLine);
                    }
                    else if (line.Substring(0, 2) == "S9")
                    {
                        // Everything after "S9" is stored, including its count, address and
                        // checksum fields.
                        this.KeyString = line.Substring(2);
                    }
                }
                this.SplitIntoSegments(PACKAGE_SIZE);
                // This is uppercase four-digit hex, byte-swapped below, so "1A2B" becomes "2B1A".
                string checksum = CalculateChecksumCrc16().ToString("X4");
                this.Checksum = checksum.Substring(2) + checksum.Substring(0, 2);
                reader.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
