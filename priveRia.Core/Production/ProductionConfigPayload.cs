/*
 * Packs the two CAN3 settings into the single config byte written to devices.
 */
namespace priveRia.Production
{
    public static class ProductionConfigPayload
    {
        public static byte BuildCan3ConfigByte(int can3_120R, int can3_Baudrate)
        {
            ValidateRange(can3_120R, 0, 2, nameof(can3_120R));
            ValidateRange(can3_Baudrate, 0, 4, nameof(can3_Baudrate));
            // can3_120R goes in the high nibble and can3_Baudrate in the low one: 1 and 3 give
            // 0x13. The ranges keep the nibbles from overlapping.
            return (byte)((can3_120R << 4) + can3_Baudrate);
        }

        private static void ValidateRange(int value, int min, int max, string name)
        {
            if (value < min || value > max)
            {
                throw new ProductionConfigException($"{name} must be between {min} and {max}.");
            }
        }
    }
}
