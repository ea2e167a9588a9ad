/*
 * Opens the first channel of a Vector adapter through the XL Driver Library, sends TALRETORMessage
 * frames on it with the extended-id flag set, and runs a background thread that drains received
 * CAN frames and raises OnReceiveVectorMessage once for each non-empty batch. The constructor's
 * four setup calls run in order: driver, port, bitrate, activation. The reader starts only after
 * all of them succeed. Uninitialize stops and joins the reader before it deactivates the channel
 * and closes the port and driver.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using priveRia.Utils;
using vxlapi_NET;

namespace priveRia.HardwareDriver
{
    /// <summary>
    /// The first CAN channel of a Vector adapter through the XL Driver Library, opened under the
    /// application name. Frames go out as 29-bit frames of 8 bytes; a reader thread polls the
    /// receive queue every millisecond.
    /// </summary>
    public class VectorDriver
    {
        /// <summary>
        /// Bit 0 selects the first channel. The same mask is used for the port, for the bitrate and
        /// for every transmit.
        /// </summary>
        private const ulong AccessMask = 1;

        public delegate void VectorMessReceiveHandler(object sender, VectorRxEventArgs e);

        /// <summary>
        /// Raised on the reader thread with the frames read in one poll.
        /// </summary>
        public event VectorMessReceiveHandler OnReceiveVectorMessage;

        public class VectorRxEventArgs : EventArgs
        {
            public Queue<TALRETORMessage> TalreTorMessQueue { get; private set; }

            public VectorRxEventArgs(Queue<TALRETORMessage> queue)
            {
                TalreTorMessQueue = queue;
            }
        }

        private readonly XLDriver _xlDriver = new XLDriver();
        /// <summary>
        /// Holds -1 until XL_OpenPort writes the real handle through its ref argument.
        /// </summary>
        private readonly int _portHandle = -1;
        private readonly Thread _readThread;
        private volatile bool _isRunning = true;

        public VectorDriver(string appName, string baudrate)
        {
            // Asks for the same channel as AccessMask; XL_OpenPort receives it by ref.
            ulong permissionMask = AccessMask;
            Check(_xlDriver.XL_OpenDriver(), "XL_OpenDriver");
            // Opens the port with a receive queue of 1024 events for the CAN bus type.
            Check(_xlDriver.XL_OpenPort(ref _portHandle, appName, AccessMask, ref permissionMask, 1024, XLDefine.XL_InterfaceVersion.XL_INTERFACE_VERSION, XLDefine.XL_BusTypes.XL_BUS_TYPE_CAN), "XL_OpenPort");
            // Any failing step throws through Check with its call name, so the reader thread is
            // never started on a channel that was not fully set up.
            Check(_xlDriver.XL_CanSetChannelBitrate(_portHandle, AccessMask, CanUtils.GetBitrate(baudrate)), "XL_CanSetChannelBitrate");
            Check(_xlDriver.XL_ActivateChannel(_portHandle, AccessMask, XLDefine.XL_BusTypes.XL_BUS_TYPE_CAN, XLDefine.XL_AC_Flags.XL_ACTIVATE_NONE), "XL_ActivateChannel");
            Utils.Utils.logger.Info($"Vector channel opened for {appName} at {baudrate}.");
            _readThread = new Thread(ReadWorker) { IsBackground = true };
            _readThread.Start();
        }

        public void SendSingleMessage(TALRETORMessage message)
        {
            var events = new XLClass.xl_event_collection(1);
            events.xlEvent[0].tag = XLDefine.XL_EventTags.XL_TRANSMIT_MSG;
            // Setting XL_CAN_EXT_MSG_ID marks the id as 29-bit; ReadWorker takes the same flag off
            // received ids.
            events.xlEvent[0].tagData.can_Msg.id = message.id | XLDefine.XL_CAN_EXT_MSG_ID;
            events.xlEvent[0].tagData.can_Msg.dlc = message.dlc;
            // All 8 bytes are copied whatever the dlc, so message.data must hold at least 8 bytes.
            Array.Copy(message.data, events.xlEvent[0].tagData.can_Msg.data, 8);
            // A failed transmit is only logged; the caller gets no error.
            XLDefine.XL_Status status = _xlDriver.XL_CanTransmit(_portHandle, AccessMask, events);
            if (status != XLDefine.XL_Status.XL_SUCCESS)
            {
                Utils.Utils.logger.Warn($"Vector transmit failed: {status}");
            }
        }

        public void Uninitialize()
        {
            _isRunning = false;
            // Joining first means no XL_Receive is still running when the channel is deactivated
            // and the port closed.
            _readThread.Join();
            _xlDriver.XL_DeactivateChannel(_portHandle, AccessMask);
            _xlDriver.XL_ClosePort(_portHandle);
            _xlDriver.XL_CloseDriver();
        }

        private static void Check(XLDefine.XL_Status status, string call)
        {
            if (status != XLDefine.XL_Status.XL_SUCCESS)
            {
                throw new Exception($"Vector {call} failed: {status}");
            }
        }

        /// <summary>
        /// Only received CAN frames are handed on; the extended-id flag is taken off the id.
        /// </summary>
        private void ReadWorker()
        {
            while (_isRunning)
            {
                var queue = new Queue<TALRETORMessage>();
                // One event is reused, and each successful XL_Receive overwrites it.
                var xlEvent = new XLClass.xl_event();
                // The first status other than success, an empty queue included, ends this drain.
                while (_xlDriver.XL_Receive(_portHandle, ref xlEvent) == XLDefine.XL_Status.XL_SUCCESS)
                {
                    // Every event tag other than XL_RECEIVE_MSG is dropped.
                    if (xlEvent.tag != XLDefine.XL_EventTags.XL_RECEIVE_MSG)
                        continue;
                    var message = new TALRETORMessage { id = xlEvent.tagData.can_Msg.id & ~XLDefine.XL_CAN_EXT_MSG_ID };
                    // The dlc is capped at 8 bytes.
                    Array.Copy(xlEvent.tagData.can_Msg.data, message.data, Math.Min((int)xlEvent.tagData.can_Msg.dlc, 8));
                    queue.Enqueue(message);
                }

                if (queue.Count > 0)
                {
                    OnReceiveVectorMessage?.Invoke(this, new VectorRxEventArgs(queue));
                }
                // Sleeps 1 ms between drains so the loop does not spin.
                Thread.Sleep(1);
            }
        }
    }
}
