namespace Peak.Can.Basic
{
    /// <summary>
    /// Native mode codes passed to PCAN-Basic. They must keep these exact values.
    /// </summary>
    public enum TPCANMode : byte
    {
        PCAN_MODE_STANDARD = 0x00, // Mode is Standard (11-bit identifiers)
        PCAN_MODE_EXTENDED = 0x02, // Mode is Extended (29-bit identifiers)
    }
}
