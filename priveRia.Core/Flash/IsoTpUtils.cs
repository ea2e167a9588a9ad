using System;
using System.Collections.Generic;

namespace priveRia.Flash
{
    /// <summary>
    /// One 8-byte CAN frame of an ISO-TP message, zero padded.
    /// </summary>
    public class IsoTpCanMessage
    {
        public byte[] Data { get; private set; }

        public IsoTpCanMessage(byte[] data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// Cuts one UDS request into ISO-TP frames: a single frame for up to 7 bytes, otherwise a first
    /// frame with the 12-bit length and 6 bytes, then consecutive frames of 7 bytes whose sequence
    /// number runs 1..15, 0, 1, ...
    /// </summary>
    public static class IsoTpUtils
    {
        /// <summary>
        /// The frames go out on id, which the callers set on the CAN message themselves.
        /// maxMessageLength is the most bytes the request may hold; a longer payload throws.
        /// </summary>
        public static List<IsoTpCanMessage> CreateIsoTpMessages(uint id, byte[] payload, int maxMessageLength)
        {
            if (payload.Length > maxMessageLength)
                throw new ArgumentException($"ISO-TP payload of {payload.Length} bytes exceeds {maxMessageLength} bytes.", nameof(payload));

            var messages = new List<IsoTpCanMessage>();
            byte[] frame = new byte[8];
            if (payload.Length <= 7)
            {
                frame[0] = (byte)((int)IsoTpFrameType.SingleFrame << 4 | payload.Length);
                Array.Copy(payload, 0, frame, 1, payload.Length);
                messages.Add(new IsoTpCanMessage(frame));
                return messages;
            }

            frame[0] = (byte)((int)IsoTpFrameType.FirstFrame << 4 | payload.Length >> 8);
            frame[1] = (byte)payload.Length;
            Array.Copy(payload, 0, frame, 2, 6);
            messages.Add(new IsoTpCanMessage(frame));

            int sequence = 0;
            for (int offset = 6; offset < payload.Length; offset += 7)
            {
                sequence = (sequence + 1) % 16;
                frame = new byte[8];
                frame[0] = (byte)((int)IsoTpFrameType.ConsecutiveFrame << 4 | sequence);
                Array.Copy(payload, offset, frame, 1, Math.Min(7, payload.Length - offset));
                messages.Add(new IsoTpCanMessage(frame));
            }
            return messages;
        }
    }
}
