/*
 * Runs request and response exchanges with a device over a CanHandler: the caller sends one
 * Message and blocks until the receive event delivers a matching reply or the timeout runs out.
 * SendAndWait records the awaited Message under a lock before sending. The event handler reads
 * that Message to decide whether an incoming single, first, consecutive or flow frame completes
 * the wait. For multi-frame replies, UnlockSecurity and ReadBootVersion let the first frame set
 * the request type, later frames fill a buffer, and a separate handle signals the last frame. The
 * current message, last result and buffers are single fields, so overlapping calls replace each
 * other's state.
 */
using System;
using System.Threading;
using priveRia.Communication;
using priveRia.Flash;
using priveRia.HardwareDriver;
using priveRia.Utils;

namespace priveRia.Production
{
    public class UdsClient : IDisposable
    {
        private const int DefaultResponseTimeout = 2000;
        private readonly CanHandler _canHandler;
        private readonly AutoResetEvent _responseWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Set only by consecutive frame 0x22 of a seed reply, once the seed bytes are stored;
        /// _versionCompletedWaitHandle plays the same part for version replies.
        /// </summary>
        private readonly AutoResetEvent _seedCompletedWaitHandle = new AutoResetEvent(false);
        private readonly AutoResetEvent _versionCompletedWaitHandle = new AutoResetEvent(false);
        private readonly object _syncRoot = new object();
        private readonly AesSeedKey _aesSeedKey;
        /// <summary>
        /// Holds the version reply: 4 bytes from the first frame plus 7 from each of frames 0x21
        /// and 0x22, which makes 18.
        /// </summary>
        private readonly byte[] _versionInfo = new byte[18];
        private Message _currentMessage;
        /// <summary>
        /// Written by the first frame and read by the consecutive frames that follow it; it is
        /// reset to None once frame 0x22 has been handled.
        /// </summary>
        private RequesType _requestType;
        private UdsStepResult _lastResult;

        public UdsClient(CanHandler canHandler)
        {
            _canHandler = canHandler ?? throw new ArgumentNullException(nameof(canHandler));
            _aesSeedKey = new AesSeedKey();
            _canHandler.OnTalretorMessageReady += CanHandler_OnTalretorMessageReady;
        }

        public UdsStepResult SendAndWait(Message message, int delayMs = 0, int responseTimeout = DefaultResponseTimeout)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            // With no CAN device, nothing is sent and the step fails at once as an unexpected
            // response.
            if (_canHandler.Device == CanDevice.NONE) return UdsStepResult.UnexpectedResponse();

            if (message.TransmitType == TransmitType.ResponseNotNecessary)
            {
                _canHandler.SendCANMessage(message.TransmitMessage);
                Sleep(delayMs);
                return UdsStepResult.Success();
            }

            // The awaited Message is stored and the handle reset before sending, so a reply that
            // arrives right after SendCANMessage is already matched against it.
            lock (_syncRoot)
            {
                _currentMessage = message;
                _lastResult = null;
                _responseWaitHandle.Reset();
            }

            _canHandler.SendCANMessage(message.TransmitMessage);
            // Returns Timeout after responseTimeout milliseconds; the delay is applied only once a
            // reply has arrived.
            if (!_responseWaitHandle.WaitOne(responseTimeout))
            {
                return UdsStepResult.Timeout();
            }

            Sleep(delayMs);
            return _lastResult ?? UdsStepResult.UnexpectedResponse();
        }

        public UdsStepResult UnlockSecurity(uint requestId, uint responseId)
        {
            // The seed buffer and its completion handle are cleared first, so bytes and signals
            // from an earlier exchange are not reused.
            Array.Clear(_aesSeedKey.mcuRawData, 0, _aesSeedKey.mcuRawData.Length);
            _seedCompletedWaitHandle.Reset();

            UdsStepResult result = SendAndWait(FlashProtocol.GetRequestSeed(requestId, responseId), 100, 5000);
            if (!result.IsSuccess) return result;

            // The result is not checked: completion is judged by the seed handle, which frame 0x22
            // sets within 1000 ms.
            SendAndWait(FlashProtocol.GetFlowControlOfRequestSeed(requestId, responseId), 100);

            if (!_seedCompletedWaitHandle.WaitOne(1000))
            {
                return UdsStepResult.Timeout();
            }

            // The collected seed bytes are encrypted, and the key, prefixed with the bytes 27 02,
            // is split into ISO-TP frames.
            byte[] publicKey = _aesSeedKey.EncryptRawDataToBytes_Managed(_aesSeedKey.mcuRawData, 1, "OR");
            var isoTpMessages = IsoTpUtils.CreateIsoTpMessages(
                requestId,
                CanUtils.StringToByteArray("2702" + CanUtils.ByteArrayToString(publicKey)),
                122);

            // One Message object is reused for every frame and its transmit data is overwritten
            // each time. The "300000" response set here is replaced before the only send that
            // waits.
            var sendPublicKey = new Message(
                CanUtils.CreateTalreTorMessage(requestId, string.Empty),
                TransmitType.ResponseNotNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "300000"));

