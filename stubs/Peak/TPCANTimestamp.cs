namespace Peak.Can.Basic
{
    /// <summary>
    /// Full time in microseconds is micros + 1000 * (millis + millis_overflow * 2^32).
    /// </summary>
    public struct TPCANTimestamp
    {
        public uint millis; // Base-value: milliseconds: 0.. 2^32-1
        public ushort millis_overflow; // Roll-arounds of millis
        public ushort micros; // Microseconds: 0..999
    }
}
