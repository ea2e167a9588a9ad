/*
 * Formats the current local date as hex and cuts strings into fixed-size pieces.
 */
using priveRia.Communication;
using System;
using System.Collections.Generic;

namespace priveRia.Utils
{
    public static class priveRiaUtils
    {

        public static string GetHexStringOfDateTime()
        {
            string dateTime = DateTime.Now.ToString("yyMMdd");
            // Each two-digit field becomes two hex digits, with 12 giving "0C", so the result is
            // six characters.
            dateTime =
                       int.Parse(dateTime.Substring(0, 2)).ToString("X").PadLeft(2, '0')
                       + int.Parse(dateTime.Substring(2, 2)).ToString("X").PadLeft(2, '0')
                       + int.Parse(dateTime.Substring(4, 2)).ToString("X").PadLeft(2, '0');
            return dateTime;

        }
        public static List<string> SplitStringIntoChunks(string data, int packageSize)
        {
            List<string> pieces = new List<string>();

            // For remaining data
            int dataSize = data.Length;

            for (int i = 0; i < dataSize; i += packageSize)
            {

                // The last piece takes whatever is left: 10 characters in pieces of 4 give lengths
                // 4, 4 and 2. An empty string yields an empty list.
                if (i + packageSize > dataSize)
                    packageSize = dataSize - i;

                // Get data in piece.
                pieces.Add(data.Substring(i, packageSize));

            }
            return pieces;
        }
    }
}
