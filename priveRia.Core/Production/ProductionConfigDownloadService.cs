/*
 * Writes a production config to a batch of CAN devices over UDS and reports progress for each
 * device. Execute checks the input, packs the CAN3 settings into one byte, opens the CAN
 * connection once for the whole batch and hands each device to ProcessDevice in list order.
 * ProcessDevice runs programming session, communication control, diagnostic session, security
 * unlock and boot version read. It then compares the boot version with the config before writing
 * the CAN3 byte. The first failing step ends work on that device and the batch moves on. Each
 * outcome sets the device's FlashingStatus, adds to a counter on the shared batch result and
 * raises ProgressUpdated.
 */
namespace priveRia.Production
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using priveRia.Communication;
    using priveRia.Flash;
    using priveRia.Model;
    using priveRia.Utils;

    public class ProductionConfigDownloadService
    {
        private readonly CanHandler _canHandler;

        /// <summary>
        /// Raised synchronously from Publish on the thread running Execute; address 0 carries the
        /// batch-level message sent when no device is selected.
        /// </summary>
        public event EventHandler<ProductionConfigProgressEventArgs> ProgressUpdated;

        public ProductionConfigDownloadService(CanHandler canHandler)
        {
            _canHandler = canHandler ?? throw new ArgumentNullException(nameof(canHandler));
        }

        /// <summary>
        /// Returns success and failure counts. A null config throws. Out-of-range CAN3 values throw
        /// ProductionConfigException before any connection opens. A null or empty device list
        /// publishes one negative message and returns zero counts without connecting.
        /// </summary>
        public ProductionConfigBatchResult Execute(ProductionConfig config, IEnumerable<MuxDevice> selectedDevices)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // Copied to a list so the sequence is enumerated only once, though it is counted,
            // logged and looped over.
            var devices = selectedDevices != null ? selectedDevices.ToList() : new List<MuxDevice>();
            var batchResult = new ProductionConfigBatchResult();
            if (devices.Count == 0)
            {
                Publish(0, "CONFIG YUKLENECEK ADRES SECILMEMISTIR", DiagnosticMessageState.Negative);
                return batchResult;
            }

            var can3ConfigByte = ProductionConfigPayload.BuildCan3ConfigByte(config.Can3_120R, config.Can3_Baudrate);
            var batchTimer = Stopwatch.StartNew();
            Utils.logger.Info($"Production config batch started. DeviceCount={devices.Count}, Addresses={FormatAddresses(devices)}, Config={FormatConfigForLog(config)}, Can3ConfigByte=0x{can3ConfigByte:X2}");
            // The finally block sits inside the using, so StopConnection runs before the UdsClient
            // is disposed.
            using (var udsClient = new UdsClient(_canHandler))
            {
                _canHandler.StartConnection();
                try
                {
                    foreach (var device in devices)
                    {
                        ProcessDevice(config, can3ConfigByte, device, udsClient, batchResult, batchTimer);
                    }
                }
                finally
                {
                    // Runs even if a device step throws; the exception then leaves Execute, later
                    // devices are skipped and no result is returned.
                    _canHandler.StopConnection();
                }
            }

            Utils.logger.Info($"Production config batch finished. Success={batchResult.SuccessCount}, Failed={batchResult.FailedCount}, Elapsed={batchTimer.Elapsed}");
            return batchResult;
        }

        private void ProcessDevice(ProductionConfig config, byte can3ConfigByte, MuxDevice device, UdsClient udsClient, ProductionConfigBatchResult batchResult, Stopwatch timer)
        {
            var address = device.Address;
            // Orange marks a device in progress; each return below sets Red or Green first.
            device.FlashingStatus = "Orange";
            Utils.logger.Info($"Production config device started. Address={address}, RequestId=0x{device.RequestId:X8}, ResponseId=0x{device.ResponseId:X8}");
            Publish(address, $"ADRES {address}: KONFIGURASYON BASLATILDI", DiagnosticMessageState.Neutral);

            // Checked here instead of through RunRequiredStep so a timeout, where the device never
            // answered, gets its own message apart from other failures.
            var initStep = udsClient.SendAndWait(FlashProtocol.GetProgrammingSession(device.RequestId, device.ResponseId), 100, 2000);
            if (!initStep.IsSuccess)
            {
                device.FlashingStatus = "Red";
                batchResult.FailedCount++;
                Utils.logger.Warn($"Production config step failed. Address={address}, Step=ProgrammingSession, {FormatStepResult(initStep)}");
                var message = initStep.Status == UdsStepStatus.Timeout
                    ? $"ADRES {address}: CAN HATTINDA BULUNMAMAKTADIR"
                    : $"ADRES {address}: KONFIGURASYONU ALAMAMISTIR TEKRAR DENEYIN";
                Publish(address, message, DiagnosticMessageState.Negative);
                return;
            }

            // Each request is sent while its argument is evaluated, before RunRequiredStep
            // inspects the result; a false return stops this device, so later requests are never
            // sent.
            if (!RunRequiredStep(address, device, "CommunicationControl", udsClient.SendAndWait(FlashProtocol.GetCommunicationControl(device.RequestId, device.ResponseId), 100, 2000), batchResult)) return;
            if (!RunRequiredStep(address, device, "DiagnosticSessionControl", udsClient.SendAndWait(FlashProtocol.GetDiagnosticSessionControl(device.RequestId, device.ResponseId), 100, 2000), batchResult)) return;
            if (!RunRequiredStep(address, device, "SecurityAccess", udsClient.UnlockSecurity(device.RequestId, device.ResponseId), batchResult)) return;

            // The out value is used only after this step succeeds.
            var bootVersionStep = udsClient.ReadBootVersion(device.RequestId, device.ResponseId, out var actualBootVersion);
            if (!RunRequiredStep(address, device, "ReadBootVersion", bootVersionStep, batchResult)) return;

            Utils.logger.Info($"Production config boot version read. Address={address}, Expected={config.BootVersion}, Actual={actualBootVersion}");
            // For example, config 1.2.3 against a device reporting 1.2.3 passes and against 1.2.4
            // fails; a mismatch publishes a boot-version message instead of the generic retry one.
            if (!EqualsBootVersion(actualBootVersion, config.BootVersion))
            {
                device.FlashingStatus = "Red";
                batchResult.FailedCount++;
                Utils.logger.Warn($"Production config boot version mismatch. Address={address}, Expected={config.BootVersion}, Actual={actualBootVersion}");
                Publish(address, $"ADRES {address}: BOOT VERSIYONU HATALIDIR TEKRAR YUKLEME YAPIN", DiagnosticMessageState.Negative);
                return;
            }

            // Reached only after every earlier step and the version match succeed, so a device
            // with the wrong boot version never receives the byte.
            var writeConfigStep = udsClient.WriteCan3Config(device.RequestId, device.ResponseId, can3ConfigByte);
            if (!RunRequiredStep(address, device, "WriteCan3Config", writeConfigStep, batchResult)) return;

            device.FlashingStatus = "Green";
            batchResult.SuccessCount++;
            Publish(address, $"ADRES {address}: KONFIGURASYON YUKLEME ISLEMI BASARILI", DiagnosticMessageState.Positive);
            Utils.logger.Info($"Production config device completed. Address={address}, Can3ConfigByte=0x{can3ConfigByte:X2}, Elapsed={timer.Elapsed}");
        }

        /// <summary>
        /// Treats a null result as failure. On failure it marks the device Red, counts it, logs the
        /// formatted result and publishes the generic retry message.
        /// </summary>
        private bool RunRequiredStep(int address, MuxDevice device, string stepName, UdsStepResult stepResult, ProductionConfigBatchResult batchResult)
        {
            if (stepResult != null && stepResult.IsSuccess)
            {
                Utils.logger.Debug($"Production config step succeeded. Address={address}, Step={stepName}");
                return true;
            }

            device.FlashingStatus = "Red";
            batchResult.FailedCount++;
            Utils.logger.Warn($"Production config step failed. Address={address}, Step={stepName}, {FormatStepResult(stepResult)}");
            Publish(address, $"ADRES {address}: KONFIGURASYONU ALAMAMISTIR TEKRAR DENEYIN", DiagnosticMessageState.Negative);
            return false;
        }

        private static bool EqualsBootVersion(System.Version actual, System.Version expected)
        {
            if (actual == null || expected == null) return false;
            return actual.Major == expected.Major &&
                   actual.Minor == expected.Minor &&
                   actual.Build == expected.Build;
        }

        private void Publish(int address, string message, DiagnosticMessageState state)
        {
            ProgressUpdated?.Invoke(this, new ProductionConfigProgressEventArgs(address, message, state));
        }

        private static string FormatConfigForLog(ProductionConfig config)
        {
            if (config == null) return "Config=null";
            return $"CustomerName='{config.CustomerName}', CfgVersion='{config.CfgVersion}', BootVersion='{config.BootVersion}', Can3_Baudrate={config.Can3_Baudrate}, Can3_120R={config.Can3_120R}";
        }

        /// <summary>
        /// For example, devices at addresses 3, 5 and 7 give "3,5,7".
        /// </summary>
        private static string FormatAddresses(IEnumerable<MuxDevice> devices)
        {
            return string.Join(",", devices.Select(device => device.Address));
        }

        /// <summary>
        /// A missing service ID or NRC prints as "-", and a present one as two hex digits, e.g.
        /// "Service=0x27, NRC=-".
        /// </summary>
        private static string FormatStepResult(UdsStepResult result)
        {
            if (result == null) return "Result=null";
            var serviceText = result.ServiceId.HasValue ? $"0x{result.ServiceId.Value:X2}" : "-";
            var nrcText = result.NegativeResponseCode.HasValue ? $"0x{result.NegativeResponseCode.Value:X2}" : "-";
            return $"Status={result.Status}, Service={serviceText}, NRC={nrcText}";
        }
    }
}
