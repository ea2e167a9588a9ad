// Stand-in for one MUX unit's bootloader on the virtual CAN bus. It answers the UDS requests the
// flasher sends, as the callers match them, and checks what it can: the key against the seed it
// gave, the block counter, and the downloaded bytes against the CRC-16/DNP checksum sent.
using System;
using System.Collections.Generic;
using System.Linq;
using NullFX.CRC;

namespace priveRia.Stubs
{
    /// <summary>
    /// Address a = 1..15 listens on 0x0CFFE0FC + a * 0x100 and answers on 0x0CFFFCE0 + a; address
    /// 16 uses 0x0CFFE0FC and 0x0CFFFCE0. After every first frame it receives, it sends its flow
    /// control 30 00 01. Dispose takes it off the bus.
    /// </summary>
    public class MuxUnit : IDisposable
    {
        private const ushort CanConfigIdentifier = 0xF1A0;
        private readonly uint _requestId;
        private readonly uint _responseId;
        private readonly Queue<byte[]> _pendingFrames = new Queue<byte[]>();
        private List<byte> _request;
        private int _requestLength;
        private byte[] _seed;
        private uint _downloadAddress;
        private List<byte> _download;
        private byte _expectedBlock;
        private readonly List<byte> _sinceChecksum = new List<byte>();
        private bool _checksumOk;

        /// <summary>The raw bootloader version, reported by DID 03FF and routine 03FF.</summary>
        public uint BootloaderVersion { get; set; } = 0x0F030000;

        /// <summary>An older bootloader answers DID 03FF with 7F 22 11.</summary>
        public bool OlderBootloader { get; set; }

        /// <summary>A transfer block with this counter is refused with 7F 36 72 and not stored.</summary>
        public int FailedBlock { get; set; }

        public byte Session { get; private set; } = 0x01;
        public byte? ConfigByte { get; private set; }
        public int ResetCount { get; private set; }

        /// <summary>The bytes of each finished download, by start address.</summary>
        public Dictionary<uint, byte[]> Memory { get; } = new Dictionary<uint, byte[]>();

        public MuxUnit(int address)
        {
            _requestId = address == 16 ? 0x0CFFE0FCu : 0x0CFFE0FCu + (uint)address * 0x100;
            _responseId = address == 16 ? 0x0CFFFCE0u : 0x0CFFFCE0u + (uint)address;
            VirtualCanBus.Connect(OnFrame);
        }

        /// <summary>
        /// The key the seed/key library stand-in computes from a 16-byte seed.
        /// </summary>
        public static byte[] ComputeKey(byte[] seed)
        {
            return seed.Select((b, i) => (byte)((b ^ (0x5A + i)) + seed[(i + 1) % seed.Length])).ToArray();
        }

        public void Dispose()
        {
            VirtualCanBus.Disconnect(OnFrame);
        }

        private void OnFrame(uint id, byte[] data)
        {
            if (id != _requestId)
                return;
            lock (_pendingFrames)
            {
                switch (data[0] >> 4)
                {
                    case 0:
                        Handle(data.Skip(1).Take(data[0] & 0x0F).ToArray());
                        break;
                    case 1:
                        _requestLength = (data[0] & 0x0F) << 8 | data[1];
                        _request = data.Skip(2).ToList();
                        Send(new byte[] { 0x30, 0x00, 0x01, 0, 0, 0, 0, 0 });
                        break;
                    case 2:
                        if (_request == null)
                            return;
                        _request.AddRange(data.Skip(1));
                        if (_request.Count >= _requestLength)
                        {
                            byte[] request = _request.Take(_requestLength).ToArray();
                            _request = null;
                            Handle(request);
                        }
                        break;
                    // Any flow control releases every pending consecutive frame at once, ignoring
                    // its block size and separation time, whereas ISO-TP (ISO 15765-2) has a
                    // sender stop after a non-zero block size and wait for the next flow control.
                    case 3:
                        while (_pendingFrames.Count > 0)
                            Send(_pendingFrames.Dequeue());
                        break;
                }
            }
        }

