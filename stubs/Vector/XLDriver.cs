// Stand-in for Vector's XL Driver Library and its .NET wrapper (Windows only, not served): the
// members that VectorDriver calls. One channel (access mask 1) is wired to the virtual CAN bus.
using System;
using System.Collections.Concurrent;
using priveRia.Stubs;

namespace vxlapi_NET
{
    /// <summary>
    /// Status codes, bus types and flags used by VectorDriver.
    /// </summary>
    public class XLDefine
    {
        public enum XL_Status
        {
            XL_SUCCESS = 0,
            XL_ERR_QUEUE_IS_EMPTY = 10,
            XL_ERR_INVALID_ACCESS = 112
        }

        public enum XL_BusTypes : uint
        {
            XL_BUS_TYPE_CAN = 1
        }

        public enum XL_InterfaceVersion : uint
        {
            XL_INTERFACE_VERSION = 3
        }

        public enum XL_AC_Flags : uint
        {
            XL_ACTIVATE_NONE = 0
        }

        public enum XL_EventTags : byte
        {
            XL_RECEIVE_MSG = 1,
            XL_TRANSMIT_MSG = 10
        }

        /// <summary>
        /// Set in a CAN id to mark a 29-bit frame.
        /// </summary>
        public const uint XL_CAN_EXT_MSG_ID = 0x80000000;
    }

    /// <summary>
    /// Event records passed to XL_Receive and XL_CanTransmit.
    /// </summary>
    public class XLClass
    {
        public class xl_can_msg
        {
            public uint id;
            public ushort dlc;
            public byte[] data = new byte[8];
        }

        public class xl_tag_data
        {
            public xl_can_msg can_Msg = new xl_can_msg();
        }

        public class xl_event
        {
            public XLDefine.XL_EventTags tag;
            public xl_tag_data tagData = new xl_tag_data();
        }

        public class xl_event_collection
        {
            public xl_event[] xlEvent;

            public xl_event_collection(uint count)
            {
                xlEvent = new xl_event[count];
                for (int i = 0; i < count; i++)
                    xlEvent[i] = new xl_event();
            }
        }
    }

    /// <summary>
    /// One port at a time; frames received while the channel is active wait in its queue.
    /// </summary>
    public class XLDriver
    {
        private const ulong ChannelMask = 1;
        private readonly ConcurrentQueue<XLClass.xl_event> _received = new ConcurrentQueue<XLClass.xl_event>();
        private bool _portOpen;
        private bool _active;

        /// <summary>
        /// Opening and closing the driver do nothing and always succeed here; the real calls can
        /// fail when no Vector driver is installed.
        /// </summary>
        public XLDefine.XL_Status XL_OpenDriver()
        {
            return XLDefine.XL_Status.XL_SUCCESS;
        }

        public XLDefine.XL_Status XL_CloseDriver()
        {
            return XLDefine.XL_Status.XL_SUCCESS;
        }

        public XLDefine.XL_Status XL_OpenPort(ref int portHandle, string appName, ulong accessMask, ref ulong permissionMask, uint rxQueueSize, XLDefine.XL_InterfaceVersion interfaceVersion, XLDefine.XL_BusTypes busType)
        {
            // Only access mask 1 with the CAN bus type opens here; the real library accepts any
            // mask of channels that are present.
            if (accessMask != ChannelMask || busType != XLDefine.XL_BusTypes.XL_BUS_TYPE_CAN)
                return XLDefine.XL_Status.XL_ERR_INVALID_ACCESS;
            _portOpen = true;
            portHandle = 1;
            permissionMask = accessMask;
            return XLDefine.XL_Status.XL_SUCCESS;
        }

        /// <summary>
        /// The bitrate is ignored here; the real call programs it into the channel.
        /// </summary>
        public XLDefine.XL_Status XL_CanSetChannelBitrate(int portHandle, ulong accessMask, uint bitrate)
        {
            return _portOpen ? XLDefine.XL_Status.XL_SUCCESS : XLDefine.XL_Status.XL_ERR_INVALID_ACCESS;
        }

        public XLDefine.XL_Status XL_ActivateChannel(int portHandle, ulong accessMask, XLDefine.XL_BusTypes busType, XLDefine.XL_AC_Flags flags)
        {
            if (!_portOpen)
                return XLDefine.XL_Status.XL_ERR_INVALID_ACCESS;
            if (!_active)
                VirtualCanBus.Connect(OnFrame);
            _active = true;
            return XLDefine.XL_Status.XL_SUCCESS;
        }

        public XLDefine.XL_Status XL_DeactivateChannel(int portHandle, ulong accessMask)
        {
            VirtualCanBus.Disconnect(OnFrame);
            _active = false;
            return XLDefine.XL_Status.XL_SUCCESS;
        }

        public XLDefine.XL_Status XL_ClosePort(int portHandle)
        {
            _portOpen = false;
            return XLDefine.XL_Status.XL_SUCCESS;
        }

        public XLDefine.XL_Status XL_Receive(int portHandle, ref XLClass.xl_event xlEvent)
        {
            return _received.TryDequeue(out xlEvent) ? XLDefine.XL_Status.XL_SUCCESS : XLDefine.XL_Status.XL_ERR_QUEUE_IS_EMPTY;
        }

        public XLDefine.XL_Status XL_CanTransmit(int portHandle, ulong accessMask, XLClass.xl_event_collection events)
        {
            if (!_active)
                return XLDefine.XL_Status.XL_ERR_INVALID_ACCESS;
            foreach (var xlEvent in events.xlEvent)
            {
                var message = xlEvent.tagData.can_Msg;
                byte[] data = new byte[message.dlc];
                Array.Copy(message.data, data, message.dlc);
                VirtualCanBus.Send(OnFrame, message.id & ~XLDefine.XL_CAN_EXT_MSG_ID, data);
            }
            return XLDefine.XL_Status.XL_SUCCESS;
        }

        private void OnFrame(uint id, byte[] data)
        {
            var xlEvent = new XLClass.xl_event { tag = XLDefine.XL_EventTags.XL_RECEIVE_MSG };
            // Every received frame is flagged with XL_CAN_EXT_MSG_ID, whatever its sender used;
            // the real driver sets the flag only for 29-bit frames.
            xlEvent.tagData.can_Msg.id = id | XLDefine.XL_CAN_EXT_MSG_ID;
            xlEvent.tagData.can_Msg.dlc = (ushort)data.Length;
            Array.Copy(data, xlEvent.tagData.can_Msg.data, data.Length);
            _received.Enqueue(xlEvent);
        }
    }
}
