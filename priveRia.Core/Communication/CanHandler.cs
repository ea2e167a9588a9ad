/*
 * Hides four CAN interface drivers behind one switch on Device: StartConnection builds the
 * selected driver from ComportName, PcanDeviceName, Baudrate or AppName, SendCANMessage forwards
 * frames to it, and StopConnection tears it down. Every driver's receive event feeds its queue of
 * frames into one decoder that fills the binary ID, binary data and hex data strings of each frame
 * before raising OnTalretorMessageReady. Connection settings must be set before StartConnection
 * because the drivers read them only when constructed, and Device should change only while
 * stopped.
 */
using CanMessage = priveRia.HardwareDriver.TALRETORMessage;
using System;
using priveRia.Utils;
using priveRia.HardwareDriver;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace priveRia.Communication
{
    /// <summary>
    /// Routes sends and receives through the one driver that Device selects. Every received frame
    /// is decoded and then raised through OnTalretorMessageReady.
    /// </summary>
    public class CanHandler : IDisposable
    {
        /// <summary>
        /// The connection methods create or clear only the field that matches the current Device.
        /// </summary>
        private talreTorConverterDriver talreTorConverterDriver = null;
        private talreTorConverterStringDriver talreTorConverterStringDriver = null;
        private PcanDriver pCanDriver = null;
        private VectorDriver vectorDriver = null;
        /// <summary>
        /// Defaults to NONE, but the constructor overwrites it with its argument.
        /// </summary>
        public CanDevice Device { set; get; } = CanDevice.NONE;
        public CanIDType IDType { set; get; } = CanIDType.TYPE_29BIT;
        public string ComportName { get; set; }
        public string PcanDeviceName { get; set; }
        public string Baudrate { get; set; } = "500K";
        public string AppName { get; } = "PRIVERIA";
		public delegate void CanMessageReceivedHandler(TALRETORMessage canMsg);
        public event CanMessageReceivedHandler OnTalretorMessageReady;
        public CanHandler(CanDevice canDevice)
        {
            Reinitialize(canDevice);
        }

        /// <summary>
        /// Only changes the selection; call StopConnection first, because StopConnection closes
        /// only the driver matching the current Device and would miss one opened under the old
        /// value.
        /// </summary>
        public void Reinitialize(CanDevice canDevice)
        {
            Device = canDevice;
        }

        /// <summary>
        /// Setting NONE turns StartConnection, StopConnection and SendCANMessage into no-ops.
        /// </summary>
        public void Uninitialize()
        {
            Device = CanDevice.NONE;
        }

        /// <summary>
        /// Closes a connection still open for the selected device, then creates a fresh driver and
        /// subscribes to its receive event. With NONE nothing opens and sends are dropped.
        /// </summary>
        public void StartConnection()
        {
            StopConnection();
            switch (Device)
            {
                case CanDevice.TALRETOR:
                    talreTorConverterDriver = new talreTorConverterDriver(ComportName, Baudrate);
                    talreTorConverterDriver.OnReceiveTalreTorMessage += new talreTorConverterDriver.TalreTorMessReceiveHandler(TalretorMessage_Received);
                    break;
                case CanDevice.TALRETOR_STR:
                    talreTorConverterStringDriver = new talreTorConverterStringDriver(ComportName, Baudrate);
                    talreTorConverterStringDriver.OnReceiveTalreTorMessage += new talreTorConverterStringDriver.TalreTorMessReceiveHandler(TalretorStringMessage_Received);
                    break;

                case CanDevice.PCAN:
                    pCanDriver = new PcanDriver(PcanDeviceName, Baudrate);
                    pCanDriver.OnReceivePCanMessage += new PcanDriver.PCanMessReceiveHandler(PCanMessage_Received);
                    break;
                case CanDevice.VECTOR:
                    vectorDriver = new VectorDriver(AppName, Baudrate);
                    vectorDriver.OnReceiveVectorMessage += new VectorDriver.VectorMessReceiveHandler(VectorMessage_Received);
                    break;
                case CanDevice.NONE:
                // Nothing.
                default:
                    break;
            }
        }

        public void StopConnection()
        {
            switch (Device)
            {
                case CanDevice.TALRETOR:
                    if (talreTorConverterDriver != null)
                    {
                        talreTorConverterDriver.Uninitialize();
                        // Unsubscribing with a new delegate instance works because delegates
                        // compare equal when they point to the same method on the same target.
                        talreTorConverterDriver.OnReceiveTalreTorMessage -= new talreTorConverterDriver.TalreTorMessReceiveHandler(TalretorMessage_Received);
                        talreTorConverterDriver = null;
                    }
                    break;
                case CanDevice.TALRETOR_STR:
                    if (talreTorConverterStringDriver != null)
                    {
                        talreTorConverterStringDriver.Uninitialize();
                        talreTorConverterStringDriver.OnReceiveTalreTorMessage -= new talreTorConverterStringDriver.TalreTorMessReceiveHandler(TalretorStringMessage_Received);
                        talreTorConverterStringDriver = null;
                    }
                    break;
                case CanDevice.PCAN:
                    if (pCanDriver != null)
                    {
                        // The PCAN driver takes the device name again on uninitialize, so
                        // PcanDeviceName should not change while connected.
                        pCanDriver.Uninitialize(PcanDeviceName);
                        pCanDriver.OnReceivePCanMessage -= new PcanDriver.PCanMessReceiveHandler(PCanMessage_Received);
                        pCanDriver = null;
                    }
                    break;
                case CanDevice.VECTOR:
                    if (vectorDriver != null)
                    {
                        vectorDriver.Uninitialize();
                        vectorDriver.OnReceiveVectorMessage -= new VectorDriver.VectorMessReceiveHandler(VectorMessage_Received);
                        vectorDriver = null;
                    }
                    break;
                case CanDevice.NONE:
                // Nothing.
                default:
                    break;
            }
        }

        /// <summary>
        /// Drops the frame without error when Device is NONE or the selected driver has not been
        /// started.
        /// </summary>
        public void SendCANMessage(CanMessage message)
        {
            switch (Device)
            {
                case CanDevice.TALRETOR:
                    if (talreTorConverterDriver != null)
                    {
                        talreTorConverterDriver.SendSingleMessage(message);
                    }
                    break;
                case CanDevice.TALRETOR_STR:
                    if (talreTorConverterStringDriver != null)
                    {
                        talreTorConverterStringDriver.SendSingleMessage(message);
                    }
                    break;

                case CanDevice.PCAN:
                    if (pCanDriver != null)
                    {
                        pCanDriver.SendSingleMessage(message);
                    }
                    break;
                case CanDevice.VECTOR:
                    if (vectorDriver != null)
                    {
                        vectorDriver.SendSingleMessage(message);
                    }
                    break;
                case CanDevice.NONE:
                // Nothing.
                default:
                    break;
            }
        }

        private void TalretorMessage_Received(object sender, talreTorConverterDriver.TalreTorRxEventArgs e)
        {
            ProcessTalreTorMessageQueue(e.TalreTorMessQueue);
        }

        private void TalretorStringMessage_Received(object sender, talreTorConverterStringDriver.TalreTorRxEventArgs e)
        {
            ProcessTalreTorMessageQueue(e.TalreTorConcurrentMessQueue);
        }

        private void PCanMessage_Received(object sender, PcanDriver.PCanRxEventArgs e)
        {
            ProcessTalreTorMessageQueue(e.TalreTorMessQueue);
        }

        private void VectorMessage_Received(object sender, VectorDriver.VectorRxEventArgs e)
        {
            ProcessTalreTorMessageQueue(e.TalreTorMessQueue);
        }

        /// <summary>
        /// The do-while dequeues before testing Count, so it relies on each receive event carrying
        /// at least one frame; Dequeue on an empty Queue throws InvalidOperationException.
        /// </summary>
        private void ProcessTalreTorMessageQueue(Queue<TALRETORMessage> queue)
        {
            do
            {
                ProcessTalreTorMessage(queue.Dequeue());
            }
            while (queue.Count > 0);
        }

        /// <summary>
        /// Loops until Count reads zero, so frames the driver enqueues while this runs are decoded
        /// in the same call.
        /// </summary>
        protected void ProcessTalreTorMessageQueue(ConcurrentQueue<TALRETORMessage> queue)
        {
            do
            {
                queue.TryDequeue(out TALRETORMessage message);
                ProcessTalreTorMessage(message);
            }
            while (queue.Count > 0);
        }

        private void ProcessTalreTorMessage(TALRETORMessage message)
        {
            // Fills the derived fields in place before raising the event, so subscribers can read
            // binaryID, binaryData and HexStringData directly.
            message.binaryID = CanUtils.GetBinaryStringOfMessageID(message.id);
            message.binaryData = CanUtils.GetBinaryStringOfMessage(message);
            // Parses binaryData as base 2 and pads the uppercase hex to 16 digits: a 64-bit string
            // beginning 00000010 00111110 followed by zeros gives 0x023E000000000000, printed as
            // 23E000000000000 and padded to 023E000000000000. More than 64 digits makes
            // Convert.ToUInt64 throw.
            message.HexStringData = Convert.ToUInt64(message.binaryData, 2).ToString("X").PadLeft(16, '0');
            OnTalretorMessageReady?.Invoke(message);
        }

        public void Dispose()
        {
            // StopConnection must run before Uninitialize, which sets Device to NONE and would
            // turn StopConnection into a no-op.
            StopConnection();
            Uninitialize();
        }
    }
}