        private void Handle(byte[] request)
        {
            switch (request[0])
            {
                case 0x3E:
                    Reply(0x7E, request[1]);
                    break;
                case 0x10:
                    Session = request[1];
                    Reply(0x50, request[1]);
                    break;
                case 0x28:
                    Reply(0x68, request[1]);
                    break;
                case 0x11:
                    ResetCount++;
                    Session = 0x01;
                    Reply(0x51, request[1]);
                    break;
                case 0x22:
                    if (OlderBootloader)
                        Reply(0x7F, 0x22, 0x11);
                    else
                        Reply(new byte[] { 0x62, 0x03, 0xFF }.Concat(VersionInfo()).ToArray());
                    break;
                case 0x27:
                    SecurityAccess(request);
                    break;
                case 0x2E:
                    if ((request[1] << 8 | request[2]) == CanConfigIdentifier)
                        ConfigByte = request[3];
                    Reply(0x6E, request[1], request[2]);
                    break;
                case 0x34:
                    _downloadAddress = (uint)(request[3] << 24 | request[4] << 16 | request[5] << 8 | request[6]);
                    _download = new List<byte>();
                    _expectedBlock = 1;
                    Reply(0x74, 0x20, 0x00, 0x7A);
                    break;
                case 0x36:
                    if (request[1] == FailedBlock)
                    {
                        Reply(0x7F, 0x36, 0x72);
                        break;
                    }
                    if (_download == null || request[1] != _expectedBlock)
                    {
                        Reply(0x7F, 0x36, 0x73);
                        break;
                    }
                    _download.AddRange(request.Skip(2));
                    _expectedBlock++;
                    Reply(0x76, request[1], 0x00, 0x00);
                    break;
                case 0x37:
                    Memory[_downloadAddress] = _download.ToArray();
                    _sinceChecksum.AddRange(_download);
                    _download = null;
                    Reply(0x77);
                    break;
                case 0x31:
                    Routine(request);
                    break;
                default:
                    Reply(0x7F, request[0], 0x11);
                    break;
            }
        }

        private void SecurityAccess(byte[] request)
        {
            if (request[1] == 0x01)
            {
                _seed = new byte[16];
                Random.Shared.NextBytes(_seed);
                Reply(new byte[] { 0x67, 0x01 }.Concat(_seed).ToArray());
            }
            else if (_seed != null && request.Skip(2).SequenceEqual(ComputeKey(_seed)))
                Reply(0x67, 0x02);
            else
                Reply(0x7F, 0x27, 0x35);
        }

        private void Routine(byte[] request)
        {
            switch (request[2] << 8 | request[3])
            {
                case 0x0202:
                    ushort crc = Crc16.ComputeChecksum(Crc16Algorithm.Dnp, _sinceChecksum.ToArray());
                    _sinceChecksum.Clear();
                    _checksumOk = request[6] == (byte)crc && request[7] == (byte)(crc >> 8);
                    if (_checksumOk)
                        Reply(0x71, 0x01, 0x02, 0x02, 0x00);
                    else
                        Reply(0x7F, 0x31, 0x72);
                    break;
                case 0xFF00:
                case 0xFF01:
                    Reply(0x71, 0x01, request[2], request[3], (byte)(_checksumOk ? 0x00 : 0x01));
                    break;
                case 0x03FF:
                    Reply(new byte[] { 0x71, 0x01, 0x03, 0xFF }.Concat(VersionInfo()).ToArray());
                    break;
                case 0x0304:
                    Reply(0x71, 0x01, 0x03, 0x04, 0x00);
                    break;
                default:
                    Reply(0x7F, 0x31, 0x31);
                    break;
            }
        }

        /// <summary>
        /// 16 bytes with the raw version big-endian in bytes 1..4.
        /// </summary>
        private byte[] VersionInfo()
        {
            byte[] info = new byte[16];
            info[1] = (byte)(BootloaderVersion >> 24);
            info[2] = (byte)(BootloaderVersion >> 16);
            info[3] = (byte)(BootloaderVersion >> 8);
            info[4] = (byte)BootloaderVersion;
            return info;
        }

        /// <summary>
        /// A single frame for up to 7 bytes; otherwise the first frame now and the consecutive
        /// frames when the tester's flow control comes.
        /// </summary>
        private void Reply(params byte[] payload)
        {
            byte[] frame = new byte[8];
            if (payload.Length <= 7)
            {
                frame[0] = (byte)payload.Length;
                Array.Copy(payload, 0, frame, 1, payload.Length);
                Send(frame);
                return;
            }

            frame[0] = (byte)(0x10 | payload.Length >> 8);
            frame[1] = (byte)payload.Length;
            Array.Copy(payload, 0, frame, 2, 6);
            Send(frame);
            // Every consecutive frame is only queued here; nothing is sent on the bus until a
            // flow-control frame reaches OnFrame.
            for (int offset = 6, sequence = 1; offset < payload.Length; offset += 7, sequence++)
            {
                frame = new byte[8];
                frame[0] = (byte)(0x20 | sequence % 16);
                Array.Copy(payload, offset, frame, 1, Math.Min(7, payload.Length - offset));
                _pendingFrames.Enqueue(frame);
            }
        }

        private void Send(byte[] frame)
        {
            VirtualCanBus.Send(OnFrame, _responseId, frame);
        }
    }
}
