// Stand-in for PEAK's PCAN-Basic library and its .NET wrapper (Windows only, not served): the
// members that MainWindow and PcanDriver call. PCAN_USBBUS1 is the one available channel, and it
// is wired to the virtual CAN bus. The enums and structs beside it in this folder complete it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using priveRia.Stubs;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Results of the stand-in's calls.
    /// </summary>
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_ILLHW = 0x01400
    }

    /// <summary>
    /// Channel values read or written by GetValue and SetValue.
    /// </summary>
    public enum TPCANParameter : byte
    {
        PCAN_CHANNEL_CONDITION = 1,
        PCAN_CHANNEL_IDENTIFYING = 2,
        PCAN_CHANNEL_FEATURES = 3
    }

    /// <summary>
    /// The CAN bitrates PcanDriver opens a channel with.
    /// </summary>
    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_1M = 1000,
        PCAN_BAUD_500K = 500,
        PCAN_BAUD_250K = 250,
        PCAN_BAUD_125K = 125,
        PCAN_BAUD_50K = 50
    }

    /// <summary>
    /// Channels are ushort handles: USB bus 1..8 are 0x51..0x58, buses 9..16 put the device in the
    /// upper byte (0x509..0x510).
    /// </summary>
    public static class PCANBasic
    {
        public const ushort PCAN_USBBUS1 = 0x51;
        public const ushort PCAN_USBBUS2 = 0x52;
        public const ushort PCAN_USBBUS3 = 0x53;
        public const ushort PCAN_USBBUS4 = 0x54;
        public const ushort PCAN_USBBUS5 = 0x55;
        public const ushort PCAN_USBBUS6 = 0x56;
        public const ushort PCAN_USBBUS7 = 0x57;
        public const ushort PCAN_USBBUS8 = 0x58;
        public const ushort PCAN_USBBUS9 = 0x509;
        public const ushort PCAN_USBBUS10 = 0x50A;
        public const ushort PCAN_USBBUS11 = 0x50B;
        public const ushort PCAN_USBBUS12 = 0x50C;
        public const ushort PCAN_USBBUS13 = 0x50D;
        public const ushort PCAN_USBBUS14 = 0x50E;
        public const ushort PCAN_USBBUS15 = 0x50F;
        public const ushort PCAN_USBBUS16 = 0x510;

        public const uint PCAN_CHANNEL_AVAILABLE = 0x01;
        public const uint PCAN_CHANNEL_PCANVIEW = 0x02;
        public const uint FEATURE_FD_CAPABLE = 0x01;

        private static readonly Dictionary<ushort, Channel> Channels = new Dictionary<ushort, Channel>();
        private static uint _identifying;

        /// <summary>
        /// One open channel: its receive queue, fed by the bus.
        /// </summary>
        private class Channel
        {
            public readonly ConcurrentQueue<TPCANMsg> Received = new ConcurrentQueue<TPCANMsg>();

            public void OnFrame(uint id, byte[] data)
            {
                // Every frame is queued as extended here, whatever the sender used; the real
                // library reports each frame's own type.
                Received.Enqueue(new TPCANMsg { ID = id, MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED, LEN = (byte)data.Length, DATA = data });
            }
        }

        /// <summary>
        /// The baudrate argument is ignored and only PCAN_USBBUS1 can be opened; the real library
        /// sets the bitrate on the hardware and serves every channel that is plugged in.
        /// </summary>
        public static TPCANStatus Initialize(ushort channel, TPCANBaudrate baudrate)
        {
            lock (Channels)
            {
                if (channel != PCAN_USBBUS1 || Channels.ContainsKey(channel))
                    return TPCANStatus.PCAN_ERROR_ILLHW;
                var open = new Channel();
                Channels[channel] = open;
                VirtualCanBus.Connect(open.OnFrame);
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Uninitialize(ushort channel)
        {
            lock (Channels)
            {
                if (!Channels.Remove(channel, out var open))
                    return TPCANStatus.PCAN_ERROR_ILLHW;
                VirtualCanBus.Disconnect(open.OnFrame);
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Read(ushort channel, out TPCANMsg message, out TPCANTimestamp timestamp)
        {
            timestamp = new TPCANTimestamp();
            message = new TPCANMsg();
            Channel open;
            lock (Channels)
            {
                if (!Channels.TryGetValue(channel, out open))
                    return TPCANStatus.PCAN_ERROR_ILLHW;
            }
            return open.Received.TryDequeue(out message) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_QRCVEMPTY;
        }

        public static TPCANStatus Write(ushort channel, ref TPCANMsg message)
        {
            Channel open;
            lock (Channels)
            {
                if (!Channels.TryGetValue(channel, out open))
                    return TPCANStatus.PCAN_ERROR_ILLHW;
            }
            byte[] data = new byte[message.LEN];
            Array.Copy(message.DATA, data, message.LEN);
            VirtualCanBus.Send(open.OnFrame, message.ID, data);
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus GetValue(ushort channel, TPCANParameter parameter, out uint buffer, uint bufferLength)
        {
            buffer = 0;
            if (channel != PCAN_USBBUS1)
                return TPCANStatus.PCAN_ERROR_ILLHW;
            // PCAN_CHANNEL_CONDITION always reads as available for PCAN_USBBUS1, and
            // PCAN_CHANNEL_FEATURES reads 0, with no hardware probed as the real library does.
            if (parameter == TPCANParameter.PCAN_CHANNEL_CONDITION)
                buffer = PCAN_CHANNEL_AVAILABLE;
            else if (parameter == TPCANParameter.PCAN_CHANNEL_IDENTIFYING)
                buffer = _identifying;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus SetValue(ushort channel, TPCANParameter parameter, ref uint buffer, uint bufferLength)
        {
            if (channel != PCAN_USBBUS1 || parameter != TPCANParameter.PCAN_CHANNEL_IDENTIFYING)
                return TPCANStatus.PCAN_ERROR_ILLHW;
            _identifying = buffer;
            return TPCANStatus.PCAN_ERROR_OK;
        }
    }
}
