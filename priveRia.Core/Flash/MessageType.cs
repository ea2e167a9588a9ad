/*
 * ISO-TP frame type codes, read from a frame's first four bits.
 */
namespace priveRia.Flash
{
    public enum MessageType : byte
    {
        Single = 0x00,
        First = 0x01,
        Consecutive = 0x02,
        Flow = 0x03,
    }
}
