/*
 * Drives CAN bootloader flashing of one or more multiplexed devices. A background thread first
 * puts every ready device into the programming session. It then runs, for each device in a fixed
 * order: session setup, security unlock, driver upload, bootloader version check, application
 * upload and routine checks. Every step goes through TransmitMessage, which stores the request in
 * the static CurrentMessage and blocks on responseReceivedWaitHandle until HandleTalreTorMessage,
 * fed by the CanHandler receive event, matches a reply and signals it. The receive side also fills
 * shared buffers for the security seed and the bootloader version, and tracks multi-frame replies
 * through the static reqType. Progress, transmissions, finished sections and the final result
 * reach subscribers through four events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using priveRia.Communication;
using System.Windows;
using priveRia.File_Operation;
using priveRia.HardwareDriver;
using priveRia.Utils;
using priveRia.Model;

namespace priveRia.Flash
{
    /// <summary>
    /// CurrentMessage, reqType, _aesSeedKey and _activeSeedKeyDllPath are static, so every
    /// FlashHandler instance shares them. The wait handles, the reply flags and versionInfo belong
    /// to each instance.
    /// </summary>
    public class FlashHandler
    {
        #region Event handling

        public class ProgrammingUpdateArgs : EventArgs
        {
            public ProgrammingInfo Info { get; private set; }

            public ProgrammingUpdateArgs(ProgrammingInfo info)
            {
                Info = info;
            }
        }

        public class SectionUpdateArgs : EventArgs
        {
            public List<int> Indexes { get; private set; }

            public SectionUpdateArgs(List<int> indexes)
            {
                Indexes = indexes;
            }
        }

        /// <summary>
        /// Result of a flash run as raised through OnUploadFinished. FlashWorker sets IsFailed when
        /// any device failed or the run was cancelled, so IsCancelled is needed to tell the two
        /// apart.
        /// </summary>
        public class UploadFinishedArgs : EventArgs
        {
            public bool IsFailed { get; private set; }

            public List<MuxDevice> TargetDevices { get; private set; }

            public List<MuxDevice> SucceededDevices { get; private set; }

            public List<MuxDevice> FailedDevices { get; private set; }

            /// <summary>
            /// Keys are device addresses. A later failure recorded for the same address replaces
            /// the earlier text.
            /// </summary>
            public Dictionary<int, string> FailureMessages { get; private set; }

            public bool IsCancelled { get; private set; }

            /// <summary>
            /// Result with empty device lists and no cancel. The empty collections mean handlers
            /// never see null here.
            /// </summary>
            public UploadFinishedArgs(bool isFailed) : this(isFailed, new List<MuxDevice>(), new List<MuxDevice>(), new List<MuxDevice>(), new Dictionary<int, string>(), false)
            {
            }

            public UploadFinishedArgs(bool isFailed, IList<MuxDevice> targetDevices, IList<MuxDevice> succeededDevices, IList<MuxDevice> failedDevices, IDictionary<int, string> failureMessages, bool isCancelled)
            {
                IsFailed = isFailed;
                // Each collection is copied and null becomes empty. The worker can keep changing
                // its own lists after raising the event without affecting the args, and handlers
                // can iterate without null checks.
                TargetDevices = targetDevices == null ? new List<MuxDevice>() : new List<MuxDevice>(targetDevices);
                SucceededDevices = succeededDevices == null ? new List<MuxDevice>() : new List<MuxDevice>(succeededDevices);
                FailedDevices = failedDevices == null ? new List<MuxDevice>() : new List<MuxDevice>(failedDevices);
                FailureMessages = failureMessages == null ? new Dictionary<int, string>() : new Dictionary<int, string>(failureMessages);
                IsCancelled = isCancelled;
            }
        }

        public delegate void CANMessageTransmitHandler(object sender, EventArgs e);
        public delegate void ProgrammingInfoUpdateHandler(object sender, ProgrammingUpdateArgs e);
        public delegate void SectionInfoUpdateHandler(object sender, SectionUpdateArgs e);
        public delegate void UploadFinishedHandler(object sender, UploadFinishedArgs e);

        /// <summary>
        /// Raised by TransmitMessage for each frame sent with fireEvent true. For a frame that
        /// waits, it is raised only after the reply was accepted. Handlers run on the transmitting
        /// thread.
        /// </summary>
        public event CANMessageTransmitHandler OnCANMessageTransmitted;
        public event ProgrammingInfoUpdateHandler OnProgrammingInfoUpdated;
        public event SectionInfoUpdateHandler OnSectionInfoUpdated;
        public event UploadFinishedHandler OnUploadFinished;
        #endregion
        /// <summary>
        /// Default wait in milliseconds for a ResponseNecessary frame. Steps that expect slow
        /// replies pass more, such as 60000 for the checksum and 10000 for the driver check
        /// routine.
        /// </summary>
        private const int RESPONSE_TIMEOUT = 2000;
        /// <summary>
        /// Together with the NRC below, this is the single negative reply to the probe (03 7F 22
        /// 11) that ResolveSecurityKeyProfile accepts. It selects the Default key profile instead
        /// of failing.
        /// </summary>
        private const byte LegacyBootVersionProbeService = 0x22;
        private const byte LegacyBootVersionProbeNrc = 0x11;
        /// <summary>
        /// Both paths are relative to the application base directory. ResolveSeedKeyDllPath picks
        /// one of them by profile.
        /// </summary>
        private const string DefaultSeedKeyRelativePath = @"SecurityKeys\EncryptSeedKey.dll";
        private const string OemSeedKeyRelativePath = @"SecurityKeys\Oem\EncryptSeedKey.dll";
        public CanHandler CanHandler { get; private set; }
        /// <summary>
        /// Guards the static seed-key state across instances and threads. It is held while the
        /// profile is applied and the seed is requested, encrypted and answered, so two unlocks
        /// cannot mix DLL paths or seed bytes.
        /// </summary>
        private static readonly object SeedKeySync = new object();
        /// <summary>
        /// Its mcuRawData is filled by the receive handler from the seed reply frames, bytes 0 to
        /// 15. UnlockEcu then reads it to compute the key.
        /// </summary>
        private static AesSeedKey _aesSeedKey = new AesSeedKey();
        private static string _activeSeedKeyDllPath;
        public int TotalCanMessageCounter { get; set; }
        /// <summary>
        /// Holds the last ResponseNecessary request. HandleTalreTorMessage matches every reply
        /// against its ResponseMessage and ignores all traffic while it is null.
        /// ResponseNotNecessary sends leave it unchanged, so replies are still matched against the
        /// last request that waited.
        /// </summary>
        private static Message CurrentMessage = null;
        /// <summary>
        /// Auto-reset: one Set releases one WaitOne and clears itself. TransmitMessage resets it
        /// before each waited send, so a late reply to an earlier request cannot release the new
        /// wait.
        /// </summary>
        public AutoResetEvent responseReceivedWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Set only when the last consecutive frame (0x22) of a version reply has been copied.
        /// FlashWorker can therefore tell a complete version from a wait that was released by the
        /// first frame alone.
        /// </summary>
        private readonly AutoResetEvent versionReadCompletedWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Reply state written by the receive handler and read by TransmitMessage and
        /// ResolveSecurityKeyProfile. TransmitMessage clears all four before each waited send, so
        /// they describe only replies seen since the latest request.
        /// </summary>
        private string _negativeResponseError = null;
        private bool _hasNegativeResponse;
        private byte _lastNegativeResponseService;
        private byte _lastNegativeResponseNrc;
        /// <summary>
        /// Set when the probe is answered with a multi-frame positive first frame, so the probe
        /// must send a flow-control frame before the remaining frames arrive. It is cleared at the
        /// start and end of each probe.
        /// </summary>
        private bool _bootVersionDidProbeFirstFrameReceived;
        private enum SecurityKeyProfile
        {
            Default,
            Oem
        }
        private Thread flashThread;
        private ViewModel _viewModel;

        // File Operation
        public SrecFile srecFile;
        public DriverFile driverFile;
        /// <summary>
        /// Set by the caller before StartFlash. FlashWorker re-parses it for every device, and
        /// PrepareTemporarySrecWithoutSignature copies it.
        /// </summary>
        public string _srecFilePath = "";
        /// <summary>
        /// Non-null only between PrepareTemporarySrecWithoutSignature and the next
        /// CleanupTemporarySrec.
        /// </summary>
        private string _temporarySrecPath;
        /// <summary>
        /// Written by StopFlash on the caller's thread and read by the flash thread. Volatile makes
        /// the worker see the new value at its next check.
        /// </summary>
        private volatile bool _isFlashCancellationRequested;

        /// <summary>
        /// 18 bytes. Indices 0–3 come from the version reply's first frame, 4–10 from consecutive
        /// frame 0x21 and 11–17 from frame 0x22. FlashWorker reads indices 3–6 as the bootloader
        /// version.
        /// </summary>
        private byte[] versionInfo = new byte[18];
        /// <summary>
        /// Supplies the timestamp of every progress message. FlashWorker resets it, and so does
        /// SendProgSessionToDevices when it manages the connection.
        /// </summary>
        private Stopwatch timer = new Stopwatch();

        public FlashHandler(CanHandler canHandler, ViewModel viewModel)
        {
            Initialize(canHandler, viewModel);
        }

        /// <summary>
        /// The receive subscription is made here, before anything can be transmitted, so no reply
        /// is missed. The initial srecFile path is replaced by the first ParseFile call.
        /// </summary>
        private void Initialize(CanHandler canHandler, ViewModel viewModel)
        {
            CanHandler = canHandler;
            _viewModel = viewModel;
            CanHandler.OnTalretorMessageReady += new CanHandler.CanMessageReceivedHandler(canHandler_TalreTorMessageReceived);
            srecFile = new SrecFile(Directory.GetCurrentDirectory() + "/pure_output.srec");
            driverFile = new DriverFile(ResolveDriverFilePath());
        }

        /// <summary>
        /// Looks for driver.hex next to the executable, then in its data folder, then in the same
        /// two places under the working directory. Returns the first that exists, or the first
        /// candidate when none does, so construction does not throw on a missing driver file.
        /// </summary>
        private static string ResolveDriverFilePath()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string currentDirectory = Directory.GetCurrentDirectory();
            string[] candidatePaths =
            {
                Path.Combine(baseDirectory, "driver.hex"),
                Path.Combine(baseDirectory, "data", "driver.hex"),
                Path.Combine(currentDirectory, "driver.hex"),
                Path.Combine(currentDirectory, "data", "driver.hex")
            };

            return candidatePaths.FirstOrDefault(File.Exists) ?? candidatePaths[0];
        }

        private static string ResolveSeedKeyDllPath(SecurityKeyProfile profile)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return profile == SecurityKeyProfile.Oem
                ? Path.Combine(baseDirectory, OemSeedKeyRelativePath)
                : Path.Combine(baseDirectory, DefaultSeedKeyRelativePath);
        }

        private static string FormatSecurityKeyProfile(SecurityKeyProfile profile)
        {
            return profile == SecurityKeyProfile.Oem ? "OEM" : "Default";
        }

        /// <summary>
        /// The full path and its existence are checked on every call, so a DLL removed after an
        /// earlier unlock fails the next one with FileNotFoundException. SetDllPath runs only when
        /// the path differs, ignoring case, from the one already active. Choosing the same profile
        /// again only logs. Callers hold SeedKeySync because both fields are static.
        /// </summary>
        private static void ApplySecurityKeyProfile(SecurityKeyProfile profile)
        {
            string seedKeyDllPath = Path.GetFullPath(ResolveSeedKeyDllPath(profile));
            if (!File.Exists(seedKeyDllPath))
            {
                throw new FileNotFoundException($"{FormatSecurityKeyProfile(profile)} SeedKey DLL not found: {seedKeyDllPath}", seedKeyDllPath);
            }

            if (string.Equals(_activeSeedKeyDllPath, seedKeyDllPath, StringComparison.OrdinalIgnoreCase))
            {
                Utils.Utils.logger.Info($"{FormatSecurityKeyProfile(profile)} SeedKey DLL selected: {seedKeyDllPath}");
                return;
            }

            _aesSeedKey.SetDllPath(seedKeyDllPath);
            _activeSeedKeyDllPath = seedKeyDllPath;
            Utils.Utils.logger.Info($"{FormatSecurityKeyProfile(profile)} SeedKey DLL selected: {seedKeyDllPath}");
        }

        /// <summary>
        /// Sends the boot version probe and maps the outcome to a key profile. If the probe returns
        /// without an exception, the result is Oem. The negative reply 03 7F 22 11 gives Default.
        /// Any other negative reply throws with its service and NRC, and a timeout throws with the
        /// original exception as inner. Each waited send clears the negative-reply fields, so the
        /// catch sees the reply to whichever step failed, the probe or its flow control.
        /// </summary>
        private SecurityKeyProfile ResolveSecurityKeyProfile(uint reqId, uint responseId, string context)
        {
            _bootVersionDidProbeFirstFrameReceived = false;
            string contextLabel = string.IsNullOrWhiteSpace(context) ? "Device" : context;
            try
            {
                Utils.Utils.logger.Info($"{contextLabel}: Security profile probe started.");
                TransmitMessage(FlashProtocol.GetBootVersionByDid(reqId, responseId), false, 0);
                // A positive first frame means more frames follow. The flow control lets them be
                // sent, and TransmitMessage then pauses 20 ms.
                if (_bootVersionDidProbeFirstFrameReceived)
                {
                    TransmitMessage(FlashProtocol.GetBootVersionByDidFlowControl(reqId, responseId), false, 20);
                }

                Utils.Utils.logger.Info($"{contextLabel}: Security profile probe positive. OEM SeedKey DLL will be used.");
                InformProgrammingInfoEventSubscribers(timer.Elapsed, $"{contextLabel}: OEM security profile");
                return SecurityKeyProfile.Oem;
            }
            catch (Exception ex)
            {
                if (_hasNegativeResponse &&
                    _lastNegativeResponseService == LegacyBootVersionProbeService &&
                    _lastNegativeResponseNrc == LegacyBootVersionProbeNrc)
                {
                    Utils.Utils.logger.Info($"{contextLabel}: Legacy bootloader detected by 03 7F 22 11. Default SeedKey DLL will be used.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, $"{contextLabel}: Default security profile");
                    return SecurityKeyProfile.Default;
                }

                if (_hasNegativeResponse)
                {
                    throw new Exception($"{contextLabel}: Security profile probe returned unexpected negative response: service=0x{_lastNegativeResponseService:X2}, NRC=0x{_lastNegativeResponseNrc:X2}.");
                }

                throw new Exception($"{contextLabel}: Security profile probe failed: {ex.Message}", ex);
            }
            finally
            {
                // Cleared on every exit, so a later probe cannot see a first frame left over from
                // this one.
                _bootVersionDidProbeFirstFrameReceived = false;
            }
        }

        /// <summary>
        /// Holds SeedKeySync for the whole exchange: select the DLL, request the seed, compute the
        /// key and send it. The fireEvent flag is passed to every transmit. diagnosticPrefix only
        /// changes the progress texts.
        /// </summary>
        private void UnlockEcu(uint reqId, uint responseId, SecurityKeyProfile profile, bool fireEvent, string diagnosticPrefix = null)
        {
            lock (SeedKeySync)
            {
                ApplySecurityKeyProfile(profile);
                bool hasDiagnosticPrefix = !string.IsNullOrWhiteSpace(diagnosticPrefix);
                var startProgrammingInfo = hasDiagnosticPrefix ? $"{diagnosticPrefix} - Unlock ECU (Security Access)" : "Unlock ECU (Security Access)";
                var finishProgrammingInfo = hasDiagnosticPrefix ? $"{diagnosticPrefix} - ECU Unlocked" : "ECU Unlocked";
                Utils.Utils.logger.Info($"{startProgrammingInfo}. Profile={FormatSecurityKeyProfile(profile)}");
                InformProgrammingInfoEventSubscribers(timer.Elapsed, startProgrammingInfo);
                // Cleared so that bytes from an earlier unlock cannot be reused if a reply fills
                // fewer of them.
                Array.Clear(_aesSeedKey.mcuRawData, 0, _aesSeedKey.mcuRawData.Length);
                // The seed request is released by the seed reply's first frame, which fills
                // mcuRawData bytes 0–3. The flow control then waits until consecutive frame 0x22
                // has filled bytes 11–15, so the key is computed only after all 16 bytes arrived.
                TransmitMessage(FlashProtocol.GetRequestSeed(reqId, responseId), fireEvent, 100);
                TransmitMessage(FlashProtocol.GetFlowControlOfRequestSeed(reqId, responseId), fireEvent, 100);

                var sendKey = _aesSeedKey.EncryptRawDataToBytes_Managed(_aesSeedKey.mcuRawData, 1, "OR");
                // The key is prefixed with 27 02, and the resulting payload is split into ISO-TP
                // frames addressed to reqId.
                var isoTpMessageList = IsoTpUtils.CreateIsoTpMessages(reqId, CanUtils.StringToByteArray("2702" + CanUtils.ByteArrayToString(sendKey)), 122);
                Message reqMessage = new Message(CanUtils.CreateTalreTorMessage(reqId, ""), TransmitType.ResponseNecessary, CanUtils.CreateTalreTorMessage(responseId, "300000"));
                // Every frame except the last goes out without waiting, 1 ms apart. The last waits
                // up to 5000 ms for the single-frame reply 02 67 02. With one frame, that frame
                // counts as the last and waits.
                for (int i = 0; i < isoTpMessageList.Count; i++)
                {
                    reqMessage.TransmitMessage.HexStringData = CanUtils.ByteArrayToString(isoTpMessageList[i].Data);
                    if (i == isoTpMessageList.Count - 1)
                    {
                        reqMessage.TransmitType = TransmitType.ResponseNecessary;
                        reqMessage.ResponseMessage = CanUtils.CreateTalreTorMessage(responseId, "026702");
                    }
                    else
                    {
                        reqMessage.TransmitType = TransmitType.ResponseNotNecessary;
                    }
                    TransmitMessage(reqMessage, fireEvent, 1, 5000);
                }
                Utils.Utils.logger.Info($"{finishProgrammingInfo}. Profile={FormatSecurityKeyProfile(profile)}");
                InformProgrammingInfoEventSubscribers(timer.Elapsed, finishProgrammingInfo, DiagnosticMessageState.Positive);
            }
        }

        /// <summary>
        /// Pass-throughs to CanHandler. FlashHandler keeps no copy of the device, port, ID type or
        /// baud rate.
        /// </summary>
        public CanDevice GetCanDevice()
        {
            return CanHandler.Device;
        }
		
        public void SetCanDevice(CanDevice device)
        {
            CanHandler.Device = device;
        }   

        public void SetComportName(string comportName)
        {
            CanHandler.ComportName = comportName;
        }   

		public CanIDType GetCanIDType()
		{
			return CanHandler.IDType;
		}

		public void SetCanIDType(CanIDType idType)
		{
			CanHandler.IDType = idType;
		}

		public string GetCanBaudrate()
		{
			return CanHandler.Baudrate;
		}

		public void SetCanBaudrate(string baudrate)
		{
			CanHandler.Baudrate = baudrate;
		}
        
        /// <summary>
        /// Clears any earlier cancel and opens the connection on the calling thread, so a
        /// connection failure throws to the caller. FlashWorker then runs on a background thread,
        /// the call returns at once, and the result arrives through OnUploadFinished.
        /// </summary>
        public void StartFlash()
        {
            _isFlashCancellationRequested = false;
            CanHandler.StartConnection();
            flashThread = new Thread(FlashWorker) { IsBackground = true };
            flashThread.Start();
        }

        /// <summary>
        /// Runs on the flash thread. It batch-jumps all devices, flashes them one at a time, closes
        /// the connection once, and reports the lists through OnUploadFinished.
        /// </summary>
        private void FlashWorker()
        {
            timer.Reset();
            timer.Start();
            // A snapshot: changes to the device selection during the run do not affect it.
            List<MuxDevice> targetDevices = _viewModel.GetReadyDevices().ToList();
            List<MuxDevice> succeededDevices = new List<MuxDevice>();
            List<MuxDevice> failedDevices = new List<MuxDevice>();
            Dictionary<int, string> failureMessages = new Dictionary<int, string>();
            bool isCancelled = false;

            // Only reported. The run continues, and each device's ParseFile call decides whether
            // that device fails.
            if (string.IsNullOrEmpty(_srecFilePath))
                InformProgrammingInfoEventSubscribers(timer.Elapsed, "SREC file path is null or empty.", DiagnosticMessageState.Negative);

            // Uses the connection StartFlash opened, which is why manageConnection is false.
            if (targetDevices.Count > 0)
            {
                InformProgrammingInfoEventSubscribers(timer.Elapsed, "Batch Jump To BL started");
                // Only devices with a recorded failure are marked red. Because failedDevices is
                // then non-empty, the device loop below exits before its first device and nothing
                // is flashed.
                if (!SendProgSessionToDevices(targetDevices, false, failureMessages))
                {
                    foreach (MuxDevice preDevice in targetDevices)
                    {
                        if (!failureMessages.ContainsKey(preDevice.Address))
                            continue;
                        if (!failedDevices.Contains(preDevice))
                        {
                            preDevice.FlashingStatus = "Red";
                            failedDevices.Add(preDevice);
                        }
                    }

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Batch Jump To BL failed. Flash upload will not start.", DiagnosticMessageState.Negative);
                }
            }

            // The loop stops at the first failure. A failed device is added to failedDevices, and
            // the check at the top of the next pass breaks, so the remaining devices appear in
            // neither the succeeded nor the failed list.
            for (int i = 0; i < targetDevices.Count; i++)
            {
                if (failedDevices.Count > 0)
                {
                    break;
                }

                // Cancellation between devices ends the run without touching the next device's
                // status.
                if (_isFlashCancellationRequested)
                {
                    isCancelled = true;
                    Utils.Utils.logger.Info("FlashWorker cancellation requested before next device.");
                    break;
                }

                MuxDevice device = targetDevices[i];
                Utils.Utils.logger.Info($"FlashWorker device loop started. Index={i}");
                // Read information from selected device
                var reqId = device.RequestId;
                var responseId = device.ResponseId;
                Utils.Utils.logger.Info($"Device RequestId={reqId}, ResponseId={responseId}");

                try
                {
                    // Removes a temporary SREC left by the previous device, then re-parses the
                    // selected file without progress messages. The parse replaces srecFile, so
                    // every device starts from the original file.
                    CleanupTemporarySrec();
                    if (!ParseFile(_srecFilePath, false))
                        throw new Exception("SREC FILE ERROR, check srec file!");

                    TotalCanMessageCounter = 0;
                    device.FlashingStatus = "Orange";  // Flashing has been started
                    Utils.Utils.logger.Info("Flashing status set to Orange.");

                    // Starting communication
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Start Communication");
                    Thread.Sleep(100);
                    Utils.Utils.logger.Info("Starting Programming Session.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Start Programming Session");
                    // These three requests must succeed in this order before the probe. Each waits
                    // for its reply, and a negative reply or timeout ends this device in the catch
                    // below.
                    TransmitMessage(FlashProtocol.GetProgrammingSession(reqId, responseId), true, 100);

                    // Communication Controle
                    Utils.Utils.logger.Info("Communication Control.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "CommunicationControl");
                    TransmitMessage(FlashProtocol.GetCommunicationControl(reqId, responseId), true, 200);
                    
                    Utils.Utils.logger.Info("Diagnostic Session Control.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Diagnostic Session Control");
                    TransmitMessage(FlashProtocol.GetDiagnosticSessionControl(reqId, responseId), true, 100);
                    // The key profile is decided per device, so devices with different bootloaders
                    // in one run each get the matching seed-key DLL.
                    SecurityKeyProfile securityKeyProfile = ResolveSecurityKeyProfile(reqId, responseId, $"Address {device.Address}");
                    UnlockEcu(reqId, responseId, securityKeyProfile, true);

                    // Write Fingerprint
                    Utils.Utils.logger.Info("Write Fingerprint started.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Write Fingerprint");
                    TransmitMessage(FlashProtocol.GetWriteDataByIdentifier(reqId, responseId), true, 10);

                    // Upload Driver
                    Utils.Utils.logger.Info("Uploading driver file.");
                    // The driver is uploaded as file index 0 with the fixed request-download frame
                    // passed here. OnSectionInfoUpdated then reports section 0 as done.
                    UploadFile(driverFile, 0, "100B340044200000", reqId, responseId);
                    InformSectionInfoEventSubscribers(new List<int> { 0 });

                    // Check Routine
                    Utils.Utils.logger.Info("Driver routine check.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Check Routine");
                    // The check-routine message is rewritten in place for this call. Its reply
                    // template is matched by the receive handler's EqualsFlash branch, with up to
                    // 10000 ms allowed.
                    Message reqMessage = FlashProtocol.GetStartCheckRoutine(reqId, responseId);
                    reqMessage.TransmitMessage.HexStringData = "043101FF00";
                    reqMessage.ResponseMessage.HexStringData = "057101FF00000000";
                    TransmitMessage(reqMessage, true, 10, 10000);

                    // Finish of Driver Process
                    Utils.Utils.logger.Info("Driver uploaded. Application flashing.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Driver Uploaded.. Application flashing..");

                    // Request BL version 
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Request BL version");
                    // Buffer and completion handle are both cleared before the query, so data or a
                    // signal from an earlier device cannot satisfy the wait below.
                    Array.Clear(versionInfo, 0, versionInfo.Length);
                    versionReadCompletedWaitHandle.Reset();
                    Utils.Utils.logger.Info($"BL version query sent. RequestId=0x{reqId:X8}, ResponseId=0x{responseId:X8}");
                    // Released by the reply's first frame, which sets reqType to ReadVersion and
                    // copies its bytes into versionInfo 0–3. The flow control then waits until
                    // frame 0x22 arrives.
                    TransmitMessage(FlashProtocol.GetVersionControl(reqId, responseId), true, 10);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Check BL version");
                    TransmitMessage(FlashProtocol.VersionControlFlow(reqId, responseId), true, 100);
                    Utils.Utils.logger.Info("BL version flow-control sent. Waiting for version frames (timeout=1000ms).");
                    // A second wait that confirms the last version frame was copied. After a
                    // normal exchange the signal is already set when this line is reached.
                    if (!versionReadCompletedWaitHandle.WaitOne(1000))
                    {
                        Utils.Utils.logger.Warn($"BL version timeout. RequestId=0x{reqId:X8}, ResponseId=0x{responseId:X8}, reqType={reqType}, Buffer={BitConverter.ToString(versionInfo)}");
                        throw new Exception("BL version response timeout.");
                    }
                    // Indices 3 to 6 are combined big-endian. Bytes 0F 03 00 02 give 0x0F030002,
                    // which meets the 0x0F030000 threshold. The display string uses indices 4 to 6
                    // only, so it shows 3.0.2. Bytes 0F 02 09 00 give 0x0F020900 and take the
                    // unsigned path.
                    uint blVersion = (uint)(versionInfo[3] << 24 | versionInfo[4] << 16 | versionInfo[5] << 8 | versionInfo[6]);
                    int blMajorVersion = versionInfo[4];
                    int blMinorVersion = versionInfo[5];
                    int blPatchVersion = versionInfo[6];
                    string parsedBlVersion = $"{blMajorVersion}.{blMinorVersion}.{blPatchVersion}";
                    Utils.Utils.logger.Info($"BL version response received. Buffer={BitConverter.ToString(versionInfo)}, Parsed={parsedBlVersion}, Raw=0x{blVersion:X8}");
                    bool signatureProvided = !string.IsNullOrWhiteSpace(srecFile?.KeyString);
                    // Below the threshold, a signature in the SREC is never required and never
                    // sent. The upload uses the copy made by PrepareTemporarySrecWithoutSignature.
                    if (blVersion < 0x0F030000)
                    {
                        InformProgrammingInfoEventSubscribers(timer.Elapsed, "BL version : " + parsedBlVersion);
                        if (signatureProvided)
                        {
                            Utils.Utils.logger.Info("BL version is below signature threshold. The SREC signature will be ignored and not sent.");
                        }
                        else
                        {
                            Utils.Utils.logger.Info("BL version is below signature threshold. Continuing with an unsigned SREC.");
                        }
                        Utils.Utils.logger.Info("Preparing temporary SREC without signature.");
                        PrepareTemporarySrecWithoutSignature();
                    }
                    else
                    {
                        InformProgrammingInfoEventSubscribers(timer.Elapsed, "BL version : " + parsedBlVersion);
                        // At or above the threshold, the SREC must carry a key string, or the
                        // device fails before anything is uploaded.
                        if (!signatureProvided)
                        {
                            Utils.Utils.logger.Warn("BL version requires signature verification, but the selected SREC has no signature.");
                            throw new Exception("Selected SREC does not contain a software signature required by this BL version.");
                        }

                        Utils.Utils.logger.Info("BL version meets signature threshold. Signed SREC is required and signature routine will run.");
                        Utils.Utils.logger.Info("Parsing SREC file.");
                        // Parses again, now with progress messages. This also re-reads the driver
                        // file.
                        if (!ParseFile(_srecFilePath))
                            throw new Exception("SREC FILE ERROR, check srec file!");
                        Thread.Sleep(200);
                    }

                    // Upload Firmware
                    Utils.Utils.logger.Info("Uploading application SREC.");
                    // Uploaded as file index 1, so UploadFile builds each segment's download
                    // request from the segment's start address, and the address string passed here
                    // is not used.
                    UploadFile(srecFile, 1, "100B340044004402", reqId, responseId);
                    InformSectionInfoEventSubscribers(new List<int> { 1 });
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Signature control started..");
                    // The signature routine runs only on bootloaders at or above the threshold,
                    // matching the choice made above.
                    if (blVersion >= 0x0F030000)
                    {
                        Utils.Utils.logger.Info("Checking software signature.");
                        CheckValidSoftwareRoutine(reqId, responseId);
                    }

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Signature control finished..");

                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Check Routine");
                    reqMessage = FlashProtocol.GetStartCheckRoutine(reqId, responseId);
                    // The same check routine with the last byte changed to 01. It is matched the
                    // same way and allows 5000 ms.
                    reqMessage.TransmitMessage.HexStringData = "043101FF01";
                    reqMessage.ResponseMessage.HexStringData = "057101FF01";
                    TransmitMessage(reqMessage, true, 10, 5000);
                    blVersion = 0;

                    Utils.Utils.logger.Info("Staying in Bootloader (ECU Reset not sent).");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Staying in Bootloader");

                    Utils.Utils.logger.Info("ECU flashed successfully.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "ECU Flashed Successfully", DiagnosticMessageState.Positive);

                    // Green and the succeeded list are reached only after every step above
                    // returned without throwing.
                    device.FlashingStatus = "Green"; // Flashing has been succeeded.
                    succeededDevices.Add(device);
                    CleanupTemporarySrec();
                    Utils.Utils.logger.Info("Flashing status set to Green.");
                }
                catch (Exception ex)
                {
                    // The temporary SREC is removed on every path. When StopFlash set the flag,
                    // the exception counts as the cancel: the device turns red but is not added to
                    // the failed list, isCancelled makes the final result failed, and the loop
                    // ends.
                    CleanupTemporarySrec();
                    // Log the error
                    if (_isFlashCancellationRequested)
                    {
                        isCancelled = true;
                        Utils.Utils.logger.Warn(ex, "ECU Flash Sequence cancelled.");
                        InformProgrammingInfoEventSubscribers(timer.Elapsed, "ECU Flash Sequence Cancelled");
                        device.FlashingStatus = "Red";
                        break;
                    }
                    string displayMessage = GetDisplayExceptionMessage(ex);
                    Utils.Utils.logger.Error(ex, "ECU Flash Sequence Failed.");
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "ECU Flash Sequence Failed:" + displayMessage, DiagnosticMessageState.Negative);
                    device.FlashingStatus = "Red"; // Flashing has been failed.
                    failedDevices.Add(device);
                    // The display message, with a type-initializer failure unwrapped, is stored
                    // under the device address for the finished event.
                    failureMessages[device.Address] = displayMessage;
                    Utils.Utils.logger.Warn("Flashing status set to Red.");
                }
            }

            // The connection is closed once for the whole run, whether it ended in success,
            // failure or cancel. The finished event carries the lists, and "Stopped" is the last
            // progress message.
            InformProgrammingInfoEventSubscribers(timer.Elapsed, "Stop Communication");
            CanHandler.StopConnection();

            InformUploadFinishedEventSubscribers(failedDevices.Count > 0 || isCancelled, targetDevices, succeededDevices, failedDevices, failureMessages, isCancelled);
            InformProgrammingInfoEventSubscribers(timer.Elapsed, "Stopped");

            timer.Stop();
            Utils.Utils.logger.Info("FlashWorker exited.");
        }

        /// <summary>
        /// A failing static initializer surfaces as TypeInitializationException with a generic
        /// message, so the inner exception's message is shown instead.
        /// </summary>
        private static string GetDisplayExceptionMessage(Exception ex)
        {
            if (ex is TypeInitializationException && ex.InnerException != null)
            {
                return ex.InnerException.Message;
            }

            return ex.Message;
        }
		
		/// <summary>
		/// Runs synchronously on the calling thread, which during a run is the flash thread.
		/// Nothing is built when there are no subscribers.
		/// </summary>
		private void InformProgrammingInfoEventSubscribers(TimeSpan timestamp, string message, DiagnosticMessageState messageState = DiagnosticMessageState.Neutral)
        {
            if (OnProgrammingInfoUpdated != null)
            {
                ProgrammingUpdateArgs eventArgs = new ProgrammingUpdateArgs(new ProgrammingInfo(timestamp, message, messageState));
                OnProgrammingInfoUpdated(this, eventArgs);
            }
        }
        
        private void InformSectionInfoEventSubscribers(List<int> indexes)
        {
            if (OnSectionInfoUpdated != null)
            {
                SectionUpdateArgs eventArgs = new SectionUpdateArgs(indexes);
                OnSectionInfoUpdated(this, eventArgs);
            }
        }

        /// <summary>
        /// Reports a result with empty lists and no cancel.
        /// </summary>
        private void InformUploadFinishedEventSubscribers(bool isFailed)
        {
            InformUploadFinishedEventSubscribers(isFailed, new List<MuxDevice>(), new List<MuxDevice>(), new List<MuxDevice>(), new Dictionary<int, string>(), false);
        }

        private void InformUploadFinishedEventSubscribers(bool isFailed, IList<MuxDevice> targetDevices, IList<MuxDevice> succeededDevices, IList<MuxDevice> failedDevices, IDictionary<int, string> failureMessages, bool isCancelled)
        {
            if (OnUploadFinished != null)
            {
                UploadFinishedArgs eventArgs = new UploadFinishedArgs(isFailed, targetDevices, succeededDevices, failedDevices, failureMessages, isCancelled);
                OnUploadFinished(this, eventArgs);
            }
        }

        /// <summary>
        /// Sets the flag before closing the connection, so when the pending transmit fails,
        /// FlashWorker's catch already sees the flag and treats the failure as a cancel.
        /// </summary>
        public void StopFlash()
        {
            _isFlashCancellationRequested = true;
            CanHandler.StopConnection();
        }

        /// <summary>
        /// Null entries are dropped, and each device gets the session request independently, so one
        /// failure does not stop the others. Returns true only when at least one device answered
        /// and none failed. Each failure is recorded under its address when a dictionary is given.
        /// With manageConnection, the method owns timer and connection for the call.
        /// </summary>
        private bool SendProgSessionToDevices(IEnumerable<MuxDevice> targetDevices, bool manageConnection, IDictionary<int, string> failureMessages)
        {
            List<MuxDevice> devices = targetDevices == null
                ? new List<MuxDevice>()
                : targetDevices.Where(device => device != null).ToList();

            if (devices.Count == 0)
            {
                Utils.Utils.logger.Warn("SendProgSessionToDevices: No devices selected.");
                return false;
            }

            int successCount = 0;
            int failedCount = 0;

            if (manageConnection)
            {
                timer.Reset();
                timer.Start();
                CanHandler.StartConnection();
            }

            try
            {
                foreach (MuxDevice device in devices)
                {
                    try
                    {
                        uint reqId = device.RequestId;
                        uint responseId = device.ResponseId;

                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To BL - Address {device.Address} - Request");
                        TransmitMessage(FlashProtocol.GetDiagnosticSessionControl(reqId, responseId), false, 100);

                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To BL - Address {device.Address} - Bootloader ready", DiagnosticMessageState.Positive);
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        Utils.Utils.logger.Warn(ex, $"SendProgSessionToDevices failed for address {device.Address}.");
                        if (failureMessages != null)
                        {
                            failureMessages[device.Address] = "Jump To BL failed: " + ex.Message;
                        }
                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To BL - Address {device.Address} - Failed: {ex.Message}", DiagnosticMessageState.Negative);
                    }
                }
            }
            finally
            {
                if (manageConnection)
                {
                    CanHandler.StopConnection();
                    timer.Stop();
                }
            }

            // Positive with no failures, Neutral with a mix, Negative when all failed. For
            // example, 2 answered and 1 failed gives Neutral and a false return.
            InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To BL completed. Success: {successCount}, Failed: {failedCount}", failedCount == 0 ? DiagnosticMessageState.Positive : successCount > 0 ? DiagnosticMessageState.Neutral : DiagnosticMessageState.Negative);
            return successCount > 0 && failedCount == 0;
        }

        /// <summary>
        /// The same request as SendProgSessionToDevices, but it always opens and closes the
        /// connection itself and leaves the timer alone. It records no failure messages, reports a
        /// summary only when something failed, and returns true as soon as one device answered.
        /// </summary>
        public bool SendProgSessionToSelectedDevices()
        {
            var targetDevices = _viewModel.GetReadyDevices();
            if (targetDevices == null || targetDevices.Count == 0)
            {
                Utils.Utils.logger.Warn("SendProgSessionToSelectedDevices: No devices selected.");
                return false;
            }

            int successCount = 0;
            int failedCount = 0;

            CanHandler.StartConnection();
            try
            {
                foreach (var device in targetDevices)
                {
                    try
                    {
                        var reqId = device.RequestId;
                        var responseId = device.ResponseId;

                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To BL - Address {device.Address} - Request");
                        TransmitMessage(FlashProtocol.GetDiagnosticSessionControl(reqId, responseId), false, 100);

                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To BL - Address {device.Address} - Response received", DiagnosticMessageState.Positive);
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        Utils.Utils.logger.Warn(ex, $"SendProgSessionToSelectedDevices failed for address {device.Address}.");
                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To BL - Address {device.Address} - Failed: {ex.Message}", DiagnosticMessageState.Negative);
                    }
                }
            }
            finally
            {
                CanHandler.StopConnection();
            }

            if (failedCount > 0)
            {
                InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To BL completed. Success: {successCount}, Failed: {failedCount}", successCount > 0 ? DiagnosticMessageState.Neutral : DiagnosticMessageState.Negative);
            }

            return successCount > 0;
        }

        public bool SendEcuResetToSelectedDevices()
        {
            return SendEcuResetToDevices(_viewModel.GetReadyDevices());
        }

        /// <summary>
        /// For each device: session request, key profile probe, unlock without transmit events,
        /// then ECU reset with a 3000 ms wait. A failure at any step skips the rest for that device
        /// only. Returns true only when every device succeeded.
        /// </summary>
        public bool SendEcuResetToDevices(IEnumerable<MuxDevice> targetDevices)
        {
            List<MuxDevice> devices = targetDevices == null
                ? new List<MuxDevice>()
                : targetDevices.Where(device => device != null).ToList();

            if (devices == null || devices.Count == 0)
            {
                Utils.Utils.logger.Warn("SendEcuResetToDevices: No devices selected.");
                return false;
            }

            int successCount = 0;
            int failedCount = 0;

            CanHandler.StartConnection();
            try
            {
                foreach (var device in devices)
                {
                    try
                    {
                        var reqId = device.RequestId;
                        var responseId = device.ResponseId;

                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To APP - Address {device.Address} - Request");
                        TransmitMessage(FlashProtocol.GetDiagnosticSessionControl(reqId, responseId), false, 100);
                        SecurityKeyProfile securityKeyProfile = ResolveSecurityKeyProfile(reqId, responseId, $"Jump To APP - Address {device.Address}");
                        UnlockEcu(reqId, responseId, securityKeyProfile, false, $"Jump To APP - Address {device.Address}");
                        TransmitMessage(FlashProtocol.GetEcuReset(reqId, responseId), false, 100, 3000);

                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To APP - Address {device.Address} - Response received", DiagnosticMessageState.Positive);
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        Utils.Utils.logger.Warn(ex, $"SendEcuResetToDevices failed for address {device.Address}.");
                        InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To APP - Address {device.Address} - Failed: {ex.Message}", DiagnosticMessageState.Negative);
                    }
                }
            }
            finally
            {
                CanHandler.StopConnection();
            }

            if (failedCount > 0)
            {
                InformProgrammingInfoEventSubscribers(timer.Elapsed, $"Jump To APP completed. Success: {successCount}, Failed: {failedCount}", successCount > 0 ? DiagnosticMessageState.Neutral : DiagnosticMessageState.Negative);
            }

            return successCount > 0 && failedCount == 0;
        }

        /// <summary>
        /// Parses with progress messages enabled.
        /// </summary>
        public bool ParseFile(string srecFilePath)
        {
            return ParseFile(srecFilePath, true);
        }

        /// <summary>
        /// Progress messages use timestamp zero when the timer is not running, that is outside a
        /// run.
        /// </summary>
        public bool ParseFile(string srecFilePath, bool informStatus)
        {
            TimeSpan timestamp = timer.IsRunning ? timer.Elapsed : TimeSpan.Zero;

            // srecFile is replaced before parsing, so after a failed parse it holds the failed
            // file rather than the last good one.
            srecFile = new SrecFile(srecFilePath);
            if (!srecFile.ParseFile())
            {
                if (informStatus)
                {
                    InformProgrammingInfoEventSubscribers(timestamp, "SREC FILE ERROR, check srec file!", DiagnosticMessageState.Negative);
                }

                return false;
            }

            if (informStatus)
            {
                InformProgrammingInfoEventSubscribers(timestamp, "The .srec file was read.");
            }

            // The driver file is parsed on every call, after the SREC. A driver failure returns
            // false even though the SREC success was already reported.
            if (!driverFile.ParseFile())
            {
                if (informStatus)
                {
                    InformProgrammingInfoEventSubscribers(timestamp, "DRIVER.HEX FILE ERROR, check driver.hex file!", DiagnosticMessageState.Negative);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the selected SREC to temporary.srec in the base directory, drops a first line
        /// that starts with S9, and parses the copy. From then on srecFile refers to the copy, and
        /// CleanupTemporarySrec deletes it.
        /// </summary>
        private void PrepareTemporarySrecWithoutSignature()
        {
            if (!File.Exists(_srecFilePath))
            {
                throw new FileNotFoundException("SREC file not found.", _srecFilePath);
            }

            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _temporarySrecPath = Path.Combine(baseDirectory, "temporary.srec");
            // Overwrites any earlier temporary.srec.
            File.Copy(_srecFilePath, _temporarySrecPath, true);

            string[] lines = File.ReadAllLines(_temporarySrecPath, Encoding.ASCII);
            // With an empty copy, srecFile is not re-parsed, so the upload uses the srecFile
            // parsed from the original path.
            if (lines.Length == 0)
            {
                return;
            }

            // Only a first line starting with S9, in either case, is removed. In any other layout
            // the copy keeps every line.
            if (lines[0].StartsWith("S9", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllLines(_temporarySrecPath, lines.Skip(1).ToArray(), Encoding.ASCII);
            }

            ParseFile(_temporarySrecPath);
        }

        /// <summary>
        /// With no temporary path or an already missing file, the method only clears the path, so
        /// repeated calls do no harm.
        /// </summary>
        private void CleanupTemporarySrec()
        {
            if (!string.IsNullOrEmpty(_temporarySrecPath) && File.Exists(_temporarySrecPath))
            {
                File.Delete(_temporarySrecPath);
            }

            _temporarySrecPath = null;
        }

        /// <summary>
        /// Checks only that an SREC file name has been set. Parse results and the driver file are
        /// not considered.
        /// </summary>
        public bool IsFilesReady()
        {
            if (srecFile == null || srecFile.Filename == "")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends every segment of the file with its own request download, transfer-data blocks and
        /// transfer exit. After all segments, the file checksum is sent once. Each block is
        /// hand-built into ISO-TP frames, and most frames go out without waiting, so the pacing of
        /// the waits and delays here sets the flow.
        /// </summary>
        private void UploadFile(AbstractFile file, int index, string memoryAddress, uint requestId, uint responseId)
        {
            var segmentCount = 0;
            foreach (FileSegment segment in file.Segments)
            {
                var transferDataMaxSize = 122;
                // With M = FlashProtocol.MaxLastPackageSize and DataLength = 2·M + 10, blockCount
                // is 3. The first two blocks use the default length 122, and the last uses
                // leftOverByte. When DataLength is an exact multiple of M, the last block carries
                // only the two header bytes.
                int blockCount = segment.DataLength / FlashProtocol.MaxLastPackageSize + 1;
                int blockBreakLimit = 17;
                var sequenceNumber = 0;
                var copyCounter = 0;
                var countPackageEcho = 1;
                int leftOverByte = 0;

                segmentCount += 1;
                InformProgrammingInfoEventSubscribers(timer.Elapsed, "Request Download");
                var requestMessage = FlashProtocol.GetRequestDownload(requestId, responseId);
                // Application segments get a download request built from their start address. The
                // driver uses the fixed string from the caller.
                requestMessage.TransmitMessage.HexStringData = index == 1 ? FlashProtocol.GetRequestDownloadFirstFrameData(segment.StartAddress) : memoryAddress;
                Utils.Utils.logger.Info($"RequestDownload. FileIndex={index}, Segment={segmentCount}, StartAddress=0x{segment.StartAddress}, DataLength=0x{segment.DataLength:X8}, FirstFrame={requestMessage.TransmitMessage.HexStringData}");
                TransmitMessage(requestMessage, true, 0);

                if (index == 1)
                {
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Transfer Data...");
                    requestMessage = FlashProtocol.GetConsecutiveData(requestId, responseId);
                    requestMessage.TransmitMessage.HexStringData = FlashProtocol.GetRequestDownloadConsecutiveFrameData(segment.StartAddress, segment.DataLength);
                    TransmitMessage(requestMessage, true, 10);
                }
                else
                {
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Transfer Data");
                    requestMessage = FlashProtocol.GetConsecutiveData(requestId, responseId);
                    // The driver's consecutive frame carries the segment length as 8 hex digits. A
                    // DataLength of 4096 gives 21 10 00 00 10 00 00.
                    requestMessage.TransmitMessage.HexStringData = "2110" + Convert.ToString(segment.DataLength, 16).PadLeft(8, '0') + "00";
                    TransmitMessage(requestMessage, true, 10);
                }

                // The +2 counts the 36 and block-counter bytes that are written ahead of the data,
                // as in the frames built below. With DataLength = 2·M + 10 this gives 12.
                leftOverByte = (segment.DataLength % FlashProtocol.MaxLastPackageSize) + 2;

                try
                {
                    for (; countPackageEcho <= blockCount; ++countPackageEcho)
                    {

                        // Build message based on last package
                        if (countPackageEcho == blockCount)
                        {
                            transferDataMaxSize = leftOverByte;
                        }

                        // A block whose length fits one CAN frame goes out as a single frame. A
                        // longer one needs a first frame plus consecutive frames.
                        if (transferDataMaxSize > 7) //if its 7 we dont need to split it because there is no remained data.
                        {
                            // Build first frame for each package
                            Queue<string> subPackage = GetDataQueueOfPackage(segment.Packages[countPackageEcho - 1]);
                            requestMessage = FlashProtocol.GetTransferDataStart(requestId, responseId);
                            // First frame: nibble 1, a three-digit hex length, then 36, the block
                            // counter as two hex digits and the first 4 data bytes. For block 1 of
                            // length 122 it starts 107A3601. The counter wraps after 255.
                            requestMessage.TransmitMessage.HexStringData = "1" + Convert.ToString(transferDataMaxSize, 16).PadLeft(3, '0') + "36" +
                                Convert.ToString(countPackageEcho % 256, 16).PadLeft(2, '0') + subPackage.Dequeue();
                            TransmitMessage(requestMessage, true, 0);

                            // Iterate and build others frame for package
                            requestMessage = FlashProtocol.GetTransferDataContinue(requestId, responseId);
                            // The loop keeps one chunk back, so the last frame can be sent below
                            // with the wait for the block reply. A 120-byte package gives 1 + 17
                            // queue entries: 16 consecutive frames go out here and the 17th goes
                            // out last.
                            while (subPackage.Count > 1)
                            {
                                ++copyCounter;
                                ++sequenceNumber;
                                if (sequenceNumber == 16) sequenceNumber = 0;
                                // The 17th consecutive frame without a wait is sent as
                                // ResponseNecessary and waits for the flow control 30 00 01, after
                                // which the count starts again. The counter also restarts at every
                                // block.
                                if (copyCounter < blockBreakLimit)
                                {
                                    requestMessage.TransmitType = TransmitType.ResponseNotNecessary;
                                }
                                else
                                {
                                    requestMessage.TransmitType = TransmitType.ResponseNecessary;
                                    requestMessage.ResponseMessage.HexStringData = "300001";
                                    copyCounter = 0;
                                }
                                // Consecutive frames carry nibble 2 and a sequence digit that runs
                                // 1 to F and wraps to 0. It restarts at 0 for each block, so every
                                // block's first consecutive frame is 21.
                                requestMessage.TransmitMessage.HexStringData = "2" + Convert.ToString(sequenceNumber, 16) + subPackage.Dequeue();
                                // The gap between consecutive frames is 0 ms for PCAN and Vector,
                                // and 1 ms for other devices.
                                if (_viewModel.IsPcanSelected || _viewModel.IsVectorSelected)
                                {
                                    TransmitMessage(requestMessage, true, 0);
                                }
                                else
                                    TransmitMessage(requestMessage, true, 1);
                            }

                            // Send last frame of package
                            requestMessage = FlashProtocol.GetTransferDataContinue(requestId, responseId);
                            ++sequenceNumber;
                            if (sequenceNumber == 16) sequenceNumber = 0;
                            requestMessage.TransmitMessage.HexStringData = "2" + Convert.ToString(sequenceNumber, 16) + subPackage.Dequeue();

                            // The block is acknowledged by the single frame 04 76 and the block
                            // number. The receive handler matches 0476 on prefix and id.
                            requestMessage.ResponseMessage.HexStringData = "0476" + Convert.ToString(countPackageEcho, 16).PadLeft(2, '0');
                            requestMessage.TransmitType = TransmitType.ResponseNecessary;
                            TransmitMessage(requestMessage, true, 0);
                        }
                        else if (transferDataMaxSize <= 7)
                        {
                            //Single data frame
                            requestMessage = FlashProtocol.GetTransferDataStart(requestId, responseId);
                            // Single frame: a two-digit hex length, 36, the block counter and the
                            // whole package.
                            requestMessage.TransmitMessage.HexStringData = Convert.ToString(transferDataMaxSize, 16).PadLeft(2, '0') + "36" +
                                Convert.ToString(countPackageEcho % 256, 16).PadLeft(2, '0') + segment.Packages[countPackageEcho - 1];
                            requestMessage.ResponseMessage.HexStringData = "0476" + Convert.ToString(countPackageEcho, 16).PadLeft(2, '0');
                            requestMessage.TransmitType = TransmitType.ResponseNecessary;
                            TransmitMessage(requestMessage, true, 0);
                        }

                        sequenceNumber = 0;
                        copyCounter = 0;
                    }
                }
                catch (Exception ex)
                {
                    // An exception inside the block loop is written to the console and passed on,
                    // so the unit fails without transfer exit or checksum.
                    Console.WriteLine($"Ex : {ex.Message}");
                    throw;
                }

                // Send Transfer Exit.
                InformProgrammingInfoEventSubscribers(timer.Elapsed, "Request Transfer Exit");
                // One transfer exit per segment, followed by a 1000 ms pause after its reply,
                // before the next segment's download request.
                TransmitMessage(FlashProtocol.GetTransferExit(requestId, responseId), true, 1000);
            }

            // Send checksum
            InformProgrammingInfoEventSubscribers(timer.Elapsed, "Compare Checksum");
            // The checksum request is a two-frame message. The first frame is 31 01 02 02 and the
            // consecutive frame carries file.Checksum. The 60000 ms wait ends on a reply starting
            // with 0571010202.
            var prepareMessage = FlashProtocol.GetFirstDataOfChecksum(requestId, responseId);
            prepareMessage.TransmitMessage.HexStringData = "10083101020200";
            TransmitMessage(prepareMessage, true, 0);
            prepareMessage = FlashProtocol.GetConsecutiveDataOfChecksum(requestId, responseId);
            prepareMessage.TransmitMessage.HexStringData = "21" + file.Checksum + "0000000000";
            TransmitMessage(prepareMessage, true, 0, 60000);
        }

        /// <summary>
        /// Sends routine 31 01 03 04 01 02 with srecFile.KeyString as ISO-TP frames. The first
        /// frame waits for flow control 30 00 01, middle frames are sent unanswered 1 ms apart, and
        /// the last waits up to 5000 ms for 05 71 01 03 04 00. With a single frame, the i == 0
        /// branch runs last, so that frame waits for the flow-control reply.
        /// </summary>
        public void CheckValidSoftwareRoutine(uint reqId, uint responseId)
        {
            List<IsoTpCanMessage> isoTpMessageList = IsoTpUtils.CreateIsoTpMessages(reqId,
                CanUtils.StringToByteArray("310103040102" + srecFile.KeyString),
                262);
            Message reqMessage = new Message(CanUtils.CreateTalreTorMessage(reqId, ""), TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "300000"));
            for (int i = 0; i < isoTpMessageList.Count; i++)
            {
                reqMessage.TransmitMessage.HexStringData = CanUtils.ByteArrayToString(isoTpMessageList[i].Data);
                reqMessage.TransmitType = TransmitType.ResponseNotNecessary;
                if (i == isoTpMessageList.Count - 1)
                {
                    reqMessage.TransmitType = TransmitType.ResponseNecessary;
                    reqMessage.ResponseMessage = CanUtils.CreateTalreTorMessage(responseId, "057101030400");
                }
                if (i == 0)
                {
                    reqMessage.TransmitType = TransmitType.ResponseNecessary;
                    reqMessage.ResponseMessage = CanUtils.CreateTalreTorMessage(responseId, "300001");
                }

                TransmitMessage(reqMessage, true, 1, 5000);
            }
        }

        /// <summary>
        /// Splits a package hex string into the 8-character head that fits the first frame (4
        /// bytes) and 14-character chunks of 7 bytes for the consecutive frames. A string shorter
        /// than 8 characters makes Substring throw.
        /// </summary>
        private Queue<string> GetDataQueueOfPackage(string dataPackage)
        {
            Queue<string> subPackage = new Queue<string>();
            subPackage.Enqueue(dataPackage.Substring(0, 8));
            List<string> remainData = priveRiaUtils.SplitStringIntoChunks(dataPackage.Substring(8), 14);
            foreach (string data in remainData)
            {
                subPackage.Enqueue(data);
            }

            return subPackage;
        }

        /// <summary>
        /// True when the waited request is the probe, recognised by its first four bytes 03 22 03
        /// FF.
        /// </summary>
        private static bool IsBootVersionDidProbe(Message message)
        {
            return message?.TransmitMessage?.HexStringData != null &&
                   message.TransmitMessage.HexStringData.StartsWith("032203FF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// In a single frame the payload starts at byte 1. In a first frame two length bytes come
        /// first, so the same 62 03 FF check starts at byte 2.
        /// </summary>
        private static bool IsBootVersionDidPositiveSingleFrame(TALRETORMessage message, uint responseId)
        {
            return message != null &&
                   message.id == responseId &&
                   message.data != null &&
                   message.data.Length >= 4 &&
                   message.data[1] == 0x62 &&
                   message.data[2] == 0x03 &&
                   message.data[3] == 0xFF;
        }

        private static bool IsBootVersionDidPositiveFirstFrame(TALRETORMessage message, uint responseId)
        {
            return message != null &&
                   message.id == responseId &&
                   message.data != null &&
                   message.data.Length >= 5 &&
                   message.data[2] == 0x62 &&
                   message.data[3] == 0x03 &&
                   message.data[4] == 0xFF;
        }

        /// <summary>
        /// Sends one frame. ResponseNecessary frames wait for the receive handler's signal, and
        /// ResponseNotNecessary frames do not. The delay is applied only after a successful send
        /// and, where one is needed, a reply.
        /// </summary>
        public void TransmitMessage(Message message, bool fireEvent, int delay, int responseTimeout = RESPONSE_TIMEOUT)
        {
            // Checked before every frame, so a device deselected during a run fails the next
            // transmit.
            if (CanHandler == null || CanHandler.Device == CanDevice.NONE)
            {
                Utils.Utils.logger.Error("Transmit operation unsuccessful. CAN device not available.");
                throw new Exception("Transmit operation is unsuccessful.");
            }

            switch (message.TransmitType)
            {
                case TransmitType.ResponseNecessary:
                    // CurrentMessage and the reply fields are set before sending, so a reply that
                    // arrives before WaitOne starts still finds the right template and leaves the
                    // handle set.
                    CurrentMessage = message;
                    _negativeResponseError = null;
                    _hasNegativeResponse = false;
                    _lastNegativeResponseService = 0;
                    _lastNegativeResponseNrc = 0;
                    responseReceivedWaitHandle.Reset();
                    CanHandler.SendCANMessage(message.TransmitMessage);
                    // Only ResponseNecessary waits for a reply. A timeout, a negative response or a
                    // closed connection ends in an exception that the caller's catch handles.
                    if (responseReceivedWaitHandle.WaitOne(responseTimeout))
                    {
                        if (!string.IsNullOrEmpty(_negativeResponseError))
                        {
                            throw new Exception(_negativeResponseError);
                        }

                        if (fireEvent && OnCANMessageTransmitted != null)
                        {
                            OnCANMessageTransmitted(this, new EventArgs());
                        }

                        if (delay != 0)
                        {
                            Thread.Sleep(delay);
                        }
                    }
                    else
                    {
                        throw new Exception("Transmit operation is unsuccessful.");
                    }
                    break;
                // ResponseNotNecessary is sent without waiting for any reply; only the optional delay
                // paces it.
                case TransmitType.ResponseNotNecessary:
                    CanHandler.SendCANMessage(message.TransmitMessage);
                    if (fireEvent && OnCANMessageTransmitted != null)
                    {
                        OnCANMessageTransmitted(this, new EventArgs());
                    }

                    if (delay != 0)
                    {
                        Thread.Sleep(delay);
                    }
                    break;
            }
        }

        private void canHandler_TalreTorMessageReceived(TALRETORMessage canMsg)
        {
            // binaryData is a string of '0'/'1' characters parsed in base 2. The result is padded
            // to 16 hex digits so HexStringData always shows all 8 data bytes. Example: the bits
            // of 0x0476 become "0000000000000476". The StartsWith checks in HandleTalreTorMessage
            // depend on this fixed width.
            canMsg.HexStringData = Convert.ToUInt64(canMsg.binaryData, 2).ToString("X").PadLeft(16, '0');

            HandleTalreTorMessage(canMsg);
        }

        /// <summary>
        /// Carried across frames: a first frame sets it from the current request, so later
        /// consecutive frames know whether they belong to a seed or a version reply. It returns to
        /// None after frame 0x22 or a probe first frame. A reply that stops early leaves the old
        /// value until the next first frame.
        /// </summary>
        private static RequesType reqType = RequesType.None;
        /// <summary>
        /// Counts accepted version first frames.
        /// </summary>
        private int versionFirstFrameCount = 0;

        /// <summary>
        /// Runs for every received frame and acts only on replies related to CurrentMessage. It
        /// decodes single, first, consecutive and flow-control frames, fills the seed and version
        /// buffers, records negative replies, and releases responseReceivedWaitHandle.
        /// </summary>
        private void HandleTalreTorMessage(TALRETORMessage message)
        {
            if (CurrentMessage == null)
            {
                return;
            }
            MessageType msgType = TransportProtocol.GetMessageType(message);
            switch (msgType)
            {
                case MessageType.Single:
                    // A 03 7F frame from the expected id is always recorded, so
                    // ResolveSecurityKeyProfile can inspect it after the wait fails.
                    if (message.id == CurrentMessage.ResponseMessage.id &&
                        message.data.Length >= 4 &&
                        message.data[0] == 0x03 &&
                        message.data[1] == 0x7F)
                    {
                        byte negativeResponseService = message.data[2];
                        byte negativeResponseNrc = message.data[3];
                        Utils.Utils.logger.Warn($"Negative response received. Service=0x{negativeResponseService:X2}, NRC=0x{negativeResponseNrc:X2}");
                        _hasNegativeResponse = true;
                        _lastNegativeResponseService = negativeResponseService;
                        _lastNegativeResponseNrc = negativeResponseNrc;
                        // NRC 0x78 is recorded but sets no error and does not release the wait, so
                        // TransmitMessage keeps waiting for a later reply within the same timeout.
                        if (negativeResponseNrc != 0x78)
                        {
                            _negativeResponseError = $"Negative response: service=0x{negativeResponseService:X2}, NRC=0x{negativeResponseNrc:X2}";
                            responseReceivedWaitHandle.Set();
                        }
                    }

                    // The following branches accept fixed reply prefixes from the expected id,
                    // whatever the stored template holds. Anything else falls through to
                    // EqualsFlash against the template.
                    if (IsBootVersionDidProbe(CurrentMessage) &&
                        IsBootVersionDidPositiveSingleFrame(message, CurrentMessage.ResponseMessage.id))
                    {
                        responseReceivedWaitHandle.Set();
                    }
                    else if (message.HexStringData.StartsWith("057101030400") &&
                        message.id == CurrentMessage.ResponseMessage.id)
                    {
                        responseReceivedWaitHandle.Set();
                    }
                    else if (message.HexStringData.StartsWith("0476") &&
                        message.id == CurrentMessage.ResponseMessage.id)
                    {
                        responseReceivedWaitHandle.Set();
                    }
                    else if (message.HexStringData.StartsWith("0571010202") &&
                        message.id == CurrentMessage.ResponseMessage.id)
                    {
                        responseReceivedWaitHandle.Set();
                    }
                    else if ((message.HexStringData.StartsWith("025002") ||
                          message.HexStringData.StartsWith("025101")) &&
                          message.id == CurrentMessage.ResponseMessage.id)
                    {
                        responseReceivedWaitHandle.Set();
                    }
                    else if (message.EqualsFlash(CurrentMessage.ResponseMessage))
                    {
                        responseReceivedWaitHandle.Set();
                    }

                    break;

                case MessageType.First:
                    // A multi-frame positive probe reply releases the probe at its first frame.
                    // reqType is cleared, so its consecutive frames are not captured.
                    if (IsBootVersionDidProbe(CurrentMessage) &&
                        IsBootVersionDidPositiveFirstFrame(message, CurrentMessage.ResponseMessage.id))
                    {
                        _bootVersionDidProbeFirstFrameReceived = true;
                        reqType = RequesType.None;
                        responseReceivedWaitHandle.Set();
                        break;
                    }

                    // The request type comes from the request that is waiting, not from the
                    // received frame.
                    reqType = TransportProtocol.GetRequestType(CurrentMessage.TransmitMessage);

                    switch (reqType)
                    {
                        case RequesType.ReadSeed:
                            {
                                // A seed first frame is recognised by comparing its first four
                                // bytes, as bits, with the response template. Its bytes 4–7 become
                                // mcuRawData 0–3.
                                if (message.id == CurrentMessage.ResponseMessage.id && message.binaryData.Substring(0, 32) == CurrentMessage.ResponseMessage.binaryData.Substring(0, 32))
                                {
                                    for (int i = 0; i < 4; i++)
                                        _aesSeedKey.mcuRawData[i] = message.data[i + 4];
                                    responseReceivedWaitHandle.Set();
                                }
                            }
                            break;
                        case RequesType.ReadVersion:
                            {
                                Utils.Utils.logger.Debug($"ReadVersion FF candidate. id=0x{message.id:X8}, expected=0x{CurrentMessage.ResponseMessage.id:X8}, data={BitConverter.ToString(message.data)}");
                                // Accepts only a first frame 10 xx 71 01 03 FF from the expected
                                // id. The buffer is cleared first, and bytes 4–7 fill versionInfo
                                // 0–3.
                                if (message.id == CurrentMessage.ResponseMessage.id &&
                                    message.data.Length >= 6 &&
                                    message.data[0] == 0x10 &&
                                    message.data[2] == 0x71 &&
                                    message.data[3] == 0x01 &&
                                    message.data[4] == 0x03 &&
                                    message.data[5] == 0xFF)
                                {
                                    Array.Clear(versionInfo, 0, versionInfo.Length);
                                    for (int i1 = 0; i1 < 4; i1++)
                                    {
                                        if (message.data.Length > (i1 + 4))
                                        {
                                            versionInfo[i1] = message.data[i1 + 4];
                                        }
                                    }
                                    versionFirstFrameCount++;
                                    Utils.Utils.logger.Debug($"ReadVersion FF accepted. copied={BitConverter.ToString(versionInfo)}");
                                    responseReceivedWaitHandle.Set();
                                }
                                else
                                {
                                    Utils.Utils.logger.Debug("ReadVersion FF ignored due to id/payload mismatch.");
                                }
                            }
                            break;
                    }

                    break;

                case MessageType.Consecutive:
                    switch (reqType)
                    {
                        case RequesType.ReadSeed:
                            {
                                if (message.id != CurrentMessage.ResponseMessage.id)
                                {
                                    Utils.Utils.logger.Debug($"ReadSeed CF ignored due to response id mismatch. id=0x{message.id:X8}, expected=0x{CurrentMessage.ResponseMessage.id:X8}, data={BitConverter.ToString(message.data)}");
                                    break;
                                }

                                // Frame 0x21 supplies seed bytes 4–10 and frame 0x22 bytes 11–15,
                                // completing 16 bytes. Only 0x22 releases the wait, and any other
                                // index is ignored.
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
                                    reqType = RequesType.None;
                                    responseReceivedWaitHandle.Set();
                                }
                            }
                            break;
                        case RequesType.ReadVersion:
                            {
                                if (message.id != CurrentMessage.ResponseMessage.id)
                                {
                                    Utils.Utils.logger.Debug($"ReadVersion CF ignored due to response id mismatch. id=0x{message.id:X8}, expected=0x{CurrentMessage.ResponseMessage.id:X8}, data={BitConverter.ToString(message.data)}");
                                    break;
                                }

                                // Frame 0x21 fills versionInfo 4–10 and 0x22 fills 11–17. The
                                // bounds checks skip bytes beyond a short frame. Only 0x22 signals
                                // both handles.
                                if (message.data[0] == 0x21)
                                {
                                    for (int i = 1; i < 8; i++)
                                    {
                                        if ((i + 3) < versionInfo.Length && i < message.data.Length)
                                        {
                                            versionInfo[i + 3] = message.data[i];
                                        }
                                    }
                                    Utils.Utils.logger.Debug($"ReadVersion CF21 accepted. data={BitConverter.ToString(message.data)}");
                                }
                                else if (message.data[0] == 0x22)
                                {
                                    for (int i = 1; i < 8; i++)
                                    {
                                        if ((i + 10) < versionInfo.Length && i < message.data.Length)
                                        {
                                            versionInfo[i + 10] = message.data[i];
                                        }
                                    }
                                    Utils.Utils.logger.Debug($"ReadVersion CF22 accepted. data={BitConverter.ToString(message.data)}; completed={BitConverter.ToString(versionInfo)}");
                                    reqType = RequesType.None;
                                    responseReceivedWaitHandle.Set();
                                    versionReadCompletedWaitHandle.Set();
                                }
                                else
                                {
                                    Utils.Utils.logger.Debug($"ReadVersion CF ignored due to unexpected frame index. data={BitConverter.ToString(message.data)}");
                                }
                            }
                            break;
                    }
                    break;

                case MessageType.Flow:
                    {
                        // Flow-control frames release the wait when Equals with these two
                        // arguments reports a match against the template, such as 30 00 01 during
                        // transfers.
                        if (message.Equals(CurrentMessage.ResponseMessage, 0x00, 0x03))
                        {
                            responseReceivedWaitHandle.Set();
                        }
                    }
                    break;
            }
        }
    }
}
