/*
 * Converts colors to and from comma-separated strings of red, green and blue. The components may
 * be decimal or two-digit hex with a 0x prefix. Any parse failure falls back to white.
 */
using System;

namespace mChat.Core
{
    public class Utils
    {
        /// <summary>
        /// Only the first three parts are used. Too few parts, bad digits or a component outside 0
        /// to 255 (FromArgb throws) all return White. For example, "0x1F,0x80,0xff" gives
        /// 31,128,255.
        /// </summary>
        public static System.Drawing.Color ColorFromString(string colorstr)
        {
            string[] parts = colorstr.Split(',');

            if (parts.Length < 3)
                return System.Drawing.Color.White;

            try
            {
                // The hex path is chosen by the first component only. All three components are
                // then converted.
                if (parts[0].StartsWith("0x", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    parts[0] = Utils.StringHexToStringDecimal(parts[0]);
                    parts[1] = Utils.StringHexToStringDecimal(parts[1]);
                    parts[2] = Utils.StringHexToStringDecimal(parts[2]);
                }

                return System.Drawing.Color.FromArgb(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]), Convert.ToInt32(parts[2]));
            }
            catch
            {
                return System.Drawing.Color.White;
            }
        }

        /// <summary>
        /// Exactly two digits must follow the prefix, or the result is "0". For example, "0xA"
        /// gives "0" and "0xA0" gives "160".
        /// </summary>
        public static string StringHexToStringDecimal(string hex)
        {
            if (!hex.StartsWith("0x", System.StringComparison.InvariantCultureIgnoreCase))
                return hex;
            string digits = hex.ToLower().Replace("0x", "");
            if (digits.Length != 2)
                return "0";

            int res = Utils.HexCodeToInt(digits[0]) * 16 + Utils.HexCodeToInt(digits[1]);
            return res.ToString();
        }

        /// <summary>
        /// Only lowercase digits are recognised; any other character maps to 0. That is why
        /// StringHexToStringDecimal lowercases its input first.
        /// </summary>
        public static int HexCodeToInt(char hex)
        {
            switch (hex)
            {
                case '0': return 0;
                case '1': return 1;
                case '2': return 2;
                case '3': return 3;
                case '4': return 4;
                case '5': return 5;
                case '6': return 6;
                case '7': return 7;
                case '8': return 8;
                case '9': return 9;
                case 'a': return 10;
                case 'b': return 11;
                case 'c': return 12;
                case 'd': return 13;
                case 'e': return 14;
                case 'f': return 15;
                default: return 0;
            }


        }

        /// <summary>
        /// Writes the decimal form that ColorFromString reads back. Alpha is dropped, so pure
        /// orange becomes "255,128,0".
        /// </summary>
        public static string ColorToString(System.Drawing.Color color)
        {
            return color.R.ToString() + "," + color.G.ToString() + "," + color.B.ToString();
        }
    }
}
