/*
 * Pairs a transmitted CAN frame with its expected response frame and whether a response is
 * required; the private parameterless constructor leaves all three unset.
 */
using priveRia.HardwareDriver;

namespace priveRia.Communication
{
    public class Message
    {
        public TALRETORMessage TransmitMessage { get; set; }
        public TransmitType TransmitType { get; set; }
        public TALRETORMessage ResponseMessage { get; set; }

        public Message(TALRETORMessage transmitMess, TransmitType transmitType, TALRETORMessage responseMess)
        {
            TransmitMessage = transmitMess;
            this.TransmitType = transmitType;
            ResponseMessage = responseMess;
        }

        private Message()
        {
        }
    }
}
