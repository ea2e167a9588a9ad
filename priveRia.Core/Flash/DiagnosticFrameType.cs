namespace priveRia.Flash
{
    /// <summary>
    /// Byte bounds for matching a flow-control reply with TALRETORMessage.Equals(obj, start, end):
    /// from Positive up to FlowControl, so bytes 0, 1 and 2 (30 00 01) are compared.
    /// </summary>
    public enum DiagnosticFrameType : byte
    {
        Positive = 0x00,
        FlowControl = 0x03
    }
}
