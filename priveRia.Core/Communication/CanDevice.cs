/*
 * Selects which CAN interface driver CanHandler creates and routes through.
 */
namespace priveRia.Communication
{
    public enum CanDevice : byte
    {
        PCAN = 0,
        VECTOR = 1,
        TALRETOR = 2,
        TALRETOR_STR = 3,
        NONE = 4
    }
}
