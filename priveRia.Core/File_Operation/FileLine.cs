/*
 * Holds one parsed data record: its type, hex address and hex data, its byte count and its
 * trailing checksum byte. The short constructor sets only Size.
 */
namespace priveRia.File_Operation
{
    public class FileLine
    {
        public byte RecordType { get; set; }
        public string Address { get; set; }
        public byte Size { get; set; }
        public string Data { get; set; }
        public byte Checksum { get; set; }


        public FileLine(int size)
        {
            Size = (byte) size;
        }

        public FileLine(byte size, string address, byte recordType, string data, byte checksum)
        {
            Size = size;
            Address = address;
            RecordType = recordType;
            Data = data;
            Checksum = checksum;
        }
    }
}
