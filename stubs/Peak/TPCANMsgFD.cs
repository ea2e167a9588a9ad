using System.Runtime.InteropServices;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Native layout with DATA marshalled as a fixed 64-byte array. Field order must not change.
    /// </summary>
    public struct TPCANMsgFD
    {
        public uint ID; // 11/29-bit message identifier
        [MarshalAs(UnmanagedType.U1)]
        public TPCANMessageType MSGTYPE; // Type of the message
        public byte DLC; // Data Length Code of the message, represents a value between 0..64
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] DATA; // Data of the message (DATA[0]..DATA[63])
    }
}
