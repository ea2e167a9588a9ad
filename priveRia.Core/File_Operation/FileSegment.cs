/*
 * Represents one run of address-contiguous lines, holding the first address, total byte count,
 * concatenated hex data and that data cut into packages. Every collection starts out empty.
 */
using System.Collections.Generic;
using System.Text;

namespace priveRia.File_Operation
{
    public class FileSegment
    {
        public string StartAddress { get; set; }
        public int DataLength { get; set; }
        public List<FileLine> Lines { get; set; }
        public StringBuilder Data { get; set; }
        public List<string> Packages { get; set; }

        public FileSegment()
        {
            StartAddress = "";
            DataLength = 0;
            Lines = new List<FileLine>();
            Data = new StringBuilder();
            Packages = new List<string>();
        }
    }
}
