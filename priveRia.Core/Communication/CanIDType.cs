/*
 * Identifier width option: 11-bit standard, 29-bit extended, or default.
 */
namespace priveRia.Communication
{
    public enum CanIDType : byte
    {
        TYPE_11BIT = 0,
        TYPE_29BIT = 1,
        DEFAULT = 2
    }
}
