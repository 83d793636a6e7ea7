/*
 * Converts between lengths in inches held as doubles and feet-and-inch text. feetStringToDouble
 * parses text such as 3' 4 1/2 into inches. The Double* methods go the other way and round the
 * fraction up, using the first fractionToInches entry at or above it. The remaining helpers swap
 * the glyphs ¼ ½ ¾ for their slash forms and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vListReports.reports.common
{
    public static class convert
    {

        /// <summary>
        /// Maps each single-glyph quarter or half to its slash form.
        /// </summary>
        private static readonly Dictionary<string, string> oneToThree = new Dictionary<string, string>
        {
            { "¼", "1/4" },
            { "½", "1/2" },
            { "¾", "3/4" }
        };
        public static readonly Dictionary<string, string> ThreeToOneSize = new Dictionary<string, string>
        {
            { "1/4", "¼" },
            { "1/2", "½" },
            { "3/4", "¾" }
        };
        /// <summary>
        /// The eighths have glyphs here but not in oneToThree, so the Any helpers below leave
        /// eighths alone.
        /// </summary>
        private static readonly Dictionary<string, string> ThreeToOne = new Dictionary<string, string>
        {
            { "1/4", "¼" },
            { "1/2", "½" },
            { "3/4", "¾" },
            { "1/8", "⅛" },
            { "3/8", "⅜" },
            { "5/8", "⅝" },
            { "7/8", "⅞" },
        };
        /// <summary>
        /// Each eighth rounds up to the next quarter. 7/8 becomes the token ONE, which counts as a
        /// whole inch.
        /// </summary>
        private static readonly Dictionary<string, string> noEights = new Dictionary<string, string>
        {
            { "1/8", "1/4" },
            { "3/8", "1/2" },
            { "5/8", "3/4" },
            { "7/8", "ONE" }
        };
        /// <summary>
        /// The Double* methods take the first entry in listed order whose value is at least the
        /// fraction. ONE (1.0) comes before the eighths, so an eighth is never chosen; 0.1 gives ¼,
        /// not 1/8. The "" entry is never picked, since those lookups run only for a positive
        /// fraction.
        /// </summary>
        private static readonly Dictionary<string, double> fractionToInches = new Dictionary<string, double>()
        {
            // 1/16" is 0.0625
            { "", 0 },
            { "¼", 0.25 },
            { "½", 0.5 },
            { "¾", 0.75 },
            { "1/4", 0.25 },
            { "1/2", 0.5 },
            { "3/4", 0.75 },
            {"ONE", 1.0 },
            { "1/8", 0.125 },
            { "3/8", 0.375 },
            { "5/8", 0.625 },
            { "7/8", 0.875 },
        };

        /// <summary>
        /// Glyphs become slash forms, and eighths are rounded to quarters unless supportEightthInch
        /// is set. Then one fraction is taken, the feet part before the apostrophe is multiplied by
        /// 12, and the rest is added as inches. For example, "3' 4 1/2" gives 36 + 4 + 0.5 = 40.5.
        /// With eighths off, "2 7/8" becomes "2 ONE" and gives 3.
        /// </summary>
        public static double feetStringToDouble(string strRaw)
        {
            string sFormatted = strRaw;
            double length = 0;

            foreach (var k in oneToThree.Keys)
            {
                sFormatted = sFormatted.Replace(k, oneToThree[k]);
            }

            if (!config_vList.supportEightthInch)
            {
                foreach (var k in noEights.Keys)
                {
                    sFormatted = sFormatted.Replace(k, noEights[k]);
                }
            }

            // After removing slashes, apostrophes, spaces and ONE, only digits may remain. Empty
            // text, a minus sign or a decimal point returns 0.
            if (!long.TryParse(sFormatted.Replace("/", "").Replace("'", "").Replace(" ", "").Replace("ONE", ""), out _))
            {
                return 0;
            }

            foreach (string c in fractionToInches.Keys)
            {
                if (c != "" && sFormatted.Contains(c))
                {
                    length += fractionToInches[c];
                    sFormatted = sFormatted.Replace(c, "");
                    // Only the first fraction found is counted; any later one stays in the text
                    // and makes the inch parse below give 0.
                    break;
                }
            }
            sFormatted = sFormatted.Replace(" ", "");
            int indexOf = sFormatted.IndexOf("'");
            // Text with no apostrophe is read as whole inches. An apostrophe in first position is
            // not read as feet.
            if (indexOf > 0)
            {
                Int32.TryParse(sFormatted.Substring(0, indexOf), out int i);
                length += i * 12;
                sFormatted = sFormatted.Substring(indexOf + 1);
            }
            Int32.TryParse(sFormatted, out int i2);
            length += i2;

            return length;
        }

        /// <summary>
        /// Fractions round up to the next table entry: 0.3 gives ½, 0.8 gives ONE, which adds an
        /// inch, so 12.8 gives "1'1". The result is "feet'inches" with no inch mark. An inch that
        /// reaches 12 after rounding up carries into feet, for example 23.9 gives "2'0".
        /// </summary>
        public static string DoubleToFeetString(this double length)
        {
            int iLength = (int)length;
            int feet = (int)(iLength / 12.0);
            int inches = iLength - feet * 12;
            double fract = length - (int)length;
            // Truncating to four decimals means a tiny remainder such as 0.00001 shows no
            // fraction.
            fract = (int)(fract * 10000) / 10000.0;
            string key = "";
            if (fract > 0)
            {
                key = " " + fractionToInches.Where(x => x.Value >= fract).FirstOrDefault().Key;
            }
            if (key.Contains("ONE"))
            {
                // round up on quarter inch
                inches++;
                key = "";
                if (inches == 12) { feet++; inches = 0; }
            }

            // "N0" adds culture group separators, so 12000 inches gives "1,000'0" in en-US.
            return feet.ToString("N0") + "'" + inches.ToString("N0") + key;
        }


        /// <summary>
        /// Unlike DoubleToFeetString, feet are omitted when zero and the fraction is written in
        /// slash form after a space. For example, 5.3 gives "5 1/2" and 15.3 gives "1'3 1/2".
        /// </summary>
        public static string DoubleToLANVOZOLengthString(double length)
        {
            int iLength = (int)length;
            int feet = (int)(iLength / 12.0);
            int inches = iLength - feet * 12;
            double fract = length - (int)length;
            fract = (int)(fract * 10000) / 10000.0;
            string key = "";
            if (fract > 0)
            {
                key = fractionToInches.Where(x => x.Value >= fract).FirstOrDefault().Key;
            }
            if (key.Contains("ONE"))
            {
                // round up on quarter inch
                inches++;
                // No carry into feet happens here: 11.9 gives "12".
                key = "";
            }
            else if (key != "")
            {
                // convert the single char to three chars (like ¼ to 1/4)
                key = oneToThree[key];
            }

            string result = "";
            if (feet > 0)
            {
                result = result + feet.ToString("N0") + "'";
            }

            result += inches.ToString("N0");

            if (key.Length > 0)
            {
                result = result + " " + key;
            }
            return result;
        }

        /// <summary>
        /// The fraction keeps the glyph form after a space, so 2.3 gives "2 ½". It is not truncated
        /// to four decimals first.
        /// </summary>
        internal static string DoubleToInchesString(double inches)
        {
            int feet = (int)inches;
            double fract = inches - feet;
            string tmp = feet.ToString("N0");
            if (fract > 0)
            {
                tmp += " " + fractionToInches.Where(x => x.Value >= fract).FirstOrDefault().Key;
            }
            return tmp;
        }

        /// <summary>
        /// Exact quarters and halves attach with no space, so 2.25 gives "2¼". Other fractions go
        /// through the table lookup, so 2.1 gives "2 ¼".
        /// </summary>
        internal static string DoubleToInchesStringSingleChar(double inches)
        {
            int feet = (int)inches;
            double fract = inches - feet;
            string tmp = feet.ToString("N0");
            if (fract == 0.25)
            {
                tmp += "¼";
            }
            else if (fract == 0.5)
            {
                tmp += "½";
            }
            else if (fract == 0.75)
            {
                tmp += "¾";
            }
            else if (fract > 0)
            {
                var three = fractionToInches.Where(x => x.Value >= fract).FirstOrDefault().Key;
                tmp += " " + (ThreeToOne.TryGetValue(three, out var one) ? one : three);
            }
            return tmp;
        }

        /// <summary>
        /// Only a string that is exactly one glyph is converted; anything else comes back
        /// unchanged.
        /// </summary>
        internal static string oneToThreeChar(string v)
        {
            if (oneToThree.ContainsKey(v))
            {
                return oneToThree[v];
            }
            return v;
        }

        /// <summary>
        /// Replaces every ¼, ½ and ¾ anywhere in the string with its slash form.
        /// </summary>
        internal static string oneToThreeCharAny(string str)
        {
            foreach (var key in oneToThree.Keys)
            {
                str = str.Replace(key, oneToThree[key]);
            }
            return str;
        }

        /// <summary>
        /// Replaces every 1/4, 1/2 and 3/4 with its glyph. The match ignores neighbouring digits,
        /// so "11/2" becomes "1½".
        /// </summary>
        internal static string threeToOneCharAny(string str)
        {
            foreach (var key in oneToThree.Keys)
            {
                str = str.Replace(oneToThree[key], key);
            }
            return str;
        }

    }
}
