/*
 * Shares one NLog logger and returns the application base directory without its trailing
 * separator.
 */
using System;
using System.IO;

using NLog;

namespace priveRia.Utils
{
    public class Utils
    {
        public static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string GetCurrentDirectory()
        {
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }


    }
}
