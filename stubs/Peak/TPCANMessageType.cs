using System;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Bit flags combined with OR, so EXTENDED | FD | BRS is 0x0E. STANDARD is zero, so it means
    /// EXTENDED is absent and cannot be tested with HasFlag.
    /// </summary>
    [Flags]
    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0x00, // The PCAN message is a CAN Standard Frame (11-bit identifier)
        PCAN_MESSAGE_RTR = 0x01, // The PCAN message is a CAN Remote-Transfer-Request Frame
        PCAN_MESSAGE_EXTENDED = 0x02, // The PCAN message is a CAN Extended Frame (29-bit identifier)
        PCAN_MESSAGE_FD = 0x04, // The PCAN message represents a FD frame in terms of CiA Specs
        PCAN_MESSAGE_BRS = 0x08, // The PCAN message represents a FD bit rate switch (CAN data at a higher bit rate)
        PCAN_MESSAGE_ESI = 0x10, // The PCAN message represents a FD error state indicator (CAN FD transmitter was error active)
        PCAN_MESSAGE_STATUS = 0x80  // The PCAN message represents an error frame (Status information)
    }
}
