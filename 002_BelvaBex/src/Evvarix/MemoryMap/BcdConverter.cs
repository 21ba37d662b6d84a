/*
 * Converts integers to and from BCD by printing the number in one base and reparsing those digits
 * in the other.
 */
using System;
using Xceed.Wpf.Toolkit;
using System.IO.Ports;
using Newtonsoft.Json.Linq;

namespace Evvarix.MemoryMap
{
    public static class BcdConverter
    {
        public static int ConvertToBCD(Object number)
        {
            int bcdVersion = 0x0;
            try
            {
                // The decimal digits are read as hex, so 42 becomes 0x42 (66); any parse failure
                // returns 0.
                bcdVersion = int.Parse(Convert.ToString(number), System.Globalization.NumberStyles.HexNumber);
            }
            catch { }
            return bcdVersion;
        }
        public static int ConvertFromBCD(Object number)
        {
            int versionHex = 0x0;
            // 66 prints as hex 42 and parses back as 42; a hex digit a–f makes Int32.Parse throw.
            versionHex = Int32.Parse(String.Format("{0:x}", number));
            return versionHex;
        }
    }
}
