using System.Runtime.InteropServices;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Field order and types define the native layout. DATA is marshalled as a fixed 8-byte array.
    /// </summary>
    public struct TPCANMsg
    {
        public uint ID; // 11/29-bit message identifier
        [MarshalAs(UnmanagedType.U1)]
        public TPCANMessageType MSGTYPE; // Type of the message
        public byte LEN; // Data Length Code of the message (0..8)
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] DATA; // Data of the message (DATA[0]..DATA[7])
    }
}
