/*
 * Opens a PCAN-Basic channel, sends TALRETORMessage frames on it as extended-id CAN frames, and
 * runs a background thread that drains the receive queue and raises OnReceivePCanMessage once for
 * each non-empty batch. The constructor opens the channel before it starts the reader.
 * SendSingleMessage can be called while the reader runs. Uninitialize stops the reader and waits
 * for it before it releases the channel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Peak.Can.Basic;

namespace priveRia.HardwareDriver
{
    /// <summary>
    /// A PCAN-USB channel through PCAN-Basic. The device name is the channel handle in hex ("51"
    /// is 0x51, USB bus 1). Frames go out as 29-bit frames of 8 bytes; a reader thread polls the
    /// receive queue every millisecond.
    /// </summary>
    public class PcanDriver
    {
        public delegate void PCanMessReceiveHandler(object sender, PCanRxEventArgs e);

        /// <summary>
        /// Raised on the reader thread with the frames read in one poll.
        /// </summary>
        public event PCanMessReceiveHandler OnReceivePCanMessage;

        /// <summary>
        /// Each raise gets a new queue that the reader never touches again, so the handler may keep
        /// or drain it.
        /// </summary>
        public class PCanRxEventArgs : EventArgs
        {
            public Queue<TALRETORMessage> TalreTorMessQueue { get; private set; }

            public PCanRxEventArgs(Queue<TALRETORMessage> queue)
            {
                TalreTorMessQueue = queue;
            }
        }

        private readonly ushort _handle;
        private readonly Thread _readThread;
        /// <summary>
        /// Volatile, so the reader thread sees the false written by Uninitialize without a cached
        /// copy.
        /// </summary>
        private volatile bool _isRunning = true;

        public PcanDriver(string pcanDeviceName, string baudrate)
        {
            // A name that is not hex throws FormatException, and one above FFFF throws
            // OverflowException, both before PCAN is called.
            _handle = Convert.ToUInt16(pcanDeviceName, 16);
            TPCANStatus status = PCANBasic.Initialize(_handle, GetPcanBaudrate(baudrate));
            if (status != TPCANStatus.PCAN_ERROR_OK)
            {
                throw new Exception($"PCAN channel {pcanDeviceName} could not be initialized: {status}");
            }

            Utils.Utils.logger.Info($"PCAN channel {pcanDeviceName} opened at {baudrate}.");
            // The reader starts only after Initialize succeeded, so it never polls an unopened
            // channel; as a background thread it does not keep the process alive.
            _readThread = new Thread(ReadWorker) { IsBackground = true };
            _readThread.Start();
        }

        public void SendSingleMessage(TALRETORMessage message)
        {
            // The data array is cloned, so later changes to message.data do not alter the frame
            // handed to Write.
            var pcanMessage = new TPCANMsg
            {
                ID = message.id,
                MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED,
                LEN = (byte)message.dlc,
                DATA = (byte[])message.data.Clone()
            };
            // A failed write is only logged as a warning; the caller gets no error.
            TPCANStatus status = PCANBasic.Write(_handle, ref pcanMessage);
            if (status != TPCANStatus.PCAN_ERROR_OK)
            {
                Utils.Utils.logger.Warn($"PCAN write failed: {status}");
            }
        }

        public void Uninitialize(string pcanDeviceName)
        {
            _isRunning = false;
            // Joining before PCANBasic.Uninitialize lets the reader's last Read finish before the
            // channel is released.
            _readThread.Join();
            PCANBasic.Uninitialize(Convert.ToUInt16(pcanDeviceName, 16));
        }

        private static TPCANBaudrate GetPcanBaudrate(string baudrate)
        {
            switch (baudrate)
            {
                case "50K":
                    return TPCANBaudrate.PCAN_BAUD_50K;
                case "125K":
                    return TPCANBaudrate.PCAN_BAUD_125K;
                case "250K":
                    return TPCANBaudrate.PCAN_BAUD_250K;
                case "1M":
                    return TPCANBaudrate.PCAN_BAUD_1M;
                // Any text not listed, "500K" included (e.g. "100K"), gives 500 kbit/s.
                default:
                    return TPCANBaudrate.PCAN_BAUD_500K;
            }
        }

        /// <summary>
        /// Reads until the queue is empty, hands the frames on, then waits a millisecond.
        /// </summary>
        private void ReadWorker()
        {
            while (_isRunning)
            {
                var queue = new Queue<TALRETORMessage>();
                // Any status other than OK, whether an empty queue or an error, ends this drain.
                while (PCANBasic.Read(_handle, out TPCANMsg pcanMessage, out TPCANTimestamp timestamp) == TPCANStatus.PCAN_ERROR_OK)
                {
                    var message = new TALRETORMessage { id = pcanMessage.ID };
                    // LEN is capped at 8, so a longer length cannot overrun message.data.
                    Array.Copy(pcanMessage.DATA, message.data, Math.Min((int)pcanMessage.LEN, 8));
                    queue.Enqueue(message);
                }

                if (queue.Count > 0)
                {
                    OnReceivePCanMessage?.Invoke(this, new PCanRxEventArgs(queue));
                }
                Thread.Sleep(1);
            }
        }
    }
}