            UdsStepResult finalResult = UdsStepResult.Success();
            for (int i = 0; i < isoTpMessages.Count; i++)
            {
                sendPublicKey.TransmitMessage.HexStringData = CanUtils.ByteArrayToString(isoTpMessages[i].Data);
                sendPublicKey.TransmitType = TransmitType.ResponseNotNecessary;

                // Only the last frame waits, for up to 5000 ms, for a single frame on responseId
                // starting 02 67 02; EqualsFlash compares data[0] + 1 = 3 bytes. If the split
                // yields no frames, Success is returned.
                if (i == isoTpMessages.Count - 1)
                {
                    sendPublicKey.TransmitType = TransmitType.ResponseNecessary;
                    sendPublicKey.ResponseMessage = CanUtils.CreateTalreTorMessage(responseId, "026702");
                    finalResult = SendAndWait(sendPublicKey, 1, 5000);
                }
                else
                {
                    finalResult = SendAndWait(sendPublicKey, 1);
                }

                if (!finalResult.IsSuccess) return finalResult;
            }

            return finalResult;
        }

        public UdsStepResult ReadBootVersion(uint requestId, uint responseId, out Version bootVersion)
        {
            bootVersion = null;
            Array.Clear(_versionInfo, 0, _versionInfo.Length);
            _versionCompletedWaitHandle.Reset();

            UdsStepResult result = SendAndWait(FlashProtocol.GetVersionControl(requestId, responseId), 100);
            if (!result.IsSuccess) return result;

            // As with the seed, this send's result is ignored, and frame 0x22 decides completion.
            SendAndWait(FlashProtocol.VersionControlFlow(requestId, responseId), 100);
            if (!_versionCompletedWaitHandle.WaitOne(1000))
            {
                return UdsStepResult.Timeout();
            }

            bootVersion = BootVersionParser.Parse(_versionInfo);
            return UdsStepResult.Success();
        }

        public UdsStepResult WriteCan3Config(uint requestId, uint responseId, byte can3ConfigByte)
        {
            Message writeMessage = FlashProtocol.GetWriteDataByIdentifierForBaudrate(requestId, responseId);
            // The getter returns the string as last assigned, before padding, so the byte and "01"
            // follow it directly; byte 0x05 appends "0501", and the setter then parses the whole
            // string into data again.
            writeMessage.TransmitMessage.HexStringData += can3ConfigByte.ToString("X2") + "01";
            return SendAndWait(writeMessage, 10);
        }

        private void CanHandler_OnTalretorMessageReady(TALRETORMessage canMsg)
        {
            if (canMsg == null) return;
            // Rebuilds the hex string from binaryData so that the setter refills data. PadLeft
            // restores the zeros that ToString("X") drops: bytes 02 67 02 00 00 00 00 00 give
            // "267020000000000" and then "0267020000000000".
            canMsg.HexStringData = Convert.ToUInt64(canMsg.binaryData, 2).ToString("X").PadLeft(16, '0');
            HandleMessage(canMsg);
        }

        private void HandleMessage(TALRETORMessage message)
        {
            Message currentMessage;
            lock (_syncRoot)
            {
                currentMessage = _currentMessage;
            }

            if (currentMessage == null || currentMessage.ResponseMessage == null) return;

            switch (TransportProtocol.GetMessageType(message))
            {
                case MessageType.Single:
                    HandleSingleFrame(message, currentMessage);
                    break;
                case MessageType.First:
                    HandleFirstFrame(message, currentMessage);
                    break;
                case MessageType.Consecutive:
                    HandleConsecutiveFrame(message, currentMessage);
                    break;
                case MessageType.Flow:
                    // A flow frame must match the expected response's id, its dlc and its first
                    // three bytes.
                    if (message.Equals(currentMessage.ResponseMessage, 0, 3))
                    {
                        _lastResult = UdsStepResult.Success(message);
                        _responseWaitHandle.Set();
                    }
                    break;
            }
        }

        private void HandleSingleFrame(TALRETORMessage message, Message currentMessage)
        {
            UdsStepResult result = UdsResponseMatcher.MatchSingleFrame(message, currentMessage.ResponseMessage);
            // Unexpected frames, including NRC 0x78, don't end the wait, so a later frame
            // can still complete the request.
            if (result.Status == UdsStepStatus.UnexpectedResponse) return;

            _lastResult = result;
            _responseWaitHandle.Set();
        }

        private void HandleFirstFrame(TALRETORMessage message, Message currentMessage)
        {
            // The request type comes from the sent Message and is kept for the consecutive frames
            // of the same reply.
            _requestType = TransportProtocol.GetRequestType(currentMessage.TransmitMessage);
            switch (_requestType)
            {
                case RequesType.ReadSeed:
                    // Compares the first 32 bits, data bytes 0 to 3, with the expected response,
                    // then copies the seed bytes data[4..7] into mcuRawData[0..3].
                    if (message.id == currentMessage.ResponseMessage.id &&
                        message.binaryData.Substring(0, 32) == currentMessage.ResponseMessage.binaryData.Substring(0, 32))
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            _aesSeedKey.mcuRawData[i] = message.data[i + 4];
                        }

                        _lastResult = UdsStepResult.Success(message);
                        _responseWaitHandle.Set();
                    }
                    break;
                case RequesType.ReadVersion:
                    // Bytes 0 and 2 to 5 must match, and byte 1 is not checked. Bytes 4 to 7, the
                    // matched 03 FF included, become _versionInfo[0..3].
                    if (message.id == currentMessage.ResponseMessage.id &&
                        message.data.Length >= 6 &&
                        message.data[0] == 0x10 &&
                        message.data[2] == 0x71 &&
                        message.data[3] == 0x01 &&
                        message.data[4] == 0x03 &&
                        message.data[5] == 0xFF)
                    {
                        Array.Clear(_versionInfo, 0, _versionInfo.Length);
                        for (int i = 0; i < 4; i++)
                        {
                            if (message.data.Length > i + 4)
                            {
                                _versionInfo[i] = message.data[i + 4];
                            }
                        }
                        _lastResult = UdsStepResult.Success(message);
                        _responseWaitHandle.Set();
                    }
                    break;
            }
        }

        private void HandleConsecutiveFrame(TALRETORMessage message, Message currentMessage)
        {
            // Frames from another id are dropped, and so is any frame while _requestType is None,
            // since the switch has no case for it.
            if (message.id != currentMessage.ResponseMessage.id) return;

            switch (_requestType)
            {
                case RequesType.ReadSeed:
                    // Frame 0x21 fills mcuRawData[4..10] and frame 0x22 fills [11..15], giving 4 +
                    // 7 + 5 = 16 seed bytes; other sequence bytes are ignored.
                    if (message.data[0] == 0x21)
                    {
                        for (int i = 1; i < 8; i++)
                        {
                            _aesSeedKey.mcuRawData[i + 3] = message.data[i];
                        }
                    }
                    else if (message.data[0] == 0x22)
                    {
                        for (int i = 1; i < 6; i++)
                        {
                            _aesSeedKey.mcuRawData[i + 10] = message.data[i];
                        }
                        _requestType = RequesType.None;
                        _seedCompletedWaitHandle.Set();
                    }
                    break;
                case RequesType.ReadVersion:
                    // Frame 0x21 fills _versionInfo[4..10] and frame 0x22 fills [11..17]; the
                    // bound checks stop at index 17.
                    if (message.data[0] == 0x21)
                    {
                        for (int i = 1; i < 8; i++)
                        {
                            if (i + 3 < _versionInfo.Length && i < message.data.Length)
                            {
                                _versionInfo[i + 3] = message.data[i];
                            }
                        }
                    }
                    else if (message.data[0] == 0x22)
                    {
                        for (int i = 1; i < 8; i++)
                        {
                            if (i + 10 < _versionInfo.Length && i < message.data.Length)
                            {
                                _versionInfo[i + 10] = message.data[i];
                            }
                        }
                        _requestType = RequesType.None;
                        _versionCompletedWaitHandle.Set();
                    }
                    break;
            }
        }

        private static void Sleep(int delayMs)
        {
            if (delayMs > 0)
            {
                Thread.Sleep(delayMs);
            }
        }

        public void Dispose()
        {
            // Unsubscribing first stops new frames from reaching the handlers before their wait
            // handles are disposed.
            _canHandler.OnTalretorMessageReady -= CanHandler_OnTalretorMessageReady;
            _responseWaitHandle.Dispose();
            _seedCompletedWaitHandle.Dispose();
            _versionCompletedWaitHandle.Dispose();
            _aesSeedKey.Dispose();
        }
    }
}
