/*
 * Holds the settings read from a production config file; the download service uses its CAN3 values
 * and boot version.
 */
namespace priveRia.Production
{
    public class ProductionConfig
    {
        public string CfgVersion { get; set; }

        public string CustomerName { get; set; }

        public int Can3_Baudrate { get; set; }

        public int Can3_120R { get; set; }

        public System.Version BootVersion { get; set; }

        public string SignKey { get; set; }

        public string SecurityLevelKey { get; set; }
    }
}
