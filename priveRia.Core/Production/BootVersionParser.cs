/*
 * Turns a raw boot version buffer into a three-part System.Version, rejecting null or short
 * buffers.
 */
namespace priveRia.Production
{
    public static class BootVersionParser
    {
        public static System.Version Parse(byte[] versionInfo)
        {
            if (versionInfo == null)
            {
                throw new System.ArgumentNullException("versionInfo");
            }

            if (versionInfo.Length < 7)
            {
                throw new System.ArgumentException("Boot version buffer must contain at least 7 bytes.", "versionInfo");
            }

            // Bytes 4, 5 and 6 become major, minor and build, so at least 7 bytes are needed.
            return new System.Version(versionInfo[4], versionInfo[5], versionInfo[6]);
        }
    }
}
