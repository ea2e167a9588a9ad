/*
 * Switches the CAN baudrate and termination setting on each ready device through a diagnostic
 * request/response exchange. StartSwitchBaudrate opens the CAN connection and starts a background
 * thread. For each device, that thread opens sessions, unlocks security access with a key derived
 * from the seed, reads and checks the bootloader version, and writes the new configuration.
 * TransmitMessage sends each frame; when a response is required, it stores the message in the
 * static CurrentMessage and blocks on responseReceivedWaitHandle. Incoming frames from the CAN
 * handler's event are turned into hex text and matched against CurrentMessage, which fills the
 * shared seed and version buffers and signals the waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using priveRia.Flash;
using priveRia.Communication;
using priveRia.File_Operation;
using priveRia.HardwareDriver;
using priveRia.Model;
using priveRia.Utils;

namespace priveRia.SetBaudrateOnDevice
{
    /// <summary>
    /// Because CurrentMessage, reqType and the seed holder are static, every instance shares that
    /// state, so two instances running at once would overwrite each other's matching data.
    /// </summary>
    public class BaudrateHandler
    {
        /// <summary>
        /// Carries one timestamped progress line, as a ProgrammingInfo, to
        /// OnBaudrateSwitchInfoUpdated subscribers.
        /// </summary>
        public class BaudrateSwitchUpdateArgs : EventArgs
        {
            public ProgrammingInfo Info { get; private set; }

            public BaudrateSwitchUpdateArgs(ProgrammingInfo info)
            {
                Info = info;
            }
        }

        /// <summary>
        /// Sent once per run through OnBaudrateSwitchFinished. IsFailed is true when the device
        /// list was empty or when any device's sequence threw.
        /// </summary>
        public class BausrateSwitchFinishedArgs : EventArgs
        {
            public bool IsFailed { get; private set; }

            public BausrateSwitchFinishedArgs(bool isFailed)
            {
                IsFailed = isFailed;
            }
        }

        /// <summary>
        /// Handler signatures for the three public events. The transmit handler gets a plain
        /// EventArgs with no details about the frame.
        /// </summary>
        public delegate void BaudrateSwitchFinishedHandler(object sender, BausrateSwitchFinishedArgs e);
        public delegate void BaudrateSwitchInfoUpdateHandler(object sender, BaudrateSwitchUpdateArgs e);
        public delegate void CANMessageTransmitHandler(object sender, EventArgs e);

        /// <summary>
        /// Raised after a frame only when TransmitMessage gets fireEvent true. For
        /// ResponseNecessary frames, it is raised only once the matching response has arrived.
        /// </summary>
        public event CANMessageTransmitHandler OnCANMessageTransmitted;
        public event BaudrateSwitchInfoUpdateHandler OnBaudrateSwitchInfoUpdated;
        public event BaudrateSwitchFinishedHandler OnBaudrateSwitchFinished;

        /// <summary>
        /// Default wait in milliseconds for a required response. The last frame of the security key
        /// uses 5000 instead.
        /// </summary>
        private const int RESPONSE_TIMEOUT = 2000;
        /// <summary>
        /// The request whose response is being awaited. The receive path reads it to match incoming
        /// frames, and only ResponseNecessary sends replace it.
        /// </summary>
        private static Message CurrentMessage;


        // Thread for switching the baudrate
        private Thread setBaudrateThread;

        private ViewModel _viewModel;

        public CanHandler CanHandler { get; private set; }
        public int TotalCanMessageCounter { get; set; }
        public SrecFile srecFile;
        public DriverFile driverFile;

        /// <summary>
        /// Auto-reset: each Set releases one WaitOne in TransmitMessage and then clears itself.
        /// </summary>
        public AutoResetEvent responseReceivedWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Set only after consecutive frame 0x22 of the version response has been stored, so a
        /// successful wait on it means versionInfo is filled.
        /// </summary>
        private readonly AutoResetEvent versionReadCompletedWaitHandle = new AutoResetEvent(false);

        /// <summary>
        /// Its mcuRawData is filled with the seed by the receive path and then encrypted into the
        /// key by the worker.
        /// </summary>
        private static AesSeedKey _aesSeedKey = new AesSeedKey();
        /// <summary>
        /// Tracks which multi-frame response is being assembled. It is set from the outgoing
        /// request when a first frame arrives and is cleared to None after the last expected
        /// consecutive frame.
        /// </summary>
        private static RequesType reqType = RequesType.None;
        /// <summary>
        /// Holds the version response: bytes 0–3 come from the first frame, 4–10 from consecutive
        /// frame 0x21 and 11–17 from frame 0x22.
        /// </summary>
        private byte[] versionInfo = new byte[18];

        /// <summary>
        /// Measures elapsed time since the worker began, and every progress message is stamped with
        /// it.
        /// </summary>
        private readonly Stopwatch timer = new Stopwatch();

        public BaudrateHandler(CanHandler canHandler, ViewModel viewModel)
        {
            Initialize(canHandler, viewModel);
        }

        /// <summary>
        /// Subscribes this instance to incoming frames and builds both file objects from fixed
        /// paths at construction time.
        /// </summary>
        private void Initialize(CanHandler canHandler, ViewModel viewModel)
        {
            CanHandler = canHandler;
            _viewModel = viewModel;

            CanHandler.OnTalretorMessageReady += canHandler_TalreTorMessageReceived;

            // The SREC path is the current working directory plus a fixed file name, so it depends
            // on where the process was started.
            srecFile = new SrecFile(Directory.GetCurrentDirectory() + "/pure_output.srec");
            driverFile = new DriverFile(ResolveDriverFilePath());
        }

        /// <summary>
        /// Looks for driver.hex next to the executable, then in its data subfolder, then in the
        /// same two places under the working directory.
        /// </summary>
        private static string ResolveDriverFilePath()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var currentDirectory = Directory.GetCurrentDirectory();

            var candidates = new[]
            {
                Path.Combine(baseDirectory, "driver.hex"),
                Path.Combine(baseDirectory, "data", "driver.hex"),
                Path.Combine(currentDirectory, "driver.hex"),
                Path.Combine(currentDirectory, "data", "driver.hex")
            };

            // When no candidate exists, the first one is returned anyway, so DriverFile receives a
            // base-directory path even if the file is absent.
            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }

        /// <summary>
        /// These accessors pass straight through to CanHandler properties; nothing is stored in
        /// this class.
        /// </summary>
        public CanDevice GetCanDevice() => CanHandler.Device;
        public void SetCanDevice(CanDevice device) => CanHandler.Device = device;

        // Set ComPortName as it is returned from windows
        public void SetComportName(string comportName) => CanHandler.ComportName = comportName;

        public CanIDType GetCanIDType() => CanHandler.IDType;
        public void SetCanIDType(CanIDType idType) => CanHandler.IDType = idType;

        public string GetCanBaudrate() => CanHandler.Baudrate;
        public void SetCanBaudrate(string baudrate) => CanHandler.Baudrate = baudrate;

        /// <summary>
        /// Returns right after starting the thread, and completion is reported only through
        /// OnBaudrateSwitchFinished.
        /// </summary>
        public void StartSwitchBaudrate()
        {
            // The connection is opened on the caller's thread before the worker runs. The worker
            // closes it when it finishes or when it finds no devices.
            CanHandler.StartConnection();

            // As a background thread, it does not keep the process alive if the application exits
            // mid-sequence.
            setBaudrateThread = new Thread(SwitchBaudrateWorker)
            {
                IsBackground = true
            };
            setBaudrateThread.Start();
        }

        /// <summary>
        /// Processes the ready devices one after another. A failure on one device is caught,
        /// reported and followed by a reset attempt, and then the loop moves on to the next device.
        /// </summary>
        private void SwitchBaudrateWorker()
        {
            timer.Reset();
            timer.Start();

            // ToList takes a snapshot once, so later changes to the view model do not alter which
            // devices this run processes.
            var selectedMuxDevices = _viewModel.GetReadyDevices().ToList();
            // With no devices, the finished event reports failure and the connection is closed
            // without sending anything.
            if (selectedMuxDevices.Count == 0)
            {
                Utils.Utils.logger.Warn("SwitchBaudrateWorker started with empty selected device list.");
                InformProgrammingInfoEventSubscribers(timer.Elapsed, "No device selected for baudrate configuration.", DiagnosticMessageState.Negative);
                InformUploadFinishedEventSubscribers(true);
                InformProgrammingInfoEventSubscribers(timer.Elapsed, "Stopped", DiagnosticMessageState.Neutral);
                CanHandler.StopConnection();
                return;
            }

            // Per-run tallies used for the final summary and for the finished event's flag.
            bool anyFailed = false;
            int successCount = 0;
            int failureCount = 0;
            List<int> failedAddresses = new List<int>();

            Utils.Utils.logger.Info("Baudrate batch started. Selected addresses=[" +
                                    string.Join(",", selectedMuxDevices.Select(d => d.Address)) + "], " +
                                    "BaudrateIndex=" + _viewModel.BaudrateIndex + ", " +
                                    "TerminationIndex=" + _viewModel.CanTerminationStatusIndex + ".");

            for (int i = 0; i < selectedMuxDevices.Count; i++)
            {
                var muxDevice = selectedMuxDevices[i];
                uint reqId = muxDevice.RequestId;
                uint resId = muxDevice.ResponseId;
                try
                {
                    TotalCanMessageCounter = 0;
                    // MuxDevices is indexed by Address - 1, so addresses are 1-based: Address 1
                    // maps to MuxDevices[0]. Orange marks a device in progress, Green a success
                    // and Red a failure.
                    _viewModel.MuxDevices[muxDevice.Address - 1].FlashingStatus = "Orange";
                    // Cleared so that bytes from the previous device cannot leak into this
                    // device's version check.
                    Array.Clear(versionInfo, 0, versionInfo.Length);

                    Utils.Utils.logger.Info($"Baudrate device start [{i + 1}/{selectedMuxDevices.Count}] Address={muxDevice.Address}, " +
                                            $"RequestId=0x{reqId:X8}, ResponseId=0x{resId:X8}.");

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Start Communication (Address {muxDevice.Address})");
                    Thread.Sleep(100);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Start Baudrate Configuration (Address {muxDevice.Address})");

                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] Step=ProgrammingSession");
                    // If any step's TransmitMessage throws, for example on a response timeout, the
                    // remaining steps for this device are skipped and the catch block runs.
                    TransmitMessage(FlashProtocol.GetProgrammingSession(reqId, resId), fireEvent: true, delay: 100, responseTimeout: RESPONSE_TIMEOUT);

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"CommunicationControl (Address {muxDevice.Address})");
                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] Step=CommunicationControl");
                    TransmitMessage(FlashProtocol.GetCommunicationControl(reqId, resId), fireEvent: true, delay: 100);

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Diagnostic Session Control (Address {muxDevice.Address})");
                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] Step=DiagnosticSessionControl");
                    TransmitMessage(FlashProtocol.GetDiagnosticSessionControl(reqId, resId), fireEvent: true, delay: 100);

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Unlock ECU (Security Access) (Address {muxDevice.Address})");
                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] Step=RequestSeed");
                    // The seed request and its flow control let the receive path collect the seed
                    // frames into _aesSeedKey.mcuRawData, which the key computation below reads.
                    TransmitMessage(FlashProtocol.GetRequestSeed(reqId, resId), fireEvent: true, delay: 100);

                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] Step=FlowControlOfSeed");
                    TransmitMessage(FlashProtocol.GetFlowControlOfRequestSeed(reqId, resId), fireEvent: true, delay: 100);

                    // Encrypts the seed bytes collected by the previous two steps. This relies on
                    // the receive path having finished writing mcuRawData before those exchanges
                    // returned.
                    var keyEncrypted = _aesSeedKey.EncryptRawDataToBytes_Managed(_aesSeedKey.mcuRawData, 1, "OR");
                    // The request text is "2702" followed by the key in hex, and IsoTpUtils splits
                    // those bytes into frames addressed to reqId.
                    var isoTpMessages = IsoTpUtils.CreateIsoTpMessages(reqId, CanUtils.StringToByteArray("2702" + CanUtils.ByteArrayToString(keyEncrypted)), 122);

                    // One Message object is reused for every key frame and its data is replaced
                    // per frame. It starts as ResponseNotNecessary, so intermediate frames are
                    // sent without waiting.
                    var keyMessage = new Message(
                        CanUtils.CreateTalreTorMessage(reqId, ""),
                        TransmitType.ResponseNotNecessary,
                        CanUtils.CreateTalreTorMessage(resId, "300000"));

                    for (int j = 0; j < isoTpMessages.Count; j++)
                    {
                        keyMessage.TransmitMessage.HexStringData = CanUtils.ByteArrayToString(isoTpMessages[j].Data);

                        // Only the last frame waits for a reply, expecting a response on resId
                        // that matches "026702".
                        if (j == isoTpMessages.Count - 1)
                        {
                            keyMessage.TransmitType = TransmitType.ResponseNecessary;
                            keyMessage.ResponseMessage = CanUtils.CreateTalreTorMessage(resId, "026702");
                        }

                        // Pauses 1 ms between frames and allows up to 5000 ms for the final reply.
                        TransmitMessage(keyMessage, fireEvent: true, delay: 1, responseTimeout: 5000);
                    }

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"ECU Unlocked (Address {muxDevice.Address})");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Request BL version (Address {muxDevice.Address})");

                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] Step=RequestBLVersion");
                    // The buffer and the completion event are cleared before the version request,
                    // so a signal left over from an earlier device cannot pass the wait below.
                    Array.Clear(versionInfo, 0, versionInfo.Length);
                    versionReadCompletedWaitHandle.Reset();

                    TransmitMessage(FlashProtocol.GetVersionControl(reqId, resId), fireEvent: true, delay: 100);
                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] BL version request sent. RequestId=0x{reqId:X8}, ResponseId=0x{resId:X8}");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Check BL version (Address {muxDevice.Address})");

                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] Step=VersionControlFlow");
                    // Sends the flow control that lets the remaining version frames arrive, so the
                    // buffer logged just after may still be partial.
                    TransmitMessage(FlashProtocol.VersionControlFlow(reqId, resId), fireEvent: true, delay: 100);
                    Utils.Utils.logger.Debug($"[Address {muxDevice.Address}] BL version flow-control sent. Buffer={BitConverter.ToString(versionInfo)}");

                    // Waits up to 1000 ms for the receive path to store consecutive frame 0x22. A
                    // timeout throws and fails this device.
                    if (!versionReadCompletedWaitHandle.WaitOne(1000))
                    {
                        Utils.Utils.logger.Warn($"[Address {muxDevice.Address}] BL version timeout. RequestId=0x{reqId:X8}, ResponseId=0x{resId:X8}, reqType={reqType}, Buffer={BitConverter.ToString(versionInfo)}");
                        throw new Exception("BL version response timeout.");
                    }

                    // Builds a big-endian value from versionInfo[3..6], which hold byte 7 of the
                    // first frame and bytes 1–3 of frame 0x21. Example: bytes 0F 02 00 00 give
                    // 0x0F020000, which passes; bytes 0F 01 FF FF give 0x0F01FFFF, which is
                    // rejected.
                    var muxVersion = (uint)(versionInfo[3] << 24 | versionInfo[4] << 16 | versionInfo[5] << 8 | versionInfo[6]);
                    Utils.Utils.logger.Info($"[Address {muxDevice.Address}] BL version raw=0x{muxVersion:X8} buffer={BitConverter.ToString(versionInfo)}");
                    // Values below 0x0F020000 are rejected before any configuration is written.
                    if (muxVersion < 0x0F020000)
                    {
                        throw new Exception("Bootloader version is not compatible for CAN Baudrate Change: " + muxVersion);
                    }

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"BL software version is compatible for CAN Baudrate Change : {muxVersion} (Address {muxDevice.Address})");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Write CAN Baudrate Config (Address {muxDevice.Address})");

                    // keyMessage is replaced here by the write request, and its data string is
                    // extended before it is sent.
                    keyMessage = FlashProtocol.GetWriteDataByIdentifierForBaudrate(reqId, resId);
                    // The expression built from the termination index, the baudrate index and "01"
                    // is added to the end of the base hex data. The combined string is what gets
                    // logged and sent.
                    keyMessage.TransmitMessage.HexStringData += _viewModel.CanTerminationStatusIndex + _viewModel.BaudrateIndex + "01";
                    Utils.Utils.logger.Info($"[Address {muxDevice.Address}] Step=WriteDataByIdentifierForBaudrate Payload={keyMessage.TransmitMessage.HexStringData}");
                    TransmitMessage(keyMessage, fireEvent: true, delay: 10);

                    // Green status and the success count are reached only when every step above
                    // completed without throwing.
                    _viewModel.MuxDevices[muxDevice.Address - 1].FlashingStatus = "Green";
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"ECU CAN Baudrate/CAN Termination Changed Successfully (Address {muxDevice.Address})", DiagnosticMessageState.Positive);
                    successCount++;
                    Utils.Utils.logger.Info($"Baudrate device completed successfully. Address={muxDevice.Address}");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Stop Communication (Address {muxDevice.Address})");
                }
                catch (Exception exc)
                {
                    // Every step failure lands here. The device is marked failed and the loop
                    // continues with the next device instead of stopping the batch.
                    anyFailed = true;
                    failureCount++;
                    failedAddresses.Add(muxDevice.Address);
                    Utils.Utils.logger.Error(exc, $"Baudrate sequence failed. Address={muxDevice.Address}, RequestId=0x{reqId:X8}, ResponseId=0x{resId:X8}");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"ECU Baudrate Changed Sequence Failed (Address {muxDevice.Address}): {exc.Message}", DiagnosticMessageState.Negative);

                    _viewModel.MuxDevices[muxDevice.Address - 1].FlashingStatus = "Red";

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"ECU Reset - Hard Reset (Address {muxDevice.Address})");
                    // The reset has its own try block, so a reset that also fails is only logged
                    // and does not end the batch.
                    try
                    {
                        Utils.Utils.logger.Warn($"Attempting recovery ECU reset after failure. Address={muxDevice.Address}");
                        TransmitMessage(FlashProtocol.GetEcuReset(reqId, resId), fireEvent: true, delay: 1);
                    }
                    catch (Exception resetExc)
                    {
                        Utils.Utils.logger.Warn(resetExc, $"Recovery ECU reset failed. Address={muxDevice.Address}");
                    }

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Stop Communication (Address {muxDevice.Address})");
                }
            }

            Utils.Utils.logger.Info($"Baudrate batch finished. Success={successCount}, Failed={failureCount}, FailedAddresses=[{string.Join(",", failedAddresses)}]");
            InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Baudrate configuration completed. Success: {successCount}, Failed: {failureCount}", anyFailed ? DiagnosticMessageState.Negative : DiagnosticMessageState.Positive);

            // Finished is raised once per run, before the final "Stopped" message and before the
            // connection closes.
            InformUploadFinishedEventSubscribers(anyFailed);
            InformProgrammingInfoEventSubscribers(timer.Elapsed, "Stopped", DiagnosticMessageState.Neutral);

            CanHandler.StopConnection();
        }

        /// <summary>
        /// Builds a ProgrammingInfo only when there is a subscriber. Handlers run synchronously on
        /// the worker thread, so slow handlers delay the sequence.
        /// </summary>
        private void InformProgrammingInfoEventSubscribers(TimeSpan timestamp, string message, DiagnosticMessageState messageState = DiagnosticMessageState.Neutral)
        {
            if (OnBaudrateSwitchInfoUpdated != null)
            {
                BaudrateSwitchUpdateArgs args = new BaudrateSwitchUpdateArgs(new ProgrammingInfo(timestamp, message, messageState));
                OnBaudrateSwitchInfoUpdated(this, args);
            }
        }

        /// <summary>
        /// Raises OnBaudrateSwitchFinished with the batch outcome; nothing is built when there are
        /// no subscribers.
        /// </summary>
        private void InformUploadFinishedEventSubscribers(bool isFailed)
        {
            if (OnBaudrateSwitchFinished != null)
            {
                BausrateSwitchFinishedArgs args = new BausrateSwitchFinishedArgs(isFailed);
                OnBaudrateSwitchFinished(this, args);
            }
        }

        /// <summary>
        /// Only closes the CAN connection; the worker thread is neither signalled nor joined here.
        /// </summary>
        public void StopSwitchBaudrate() => CanHandler.StopConnection();

        /// <summary>
        /// Splits a hex string into an 8-character head followed by 14-character chunks. Example: a
        /// 36-character string yields its first 8 characters and then two 14-character chunks. A
        /// string shorter than 8 characters makes Substring throw.
        /// </summary>
        private Queue<string> GetDataQueueOfPackage(string dataPackage)
        {
            Queue<string> dataQueue = new Queue<string>();

            dataQueue.Enqueue(dataPackage.Substring(0, 8));

            foreach (string item in priveRiaUtils.SplitStringIntoChunks(dataPackage.Substring(8), 14))
                dataQueue.Enqueue(item);

            return dataQueue;
        }

        /// <summary>
        /// Sends one frame and, for ResponseNecessary, blocks the calling thread until the receive
        /// path signals a match or the timeout elapses. delay is a pause in milliseconds after a
        /// successful send, and 0 skips the pause.
        /// </summary>
        public void TransmitMessage(Message message, bool fireEvent, int delay, int responseTimeout = RESPONSE_TIMEOUT)
        {
            // Refuses to send when no device is set, and the worker handles this exception like
            // any other step failure.
            if (CanHandler == null || CanHandler.Device == CanDevice.NONE)
            {
                Utils.Utils.logger.Error("Transmit failed because CAN handler/device is not initialized.");
                throw new Exception("Transmit operation is unsuccessful. CAN handler/device is not initialized.");
            }

            switch (message.TransmitType)
            {
                case TransmitType.ResponseNecessary:
                    // CurrentMessage is set and the wait handle reset before the send. A leftover
                    // signal from an earlier exchange is discarded, and a response arriving right
                    // after SendCANMessage can still be matched.
                    CurrentMessage = message;

                    responseReceivedWaitHandle.Reset();
                    string expectedId = message.ResponseMessage != null ? $"0x{message.ResponseMessage.id:X8}" : "N/A";
                    string expectedData = message.ResponseMessage != null ? message.ResponseMessage.HexStringData : "N/A";
                    Utils.Utils.logger.Debug($"TX(ResponseNecessary) Id=0x{message.TransmitMessage.id:X8} Data={message.TransmitMessage.HexStringData} " +
                                             $"ExpectedId={expectedId} ExpectedData={expectedData} TimeoutMs={responseTimeout}");

                    CanHandler.SendCANMessage(message.TransmitMessage);

                    // A matching response fires the transmit event and then sleeps. A timeout
                    // throws without firing the event.
                    if (responseReceivedWaitHandle.WaitOne(responseTimeout))
                    {
                        if (fireEvent && OnCANMessageTransmitted != null)
                            OnCANMessageTransmitted(this, new EventArgs());

                        if (delay != 0)
                            Thread.Sleep(delay);
                    }
                    else
                    {
                        Utils.Utils.logger.Error($"Timeout waiting response. TxId=0x{message.TransmitMessage.id:X8}, TxData={message.TransmitMessage.HexStringData}, " +
                                                 $"ExpectedId={expectedId}, ExpectedData={expectedData}, TimeoutMs={responseTimeout}");
                        throw new Exception("Transmit operation is unsuccessful.");
                    }
                    break;
                // Sends without waiting. CurrentMessage still points at the last ResponseNecessary
                // message, so incoming frames are matched against that older request.
                case TransmitType.ResponseNotNecessary:
                    Utils.Utils.logger.Debug($"TX(ResponseNotNecessary) Id=0x{message.TransmitMessage.id:X8} Data={message.TransmitMessage.HexStringData}");
                    CanHandler.SendCANMessage(message.TransmitMessage);

                    if (fireEvent && OnCANMessageTransmitted != null)
                        OnCANMessageTransmitted(this, new EventArgs());

                    if (delay != 0)
                        Thread.Sleep(delay);
                    break;
                // Other transmit types are ignored without sending anything.
                default:
                    break;
            }
        }

        /// <summary>
        /// Rebuilds HexStringData from the frame's bit string before any matching.
        /// </summary>
        private void canHandler_TalreTorMessageReceived(TALRETORMessage canMsg)
        {
            // Parses the bits as base 2 and prints them as uppercase hex padded to 16 digits,
            // since leading zeros would otherwise be dropped. Example: bits 00000100 01110110
            // followed by 48 zeros give "476000000000000", which pads to "0476000000000000". More
            // than 64 bits or a non-binary character makes Convert.ToUInt64 throw.
            canMsg.HexStringData = Convert.ToUInt64(canMsg.binaryData, 2).ToString("X").PadLeft(16, '0');
            HandleTalreTorMessage(canMsg);
        }

        /// <summary>
        /// Called for each received frame to decide whether it completes the current wait. Frames
        /// arriving before the first ResponseNecessary send are ignored, because CurrentMessage is
        /// still null.
        /// </summary>
        private void HandleTalreTorMessage(TALRETORMessage message)
        {
            if (CurrentMessage == null)
                return;

            // The frame kind (single, first, consecutive or flow control) decides how the frame is
            // matched.
            MessageType type = TransportProtocol.GetMessageType(message);

            switch (type)
            {
                // Three known prefixes are accepted by prefix and id alone. Any other single frame
                // must match the expected response through EqualsFlash.
                case MessageType.Single:
                    if (message.HexStringData.StartsWith("0571010304") && message.id == CurrentMessage.ResponseMessage.id)
                        responseReceivedWaitHandle.Set();
                    else if (message.HexStringData.StartsWith("0476") && message.id == CurrentMessage.ResponseMessage.id)
                        responseReceivedWaitHandle.Set();
                    else if (message.HexStringData.StartsWith("0571010202") && message.id == CurrentMessage.ResponseMessage.id)
                        responseReceivedWaitHandle.Set();
                    else if (message.EqualsFlash(CurrentMessage.ResponseMessage))
                        responseReceivedWaitHandle.Set();
                    break;
                // The request type comes from the request being waited on. It stays in reqType so
                // that the consecutive frames that follow are routed the same way.
                case MessageType.First:
                    reqType = TransportProtocol.GetRequestType(CurrentMessage.TransmitMessage);

                    switch (reqType)
                    {
                        case RequesType.ReadSeed: // Handle Security access Seed request frames
                            // A seed first frame is accepted when its id and its first 32 bits
                            // equal those of the expected response. Its data bytes 4–7 become seed
                            // bytes 0–3.
                            if (message.id == CurrentMessage.ResponseMessage.id && message.binaryData.Substring(0, 32) == CurrentMessage.ResponseMessage.binaryData.Substring(0, 32))
                            {
                                for(int i = 0; i < 4; i++)
                                {
                                    _aesSeedKey.mcuRawData[i] = message.data[i + 4];
                                }
                                // Signalling here ends the seed request's wait. The remaining seed
                                // bytes arrive in consecutive frames during the flow-control
                                // exchange.
                                responseReceivedWaitHandle.Set();
                            }

                            break;
                        case RequesType.ReadVersion: // Handle Read Version Bootloader version frames
                            Utils.Utils.logger.Debug($"[Baudrate][ReadVersion][FF] candidate id=0x{message.id:X8}, expected=0x{CurrentMessage.ResponseMessage.id:X8}, data={BitConverter.ToString(message.data)}");
                            // Accepts only a first frame on the expected id whose byte 0 is 0x10
                            // and whose bytes 2–5 are 71 01 03 FF; byte 1 is not checked.
                            if (message.id == CurrentMessage.ResponseMessage.id &&
                                message.data.Length >= 6 &&
                                message.data[0] == 0x10 &&
                                message.data[2] == 0x71 &&
                                message.data[3] == 0x01 &&
                                message.data[4] == 0x03 &&
                                message.data[5] == 0xFF)
                            {
                                // Clears the buffer and refills versionInfo[0..3] from bytes 4–7
                                // of this frame. The length check skips any bytes a short frame
                                // lacks.
                                Array.Clear(versionInfo, 0, versionInfo.Length);
                                for (var i = 0; i < 4; i++)
                                {
                                    if (message.data.Length > i + 4)
                                    {
                                        versionInfo[i] = message.data[i + 4];
                                    }
                                }
                                Utils.Utils.logger.Debug($"[Baudrate][ReadVersion][FF] accepted copied={BitConverter.ToString(versionInfo)}");
                                responseReceivedWaitHandle.Set();
                            }
                            else
                            {
                                Utils.Utils.logger.Debug("[Baudrate][ReadVersion][FF] ignored due to id/payload mismatch.");
                            }

                            break;
                    }
                    break;
                // Consecutive frames are routed by the reqType set on the first frame. When
                // reqType is None, no case matches and the frame is ignored.
                case MessageType.Consecutive:
                    switch (reqType)
                    {
                        case RequesType.ReadSeed: // Handle Security access Seed request frames
                            if (message.id != CurrentMessage.ResponseMessage.id)
                            {
                                Utils.Utils.logger.Debug($"[Baudrate][ReadSeed][CF] ignored due to response id mismatch. id=0x{message.id:X8}, expected=0x{CurrentMessage.ResponseMessage.id:X8}, data={BitConverter.ToString(message.data)}");
                                break;
                            }

                            // Frame 0x21 supplies seed positions 4–10 and frame 0x22 supplies
                            // positions 11–15, completing positions 0–15 together with the first
                            // frame. Any other index is ignored.
                            if (message.data[0] == 0x21)
                            {
                                for(int i = 1; i < 8; i++)
                                {
                                    _aesSeedKey.mcuRawData[i + 3] = message.data[i];
                                }
                            }
                            else if (message.data[0] == 0x22)
                            {
                                for(int i = 1; i < 6; i++)
                                {
                                    _aesSeedKey.mcuRawData[i + 10] = message.data[i];
                                }
                                // Clearing reqType stops later consecutive frames from overwriting
                                // the seed, and the Set releases the pending TransmitMessage wait.
                                reqType = RequesType.None;
                                responseReceivedWaitHandle.Set();
                            }
                            break;
                        case RequesType.ReadVersion: // Handle Read Version Bootloader version frames
                            Utils.Utils.logger.Debug($"[Baudrate][ReadVersion][CF] id=0x{message.id:X8}, expected=0x{CurrentMessage.ResponseMessage.id:X8}, data={BitConverter.ToString(message.data)}");
                            if (message.id != CurrentMessage.ResponseMessage.id)
                            {
                                Utils.Utils.logger.Debug("[Baudrate][ReadVersion][CF] ignored due to response id mismatch.");
                                break;
                            }

                            // Frame 0x21 fills versionInfo[4..10] and frame 0x22 fills
                            // versionInfo[11..17]. The bounds checks skip bytes that would fall
                            // outside the 18-byte buffer or beyond the frame.
                            if (message.data[0] == 0x21)
                            {
                                for (int i = 1; i < 8; i++)
                                {
                                    if (i + 3 < versionInfo.Length && i < message.data.Length)
                                    {
                                        versionInfo[i + 3] = message.data[i];
                                    }
                                }
                                Utils.Utils.logger.Debug($"[Baudrate][ReadVersion][CF21] accepted buffer={BitConverter.ToString(versionInfo)}");
                            }
                            else if (message.data[0] == 0x22)
                            {
                                for (int i = 1; i < 8; i++)
                                {
                                    if (i + 10 < versionInfo.Length && i < message.data.Length)
                                    {
                                        versionInfo[i + 10] = message.data[i];
                                    }
                                }
                                Utils.Utils.logger.Debug($"[Baudrate][ReadVersion][CF22] accepted completed={BitConverter.ToString(versionInfo)}; signaling wait handle.");
                                // Completion releases both the pending TransmitMessage wait and
                                // the worker's version wait.
                                reqType = RequesType.None;
                                responseReceivedWaitHandle.Set();
                                versionReadCompletedWaitHandle.Set();
                            }
                            else
                            {
                                Utils.Utils.logger.Debug("[Baudrate][ReadVersion][CF] ignored unexpected frame index.");
                            }
                            break;
                    }
                    break;
                case MessageType.Flow:
                    // A flow-control frame releases the wait when it equals the expected response,
                    // compared using the positive and flow-control frame type codes.
                    if (message.Equals(CurrentMessage.ResponseMessage, (byte)DiagnosticFrameType.Positive, (byte)DiagnosticFrameType.FlowControl))
                        responseReceivedWaitHandle.Set();
                    break;
            }
        }
    }
}
