/*
 * Names the three ISO-TP frame kinds that carry payload data.
 */
namespace priveRia.Flash
{
    public enum IsoTpFrameType
    {
        SingleFrame,
        FirstFrame,
        ConsecutiveFrame
    }
}
