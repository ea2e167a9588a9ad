/*
 * Classifies a frame from the strings CanHandler fills: the top four bits of binaryData give the
 * MessageType, and hex characters 2 to 5 give the RequesType, so 0227010000000000 yields Single
 * and ReadSeed.
 */
using CanMessage = priveRia.HardwareDriver.TALRETORMessage;
using System;

namespace priveRia.Flash
{
    public static class TransportProtocol
    {
        public static MessageType GetMessageType(CanMessage message)
        {
            string st = message.binaryData.Substring(0, 4);
            return (MessageType)Convert.ToByte(st, 2);
        }
        public static RequesType GetRequestType(CanMessage message)
        {
            string st = message.HexStringData.Substring(2, 4);
            return (RequesType)Convert.ToUInt32(st, 16);
        }
    }
}
