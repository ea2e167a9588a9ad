using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using priveRia.Utils;

namespace priveRia.HardwareDriver
{
    /// <summary>
    /// talreTor V2: the serial converter with text frames, at 115200 baud, one per line ending in
    /// '\n'. On open it is sent "B" and the baudrate ("B500K"). A CAN frame, both ways, is "T", the
    /// id in decimal, a comma and the 8 data bytes in hex: "T217054433,023E000000000000".
    /// </summary>
    public class talreTorConverterStringDriver
    {
        public delegate void TalreTorMessReceiveHandler(object sender, TalreTorRxEventArgs e);

        /// <summary>
        /// Raised on the reader thread with the frames of one line.
        /// </summary>
        public event TalreTorMessReceiveHandler OnReceiveTalreTorMessage;

        public class TalreTorRxEventArgs : EventArgs
        {
            public ConcurrentQueue<TALRETORMessage> TalreTorConcurrentMessQueue { get; private set; }

            public TalreTorRxEventArgs(ConcurrentQueue<TALRETORMessage> queue)
            {
                TalreTorConcurrentMessQueue = queue;
            }
        }

        private readonly SerialPort _serialPort;
        private readonly Thread _readThread;
        private volatile bool _isRunning = true;

        public talreTorConverterStringDriver(string comport, string baudrate)
        {
            _serialPort = new SerialPort(comport, 115200) { ReadTimeout = 100, NewLine = "\n" };
            _serialPort.Open();
            _serialPort.WriteLine("B" + baudrate);
            Utils.Utils.logger.Info($"talreTor V2 opened on {comport} at {baudrate}.");
            _readThread = new Thread(ReadWorker) { IsBackground = true };
            _readThread.Start();
        }

        public void SendSingleMessage(TALRETORMessage message)
        {
            lock (_serialPort)
            {
                _serialPort.WriteLine("T" + message.id + "," + CanUtils.ByteArrayToString(message.data).ToUpper());
            }
        }

        public void Uninitialize()
        {
            _isRunning = false;
            _readThread.Join();
            _serialPort.Close();
        }

        /// <summary>
        /// Lines that are not frames are skipped.
        /// </summary>
        private void ReadWorker()
        {
            while (_isRunning)
            {
                string line;
                try
                {
                    line = _serialPort.ReadLine().Trim();
                }
                catch (TimeoutException)
                {
                    continue;
                }

                string[] fields = line.Split(',');
                if (!line.StartsWith("T") || fields.Length != 2)
                    continue;

                var queue = new ConcurrentQueue<TALRETORMessage>();
                var message = new TALRETORMessage { id = CanUtils.ConvertToTalreTorMessageID(fields[0].Substring(1)) };
                Array.Copy(CanUtils.StringToByteArray(fields[1]), message.data, 8);
                queue.Enqueue(message);
                OnReceiveTalreTorMessage?.Invoke(this, new TalreTorRxEventArgs(queue));
            }
        }
    }
}
