using priveRia.Communication;
using priveRia.Utils;

namespace priveRia.Flash
{
    /// <summary>
    /// The UDS requests sent to a MUX unit. Each call returns a new Message: the request frame on
    /// the request id, whether a reply is awaited, and the reply frame expected on the response id.
    /// Callers that write their own frame data change the returned frames in place.
    /// </summary>
    public static class FlashProtocol
    {
        /// <summary>
        /// Data bytes in one transfer package: the 122-byte block less the service byte 0x36 and
        /// the block counter.
        /// </summary>
        public const int MaxLastPackageSize = 120;

        /// <summary>
        /// Identifier of the CAN baudrate and termination setting, written as one byte: termination
        /// in the high nibble, baudrate in the low nibble.
        /// </summary>
        private const string CanConfigIdentifier = "F1A0";

        public static Message GetTesterPresent(uint requestId, uint responseId)
        {
            return Create(requestId, "023E00", TransmitType.ResponseNecessary, responseId, "027E00");
        }

        /// <summary>
        /// Extended session, which CommunicationControl needs.
        /// </summary>
        public static Message GetProgrammingSession(uint requestId, uint responseId)
        {
            return Create(requestId, "021003", TransmitType.ResponseNecessary, responseId, "025003");
        }

        public static Message GetCommunicationControl(uint requestId, uint responseId)
        {
            return Create(requestId, "03280301", TransmitType.ResponseNecessary, responseId, "026803");
        }

        /// <summary>
        /// The programming session, which puts the unit in its bootloader ("Jump To BL").
        /// </summary>
        public static Message GetDiagnosticSessionControl(uint requestId, uint responseId)
        {
            return Create(requestId, "021002", TransmitType.ResponseNecessary, responseId, "025002");
        }

        /// <summary>
        /// Reads DID 03FF. The reply is matched by its id: 62 03 FF is positive, 03 7F 22 11 marks
        /// an older bootloader.
        /// </summary>
        public static Message GetBootVersionByDid(uint requestId, uint responseId)
        {
            return Create(requestId, "032203FF", TransmitType.ResponseNecessary, responseId, "");
        }

        public static Message GetBootVersionByDidFlowControl(uint requestId, uint responseId)
        {
            return Create(requestId, "300000", TransmitType.ResponseNotNecessary, responseId, "");
        }

        /// <summary>
        /// The reply is a first frame of 18 bytes (67 01 and a 16-byte seed); its first 4 bytes are
        /// compared.
        /// </summary>
        public static Message GetRequestSeed(uint requestId, uint responseId)
        {
            return Create(requestId, "022701", TransmitType.ResponseNecessary, responseId, "10126701");
        }

        /// <summary>
        /// Released by the seed's last consecutive frame.
        /// </summary>
        public static Message GetFlowControlOfRequestSeed(uint requestId, uint responseId)
        {
            return Create(requestId, "300000", TransmitType.ResponseNecessary, responseId, "");
        }

        /// <summary>
        /// Writes the fingerprint F15A with today's date.
        /// </summary>
        public static Message GetWriteDataByIdentifier(uint requestId, uint responseId)
        {
            return Create(requestId, "062EF15A" + priveRiaUtils.GetHexStringOfDateTime(), TransmitType.ResponseNecessary, responseId, "036EF15A");
        }

        /// <summary>
        /// First frame of RequestDownload, written by the caller; the unit answers with its flow
        /// control.
        /// </summary>
        public static Message GetRequestDownload(uint requestId, uint responseId)
        {
            return Create(requestId, "", TransmitType.ResponseNecessary, responseId, "300001");
        }

        /// <summary>
        /// Consecutive frame of RequestDownload, written by the caller; the reply grants blocks of
        /// 0x7A bytes.
        /// </summary>
        public static Message GetConsecutiveData(uint requestId, uint responseId)
        {
            return Create(requestId, "", TransmitType.ResponseNecessary, responseId, "047420007A");
        }

        /// <summary>
        /// RequestDownload of length 11 (34 00 44, 4 address and 4 size bytes): the first frame
        /// holds the first 3 address bytes, e.g. "20000010" gives "100B340044200000".
        /// </summary>
        public static string GetRequestDownloadFirstFrameData(string startAddress)
        {
            return "100B340044" + startAddress.PadLeft(8, '0').Substring(0, 6);
        }

        /// <summary>
        /// The consecutive frame holds the last address byte, the length as 4 bytes and one pad
        /// byte.
        /// </summary>
        public static string GetRequestDownloadConsecutiveFrameData(string startAddress, int dataLength)
        {
            return "21" + startAddress.PadLeft(8, '0').Substring(6, 2) + dataLength.ToString("X8") + "00";
        }

        public static Message GetTransferDataStart(uint requestId, uint responseId)
        {
            return Create(requestId, "", TransmitType.ResponseNecessary, responseId, "300001");
        }

        public static Message GetTransferDataContinue(uint requestId, uint responseId)
        {
            return Create(requestId, "", TransmitType.ResponseNotNecessary, responseId, "300001");
        }

        public static Message GetTransferExit(uint requestId, uint responseId)
        {
            return Create(requestId, "0137", TransmitType.ResponseNecessary, responseId, "0177");
        }

        public static Message GetFirstDataOfChecksum(uint requestId, uint responseId)
        {
            return Create(requestId, "", TransmitType.ResponseNecessary, responseId, "300001");
        }

        public static Message GetConsecutiveDataOfChecksum(uint requestId, uint responseId)
        {
            return Create(requestId, "", TransmitType.ResponseNecessary, responseId, "057101020200");
        }

        /// <summary>
        /// The caller writes both the routine request and its expected reply.
        /// </summary>
        public static Message GetStartCheckRoutine(uint requestId, uint responseId)
        {
            return Create(requestId, "", TransmitType.ResponseNecessary, responseId, "");
        }

        /// <summary>
        /// Routine 03FF returns 16 version bytes in a first frame and two consecutive frames.
        /// </summary>
        public static Message GetVersionControl(uint requestId, uint responseId)
        {
            return Create(requestId, "04310103FF", TransmitType.ResponseNecessary, responseId, "1014710103FF");
        }

        /// <summary>
        /// Released by the version's last consecutive frame.
        /// </summary>
        public static Message VersionControlFlow(uint requestId, uint responseId)
        {
            return Create(requestId, "300000", TransmitType.ResponseNecessary, responseId, "");
        }

        public static Message GetEcuReset(uint requestId, uint responseId)
        {
            return Create(requestId, "021101", TransmitType.ResponseNecessary, responseId, "025101");
        }

        /// <summary>
        /// Exactly 8 hex digits: the caller appends the config byte and "01".
        /// </summary>
        public static Message GetWriteDataByIdentifierForBaudrate(uint requestId, uint responseId)
        {
            return Create(requestId, "052E" + CanConfigIdentifier, TransmitType.ResponseNecessary, responseId, "036E" + CanConfigIdentifier);
        }

        private static Message Create(uint requestId, string requestData, TransmitType transmitType, uint responseId, string responseData)
        {
            return new Message(CanUtils.CreateTalreTorMessage(requestId, requestData), transmitType, CanUtils.CreateTalreTorMessage(responseId, responseData));
        }
    }
}
