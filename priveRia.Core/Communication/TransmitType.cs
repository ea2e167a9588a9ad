/*
 * Says whether a sent frame must be answered by a response.
 */
namespace priveRia.Communication
{
    public enum TransmitType
    {
        ResponseNecessary = 0x00,
        ResponseNotNecessary = 0x01
    }
}
