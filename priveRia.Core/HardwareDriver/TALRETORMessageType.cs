using System;

namespace priveRia.HardwareDriver
{
    /// <summary>
    /// Marked Flags, yet STATUS equals STANDARD | EXTENDED, so compare with equality rather than
    /// HasFlag.
    /// </summary>
    [Flags]
    public enum TALRETORMessageType
    {
        TALRETOR_MESSAGE_STANDARD = 0x01,   // The TALRETOR message is a CAN Standard Frame (11-bit identifier)
        TALRETOR_MESSAGE_EXTENDED = 0x02,   // The TALRETOR message is a CAN Extended Frame (29-bit identifier)
        TALRETOR_MESSAGE_STATUS = 0x03      // The TALRETOR message is a CAN Status Frame
    }
}
