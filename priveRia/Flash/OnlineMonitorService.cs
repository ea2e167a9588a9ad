/*
 * Checks which MUX devices answer on the CAN bus: it sends a TesterPresent request to each device
 * in turn, records reply IDs that match a device's ResponseId while a collection flag is set, then
 * on the UI thread marks each device Online or Offline, sets IsCheckedForFlash to match and raises
 * CheckCompleted with the online count. The reply set is shared between the CAN receive path and
 * the dispatcher callback and is guarded by one lock. SubscribeToCanMessages must be called before
 * RunOneShotCheck, or no reply is recorded and every device ends up Offline.
 */
using priveRia.Communication;
using priveRia.Model;
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.Windows;

namespace priveRia.Flash
{
    /// <summary>
    /// Provides one-shot online check functionality for MUX Map devices.
    /// Sends a TesterPresent frame to each device ECU and determines if it's online,
    /// and sets IsCheckedForFlash accordingly.
    /// </summary>
    public class OnlineMonitorService
    {
        /// <summary>Time in milliseconds to collect responses after sending a round of TesterPresent requests.</summary>
        private const int CollectionWindowMs = 2000;

        private readonly CanHandler _canHandler;
        private readonly ViewModel _viewModel;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// True from just before the first send until the collection wait ends; replies outside
        /// that span are ignored.
        /// </summary>
        private bool _isCollecting;
        private readonly HashSet<uint> _responseIdsInThisRound = new HashSet<uint>();
        private readonly object _responseLock = new object();

        public event Action<int> CheckCompleted;

        public OnlineMonitorService(CanHandler canHandler, ViewModel viewModel)
        {
            _canHandler = canHandler ?? throw new ArgumentNullException(nameof(canHandler));
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            // Captured at construction, so the service must be created while a WPF Application
            // exists; results are posted through it later.
            _dispatcher = System.Windows.Application.Current?.Dispatcher
                ?? throw new InvalidOperationException("No application dispatcher.");
        }

        /// <summary>
        /// Sends TesterPresent to every MUX device ECU once, collects responses, and sets IsCheckedForFlash.
        /// </summary>
        public void RunOneShotCheck()
        {
            RunOneShotCheck(System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Same as RunOneShotCheck() but supports cooperative cancellation.
        /// </summary>
        public void RunOneShotCheck(System.Threading.CancellationToken cancellationToken)
        {
            // Returns without raising CheckCompleted when the device list is null or no CAN device
            // is selected.
            if (_viewModel?.MuxDevices == null)
                return;

            if (_canHandler.Device == CanDevice.NONE)
                return;

            cancellationToken.ThrowIfCancellationRequested();

            lock (_responseLock)
            {
                // Cleared before collecting starts, so IDs from an earlier round cannot mark a
                // device online.
                _responseIdsInThisRound.Clear();
            }

            _isCollecting = true;

            try
            {
                foreach (var device in _viewModel.MuxDevices)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Devices at address 16 are never pinged and get no 20 ms pause.
                    if (IsReservedDevice(device))
                        continue;

                    try
                    {
                        var message = FlashProtocol.GetTesterPresent(device.RequestId, device.ResponseId);
                        _canHandler.SendCANMessage(message.TransmitMessage);
                    }
                    catch (Exception ex)
                    {
                        // A failed send is logged and the round continues; that device just gets
                        // no reply and ends Offline.
                        Utils.Utils.logger.Debug(ex, $"OnlineMonitorService: Send TesterPresent failed for address {device.Address}.");
                    }

                    // Blocking time is about 20 ms per pinged device plus the 2000 ms window: five
                    // devices keep the caller waiting roughly 2100 ms.
                    WaitOrCancel(20, cancellationToken);
                }

                WaitOrCancel(CollectionWindowMs, cancellationToken);
            }
            finally
            {
                // Cleared in finally, so a cancellation or error still stops replies from being
                // recorded.
                _isCollecting = false;
            }

            // Lets a cancellation that arrives after the last wait still skip the UI update.
            cancellationToken.ThrowIfCancellationRequested();

            // Update ViewModel on UI thread: IsCheckedForFlash = true if at least one response from that ECU
            _dispatcher.BeginInvoke(new Action(() =>
            {
                if (_viewModel?.MuxDevices == null)
                    return;
                int onlineCount = 0;
                foreach (var device in _viewModel.MuxDevices)
                {
                    if (IsReservedDevice(device))
                    {
                        device.ConnectionStatus = "Unknown";
                        continue;
                    }

                    lock (_responseLock)
                    {
                        // One reply from the ResponseId is enough; IsCheckedForFlash is
                        // overwritten either way.
                        if (_responseIdsInThisRound.Contains(device.ResponseId))
                        {
                            device.ConnectionStatus = "Online";
                            device.IsCheckedForFlash = true;
                            onlineCount++;
                        }
                        else
                        {
                            device.ConnectionStatus = "Offline";
                            device.IsCheckedForFlash = false;
                        }
                    }
                }
                CheckCompleted?.Invoke(onlineCount);
            }));
        }

        private static void WaitOrCancel(int timeoutMs, System.Threading.CancellationToken cancellationToken)
        {
            // Guards non-positive values, since WaitOne with -1 would wait forever and other
            // negative values throw.
            if (timeoutMs <= 0)
                return;

            // WaitOne returns true only when the token is signalled, so cancellation cuts the wait
            // short; with CancellationToken.None the call simply sleeps for the timeout.
            if (cancellationToken.WaitHandle.WaitOne(timeoutMs))
                throw new OperationCanceledException(cancellationToken);
        }

        /// <summary>Subscribe to CANHandler messages to collect responses. Call once when service is ready.</summary>
        public void SubscribeToCanMessages()
        {
            _canHandler.OnTalretorMessageReady += CanHandler_OnTalretorMessageReady;
        }

        /// <summary>Unsubscribe from CANHandler messages. Call when done with RunOneShotCheck.</summary>
        public void UnsubscribeFromCanMessages()
        {
            _canHandler.OnTalretorMessageReady -= CanHandler_OnTalretorMessageReady;
        }

        private void CanHandler_OnTalretorMessageReady(HardwareDriver.TALRETORMessage canMsg)
        {
            if (canMsg == null) return;
            var whoDevice = FindDeviceByResponseId(canMsg.id);
            // A reply whose ID matches no device is dropped even while collecting.
            if (whoDevice != null && _isCollecting)
            {
                lock (_responseLock)
                {
                    _responseIdsInThisRound.Add(canMsg.id);
                }
            }
        }

        private MuxDevice FindDeviceByResponseId(uint responseId)
        {
            if (_viewModel?.MuxDevices == null) return null;
            foreach (var dev in _viewModel.MuxDevices)
                if (dev.ResponseId == responseId) return dev;
            return null;
        }

        private static bool IsReservedDevice(MuxDevice device)
        {
            return device != null && device.Address == 16;
        }
    }
}
