// Stand-in for the talreTor V1/V2 serial CAN converter: a pseudo-terminal whose port name the
// drivers open, speaking their framing (binary for V1, text for V2; see the README), with the
// CAN side on the virtual CAN bus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace priveRia.Stubs
{
    /// <summary>
    /// Frames read from the port go onto the bus; frames from the bus are written to the port.
    /// BitrateKbit is what the driver's bitrate command asked for.
    /// </summary>
    public class TalreTorConverter : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, uint count, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int fd);

        private readonly int _master;
        private readonly bool _textFraming;
        private readonly Thread _readThread;
        private readonly List<byte> _received = new List<byte>();
        private volatile bool _isRunning = true;

        public string PortName { get; }
        public uint BitrateKbit { get; private set; }

        /// <summary>
        /// textFraming false is talreTor V1, true is talreTor V2.
        /// </summary>
        public TalreTorConverter(bool textFraming)
        {
            _textFraming = textFraming;
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new InvalidOperationException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            VirtualCanBus.Connect(OnFrame);
            _readThread = new Thread(ReadWorker) { IsBackground = true };
            _readThread.Start();
        }

        public void Dispose()
        {
            VirtualCanBus.Disconnect(OnFrame);
            _isRunning = false;
            _readThread.Join();
            close(_master);
        }

        private void OnFrame(uint id, byte[] data)
        {
            byte[] frame = new byte[8];
            Array.Copy(data, frame, Math.Min(8, data.Length));
            byte[] bytes = _textFraming
                ? Encoding.ASCII.GetBytes("T" + id + "," + Convert.ToHexString(frame) + "\n")
                : new byte[] { 0xAA, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, 8 }.Concat(frame).ToArray();
            lock (_received)
            {
                write(_master, bytes, bytes.Length);
            }
        }

        /// <summary>
        /// Polls the port; while no driver holds it open, it waits and tries again.
        /// </summary>
        private void ReadWorker()
        {
            byte[] buffer = new byte[512];
            while (_isRunning)
            {
                var pollFd = new PollFd { fd = _master, events = POLLIN };
                nint count = poll(ref pollFd, 1, 50) > 0 && (pollFd.revents & POLLIN) != 0 ? read(_master, buffer, buffer.Length) : 0;
                if (count <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                _received.AddRange(buffer.Take((int)count));
                if (_textFraming)
                    ReadTextFrames();
                else
                    ReadBinaryFrames();
            }
        }

        /// <summary>
        /// 0x55 and 2 bytes set the bitrate; 0xAA, 4 id bytes, dlc and 8 data bytes are a frame.
        /// </summary>
        private void ReadBinaryFrames()
        {
            while (_received.Count > 0)
            {
                if (_received[0] == 0x55 && _received.Count >= 3)
                {
                    BitrateKbit = (uint)(_received[1] << 8 | _received[2]);
                    _received.RemoveRange(0, 3);
                }
                else if (_received[0] == 0xAA && _received.Count >= 14)
                {
                    uint id = (uint)(_received[1] << 24 | _received[2] << 16 | _received[3] << 8 | _received[4]);
                    byte[] data = _received.Skip(6).Take(Math.Min(8, (int)_received[5])).ToArray();
                    _received.RemoveRange(0, 14);
                    VirtualCanBus.Send(OnFrame, id, data);
                }
                else if (_received[0] == 0x55 || _received[0] == 0xAA)
                    return;
                else
                    _received.RemoveAt(0);
            }
        }

        /// <summary>
        /// "B500K" sets the bitrate; "T" + decimal id + "," + 16 hex digits is a frame.
        /// </summary>
        private void ReadTextFrames()
        {
            int end;
            while ((end = _received.IndexOf((byte)'\n')) >= 0)
            {
                string line = Encoding.ASCII.GetString(_received.Take(end).ToArray()).Trim();
                _received.RemoveRange(0, end + 1);
                if (line.StartsWith("B"))
                    BitrateKbit = line.EndsWith("M") ? uint.Parse(line[1..^1]) * 1000 : uint.Parse(line[1..^1]);
                else if (line.StartsWith("T") && line.Contains(','))
                    VirtualCanBus.Send(OnFrame, uint.Parse(line[1..line.IndexOf(',')]), Convert.FromHexString(line[(line.IndexOf(',') + 1)..]));
            }
        }
    }
}
