/*
 * Drives the binary talreTor V1 serial converter. It sends the CAN bitrate command on open, writes
 * each TALRETORMessage as one 14-byte frame, and runs a reader thread that collects serial bytes,
 * cuts complete frames out of them and raises OnReceiveTalreTorMessage for each batch. Incomplete
 * bytes are kept in a buffer that persists across reads, so a frame split over two reads is still
 * decoded. Uninitialize stops and joins the reader before it closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using priveRia.Utils;

namespace priveRia.HardwareDriver
{
    /// <summary>
    /// talreTor V1: the serial converter with binary frames, at 115200 baud. On open it is sent
    /// 0x55 and the CAN bitrate in kbit/s (2 bytes, big-endian). A CAN frame, both ways, is 0xAA,
    /// the 29-bit id (4 bytes, big-endian), the dlc and 8 data bytes.
    /// </summary>
    public class talreTorConverterDriver
    {
        private const byte FrameStart = 0xAA;
        private const byte BitrateCommand = 0x55;
        /// <summary>
        /// 1 start byte, 4 id bytes, 1 dlc byte and 8 data bytes.
        /// </summary>
        private const int FrameLength = 14;

        public delegate void TalreTorMessReceiveHandler(object sender, TalreTorRxEventArgs e);

        /// <summary>
        /// Raised on the reader thread with the frames of one read.
        /// </summary>
        public event TalreTorMessReceiveHandler OnReceiveTalreTorMessage;

        public class TalreTorRxEventArgs : EventArgs
        {
            public Queue<TALRETORMessage> TalreTorMessQueue { get; private set; }

            public TalreTorRxEventArgs(Queue<TALRETORMessage> queue)
            {
                TalreTorMessQueue = queue;
            }
        }

        private readonly SerialPort _serialPort;
        private readonly Thread _readThread;
        private volatile bool _isRunning = true;

        public talreTorConverterDriver(string comport, string baudrate)
        {
            // The 100 ms timeout makes Read return regularly so the reader loop can recheck
            // _isRunning.
            _serialPort = new SerialPort(comport, 115200) { ReadTimeout = 100 };
            _serialPort.Open();
            // For 500000 bit/s, kbit is 500 (0x01F4), so the command bytes are 55 01 F4.
            uint kbit = CanUtils.GetBitrate(baudrate) / 1000;
            _serialPort.Write(new byte[] { BitrateCommand, (byte)(kbit >> 8), (byte)kbit }, 0, 3);
            Utils.Utils.logger.Info($"talreTor V1 opened on {comport} at {baudrate}.");
            _readThread = new Thread(ReadWorker) { IsBackground = true };
            _readThread.Start();
        }

        public void SendSingleMessage(TALRETORMessage message)
        {
            byte[] frame = new byte[FrameLength];
            frame[0] = FrameStart;
            frame[1] = (byte)(message.id >> 24);
            frame[2] = (byte)(message.id >> 16);
            frame[3] = (byte)(message.id >> 8);
            frame[4] = (byte)message.id;
            frame[5] = (byte)message.dlc;
            Array.Copy(message.data, 0, frame, 6, 8);
            // Serializes writes from several sending threads so that two frames never interleave
            // on the wire.
            lock (_serialPort)
            {
                _serialPort.Write(frame, 0, frame.Length);
            }
        }

        public void Uninitialize()
        {
            _isRunning = false;
            // Join can wait up to the 100 ms read timeout, because a Read in progress must return
            // first.
            _readThread.Join();
            _serialPort.Close();
        }

        /// <summary>
        /// Bytes before a frame start are skipped; a partial frame waits for the next read.
        /// </summary>
        private void ReadWorker()
        {
            // Persists across reads and holds the bytes of a frame that is not yet complete.
            var received = new List<byte>();
            byte[] buffer = new byte[256];
            while (_isRunning)
            {
                try
                {
                    // Only the count Read returns is appended, not the whole 256-byte buffer.
                    received.AddRange(new ArraySegment<byte>(buffer, 0, _serialPort.Read(buffer, 0, buffer.Length)));
                }
                catch (TimeoutException)
                {
                    // A timeout only means no bytes came in; the loop goes on and rechecks
                    // _isRunning.
                    continue;
                }

                var queue = new Queue<TALRETORMessage>();
                // The loop runs while the first byte is not a frame start, so it can be dropped,
                // or while a full frame is present. For example, 00 AA followed by 5 bytes drops
                // 00, then stops with AA and 5 bytes waiting.
                while (received.Count > 0 && (received[0] != FrameStart || received.Count >= FrameLength))
                {
                    if (received[0] == FrameStart)
                    {
                        // The id is read big-endian from bytes 1 to 4. The dlc byte is not read,
                        // and the message always gets all 8 data bytes.
                        var message = new TALRETORMessage { id = (uint)(received[1] << 24 | received[2] << 16 | received[3] << 8 | received[4]) };
                        received.CopyTo(6, message.data, 0, 8);
                        queue.Enqueue(message);
                        received.RemoveRange(0, FrameLength);
                    }
                    else
                    {
                        // Drops one stray byte and looks for the next frame start.
                        received.RemoveAt(0);
                    }
                }

                // Raised only when at least one whole frame was decoded in this pass.
                if (queue.Count > 0)
                {
                    OnReceiveTalreTorMessage?.Invoke(this, new TalreTorRxEventArgs(queue));
                }
            }
        }
    }
}
