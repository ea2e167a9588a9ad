/*
 * Loads and checks a production config XML file into a ProductionConfig, throwing
 * ProductionConfigException when a check fails. Load checks the path, its existence and the .xml
 * extension, then parses the document. It requires a ProductionConfig root and a CfgVersion of
 * exactly 1.0. Each field is then read through helpers that trim the text, require non-blank
 * values and enforce integer ranges and the X.Y.Z version form.
 */
namespace priveRia.Production
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Xml.Linq;

    public static class ProductionConfigParser
    {
        /// <summary>
        /// Compared ordinally after trimming, so "1.0" passes and "1.00" fails.
        /// </summary>
        public const string SupportedConfigVersion = "1.0";

        public static ProductionConfig Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ProductionConfigException("Config file path is empty.");
            }

            if (!File.Exists(path))
            {
                throw new ProductionConfigException("Config file could not be found.");
            }

            // Checked after existence, so a missing file is reported as not found whatever its
            // extension.
            if (!string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase))
            {
                throw new ProductionConfigException("Config file extension must be .xml.");
            }

            XDocument document;
            try
            {
                document = XDocument.Load(path);
            }
            catch (Exception ex)
            {
                throw new ProductionConfigException("Config file is not a valid XML document.", ex);
            }

            var root = document.Root;
            // Matched by local name only, so the root may use any namespace; ReadOptional then
            // looks up children in that same namespace.
            if (root == null || root.Name.LocalName != "ProductionConfig")
            {
                throw new ProductionConfigException("Root element must be ProductionConfig.");
            }

            var cfgVersion = ReadRequired(root, "CfgVersion");
            if (!string.Equals(cfgVersion, SupportedConfigVersion, StringComparison.Ordinal))
            {
                throw new ProductionConfigException($"Config version is not supported. Expected {SupportedConfigVersion}, found {cfgVersion}.");
            }

            // The ranges 0–4 and 0–2 match the checks in BuildCan3ConfigByte, so a loaded config
            // never fails there; missing key elements give empty strings instead of an error.
            return new ProductionConfig
            {
                CfgVersion = cfgVersion,
                CustomerName = ReadRequired(root, "CustomerName"),
                Can3_Baudrate = ReadRequiredInt(root, "Can3_Baudrate", 0, 4),
                Can3_120R = ReadRequiredInt(root, "Can3_120R", 0, 2),
                BootVersion = ReadRequiredVersion(root, "BootVersion"),
                SignKey = ReadOptional(root, "SignKey"),
                SecurityLevelKey = ReadOptional(root, "SecurityLevelKey")
            };
        }

        /// <summary>
        /// Missing, empty or whitespace-only values all throw the same "required" error.
        /// </summary>
        private static string ReadRequired(XElement root, string elementName)
        {
            var value = ReadOptional(root, elementName);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ProductionConfigException($"{elementName} is required.");
            }

            return value.Trim();
        }

        /// <summary>
        /// Reads only the first direct child with this name, in the root's namespace; a missing
        /// element gives an empty string.
        /// </summary>
        private static string ReadOptional(XElement root, string elementName)
        {
            return root.Element(root.Name.Namespace + elementName)?.Value?.Trim() ?? string.Empty;
        }

        private static int ReadRequiredInt(XElement root, string elementName, int min, int max)
        {
            // Uses invariant culture with NumberStyles.Integer, so "+3" is accepted and "3.0" is
            // rejected as not an integer.
            if (!int.TryParse(ReadRequired(root, elementName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                throw new ProductionConfigException($"{elementName} must be an integer.");
            }

            if (value < min || value > max)
            {
                throw new ProductionConfigException($"{elementName} must be between {min} and {max}.");
            }

            return value;
        }

        private static Version ReadRequiredVersion(XElement root, string elementName)
        {
            if (!Version.TryParse(ReadRequired(root, elementName), out var value) || value.Build < 0)
            {
                throw new ProductionConfigException($"{elementName} must use X.Y.Z format.");
            }

            return value;
        }
    }

    /// <summary>
    /// Thrown by both the parser and ProductionConfigPayload for invalid config values.
    /// </summary>
    public class ProductionConfigException : Exception
    {
        public ProductionConfigException(string message) : base(message)
        {
        }

        public ProductionConfigException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
