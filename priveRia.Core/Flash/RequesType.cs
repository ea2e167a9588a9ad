/*
 * Request kinds matched against the hex digits GetRequestType extracts.
 */
namespace priveRia.Flash
{
    public enum RequesType : uint
    {
        None = 0x0000,
        ReadSeed = 0x2701,
        ReadVersion = 0x3101
    }
}
