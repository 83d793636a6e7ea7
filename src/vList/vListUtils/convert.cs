/*
 * Converts between feet-and-inch text and a double count of inches, at quarter-inch or eighth-inch
 * steps. It also converts between the glyphs ¼ ½ ¾ and "n/d" text. feetStringToDouble is a lenient
 * parser that returns 0 on bad input, while checkString is a strict validator that returns a
 * Messages.eNumber code together with the value. The formatting methods round a fractional part up
 * to the next table step, turning a full step ("ONE") into an extra inch and 12 inches into a
 * foot. config_vList.supportEightthInch picks which fraction table the parser uses; the other
 * methods take an explicit flag or use quarters only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using configNameSpace;
using vListData;

namespace vListUtils {
    public class convert {

        /// <summary>
        /// Glyph to text, applied to input before parsing so later steps only see "n/d" fractions.
        /// </summary>
        private static readonly Dictionary<string, string> oneToThree = new Dictionary<string, string>() {
                { "¼", "1/4" },
                { "½", "1/2" },
                { "¾", "3/4" }
        };

        public static readonly Dictionary<string, string> ThreeToOneSize = new Dictionary<string, string>() {
            { "1/4", "¼" },
            { "1/2", "½" },
            { "3/4", "¾" }
        };

        /// <summary>
        /// Reverse map that also covers eighths; only the single-character inch formatter reads it.
        /// </summary>
        private static readonly Dictionary<string, string> ThreeToOne = new Dictionary<string, string>() {
            { "1/4", "¼" },
            { "1/2", "½" },
            { "3/4", "¾" },
            { "1/8", "⅛" },
            { "3/8", "⅜" },
            { "5/8", "⅝" },
            { "7/8", "⅞" }
        };
        /// <summary>
        /// Rounds each eighth up to the next quarter. "7/8" becomes the marker "ONE", which the
        /// parser strips and the tables value at a whole inch.
        /// </summary>
        private static readonly Dictionary<string, string> noEights = new Dictionary<string, string>() {
            { "1/8", "1/4" },
            { "3/8", "1/2" },
            { "5/8", "3/4" },
            { "7/8", "ONE" }
        };

        /// <summary>
        /// Quarter steps. The formatters take the first entry, in enumeration order, whose value
        /// reaches the fraction, so for 0.3 the result is the glyph "½" rather than "1/2". The ""
        /// entry lets checkString accept an empty fraction part as zero.
        /// </summary>
        private static readonly Dictionary<string, double> fractionToInches = new Dictionary<string, double>() {
            { "", 0.0 },
            { "¼", 0.25 },
            { "½", 0.5 },
            { "¾", 0.75 },
            { "1/4", 0.25 },
            { "1/2", 0.5 },
            { "3/4", 0.75 },
            { "ONE", 1.0}
        };
        /// <summary>
        /// Eighth steps. The glyphs are listed before 1/8, so this table is not in value order;
        /// DoubleToFeetString sorts it before scanning.
        /// </summary>
        private static readonly Dictionary<string, double> fractionToInchesEights = new Dictionary<string, double>() {
            { "", 0.0 },
            { "¼", 0.25 },
            { "½", 0.5 },
            { "¾", 0.75 },
            { "1/8", 0.125 },
            { "1/4", 0.25 },
            { "3/8", 0.375 },
            { "1/2", 0.5 },
            { "5/8", 0.625 },
            { "3/4", 0.75 },
            { "7/8", 0.875 },
            { "ONE", 1.0}
        };

        /// <summary>
        /// Every member is static; instances carry no state.
        /// </summary>
        public convert() {
        }

        /// <summary>
        /// Lenient parse of text such as "3'4 1/2" into inches. For example, "3'4.5" becomes "3'4
        /// 1/2", passes the digit check, adds 0.5 for "1/2", then 3 feet (36) and 4 inches, giving
        /// 40.5.
        /// </summary>
        public static double feetStringToDouble(string strRaw) {
            string length = strRaw;
            int index;
            // The test is > 0, so a decimal at the very start (".5") is left alone. ".5" is tested
            // before ".50", so "4.50" already becomes "4 1/2".
            if ((index = length.LastIndexOf(".5")) > 0) length = length.Remove(index) + " 1/2";
            if ((index = length.LastIndexOf(".50")) > 0) length = length.Remove(index) + " 1/2";
            if ((index = length.LastIndexOf(".25")) > 0) length = length.Remove(index) + " 1/4";
            if ((index = length.LastIndexOf(".2")) > 0) length = length.Remove(index) + " 1/4";
            if ((index = length.LastIndexOf(".75")) > 0) length = length.Remove(index) + " 3/4";
            if ((index = length.LastIndexOf(".7")) > 0) length = length.Remove(index) + " 3/4";

            foreach (string key in oneToThree.Keys) length = length.Replace(key, oneToThree[key]);

            if (!config_vList.supportEightthInch) {
                // Without eighth support, each eighth is rounded up here, so "2 3/8" is read as "2
                // 1/2".
                foreach (string key in noEights.Keys) length = length.Replace(key, noEights[key]);
            }
            double result = 0.0;
            // After the separators and "ONE" are stripped, only digits may remain; an empty
            // string, letters, a leftover decimal point or a value too large for a long all return
            // 0.0.
            if (long.TryParse(length.Replace("/", "").Replace("'", "").Replace(" ", "").Replace("-", "").Replace("ONE", ""), out _) == false) return 0.0;
            var fractions = config_vList.supportEightthInch ? fractionToInchesEights : fractionToInches;
            // Only the first matching fraction is added because of the break. Glyphs were already
            // replaced, so in practice a "n/d" key matches.
            foreach (string key in fractions.Keys) {
                if (key != "" && length.Contains(key) == true) {
                    result += fractions[key];
                    length = length.Replace(key, "");
                    break;
                }
            }
            // Spaces and dashes are dropped so "3' 4", "3'-4" and "3'4" all parse the same way.
            length = length.Replace(" ", "").Replace("-", "");
            int apostropheIndex;
            // Text before the apostrophe counts as feet. An unparsable feet part adds 0, and an
            // apostrophe in first position is not treated as feet.
            if ((apostropheIndex = length.IndexOf("'")) > 0) {
                int.TryParse(length.Substring(0, apostropheIndex), out int feet);
                result += feet * 12;
                length = length.Substring(apostropheIndex + 1);
            }
            // Whatever remains is read as whole inches; a failed parse adds 0.
            int.TryParse(length, out int inches);
            result += inches;

            return result;
        }

        /// <summary>
        /// Formats inches as feet'inches plus a fraction. For 40.3 the result is 3 feet and 4
        /// inches, with the fraction truncated to 0.2999 and rounded up to "½" (or "3/8" with
        /// eighths), giving "3'4 ½". For 11.9 the fraction rounds to "ONE", which gives 12 inches
        /// and then "1'0". N0 inserts the culture's group separator in large numbers.
        /// </summary>
        public static string DoubleToFeetString(double length, bool allowEigths = false) {
            int inchesTotal = (int)length;
            int feet = (int)(inchesTotal / 12.0);
            int inches = inchesTotal - feet * 12;
            double fract = length - (int)length;
            // Truncates to four decimals so floating-point noise such as 0.2500001 still maps to ¼
            // instead of rounding up to ½.
            fract = (int)(fract * 10000.0) / 10000.0;
            string fraction = "";
            if (fract > 0.0) {
                if (allowEigths) {
                    // OrderBy is needed because the eighth table is not in value order; without
                    // it, 0.1 would match ¼ before 1/8.
                    fraction = " " + fractionToInchesEights.OrderBy(x => x.Value).FirstOrDefault(x => x.Value >= fract).Key;
                } else {
                    fraction = " " + fractionToInches.FirstOrDefault(x => x.Value >= fract).Key;
                }
            }
            if (fraction.Contains("ONE")) {
                inches++;
                fraction = "";
                if (inches == 12) { feet++; inches = 0; }
            }
            return feet.ToString("N0") + "'" + inches.ToString("N0") + fraction;
        }

        /// <summary>
        /// Same quarter-inch rounding as DoubleToFeetString, but it writes the fraction as "n/d"
        /// text and always writes a feet part. For example, 6.75 becomes "0'6 3/4".
        /// </summary>
        public static string DoubleToLANVOZOLengthString(double length) {
            int inchesTotal = (int)length;
            int feet = (int)(inchesTotal / 12.0);
            int inches = inchesTotal - feet * 12;
            double fract = length - (int)length;
            fract = (int)(fract * 10000.0) / 10000.0;
            string fraction = "";
            if (fract > 0.0) fraction = fractionToInches.FirstOrDefault(x => x.Value >= fract).Key;
            if (fraction.Contains("ONE")) {
                inches++;
                fraction = "";
                if (inches == 12) { feet++; inches = 0; }
            }
            else if (fraction != "") {
                // The scan yields a glyph key here because glyph entries come before the text
                // ones, and this lookup expects a glyph.
                fraction = oneToThree[fraction];
            }
            string result = "";
            if (feet > 0) {
                result += feet.ToString("N0") + "'";
            }
            else { 
                result += "0'";
            }
            result += inches.ToString("N0");
            if(fraction.Length>0){
                result += " " + fraction;
            }
            return result;
        }

        /// <summary>
        /// Inches only, with no carry into feet and no four-decimal truncation. For example, 2.6
        /// becomes "2 ¾" and 2.9 becomes "3".
        /// </summary>
        internal static string DoubleToInchesString(double inches) {
            int inch = (int)inches;
            double fract = inches - inch;
            string fraction = inch.ToString("N0");
            if (fract > 0.0) {
                string key = fractionToInches.FirstOrDefault(x => x.Value >= fract).Key;
                if (key == "ONE") fraction = (inch + 1).ToString("N0");
                else fraction += " " + key;
            }
            return fraction;
        }

        /// <summary>
        /// Exact quarters get a glyph with no space ("2½"); other fractions are rounded up to a
        /// quarter and added after a space ("2.6" gives "2 ¾").
        /// </summary>
        internal static string DoubleToInchesStringSingleChar(double inches) {
            int inch = (int)inches;
            double fract = inches - inch;
            string fraction = inch.ToString("N0");
            if (fract == 0.25) fraction += "¼";
            else if (fract == 0.5) fraction += "½";
            else if (fract == 0.75) fraction += "¾";
            else if (fract > 0.0) {
                string key = fractionToInches.FirstOrDefault(x => x.Value >= fract).Key;
                if (key == "ONE") fraction = (inch + 1).ToString("N0");
                else fraction += " " + (ThreeToOne.TryGetValue(key, out string one) ? one : key);
            }
            return fraction;
        }

        /// <summary>
        /// Strict check of user input. Glyphs become text, then the string is split on every run of
        /// characters other than digits and '/'. For example, "3'4 1/2" gives ["3","4","1/2"] and
        /// val 40.5, and "3'4\"" gives ["3","4",""], where the "" fraction adds 0 for a total of
        /// 40. A leading non-digit or an empty string yields an empty first part and eInvalidChars.
        /// </summary>
        internal static Messages.eNumber checkString(string value, out double val, bool allowEigths = false) {
            foreach (string key in oneToThree.Keys) value = value.Replace(key, oneToThree[key]);
            string[] parts = Regex.Split(value, "[^0-9\\/]+", RegexOptions.IgnorePatternWhitespace);
            val = 0.0;
            if (parts.Length != 0 && parts[0] == "")
                return Messages.eNumber.eInvalidChars;
            // A trailing inch mark leaves an empty last part, so "3'4 1/2\"" is read as "3'4 1/2".
            if (parts.Length == 4 && parts[3] == "" && value.Contains("\""))
                Array.Resize(ref parts, 3);
            // More than three numeric groups, as in "1 2 3 4", cannot be feet, inches and
            // fraction.
            if (parts.Length > 3)
                return Messages.eNumber.eInvalidChars;
            if (parts.Length == 3) {
                // Feet above maxFeet is rejected. If the number does not parse as an int, feet
                // stays 0 and no error is returned.
                if (int.TryParse(parts[0], out int feet) && (feet > maxFeet))
                    return Messages.eNumber.eFeetBad;
                if (int.TryParse(parts[1], out int inches) && inches > 11)
                    return Messages.eNumber.eInchesBad;
                if (allowEigths) {
                    if (!fractionToInchesEights.ContainsKey(parts[2]))
                        return Messages.eNumber.eFractsBad;
                    val = (feet * 12) + inches + fractionToInchesEights[parts[2]];

                }
                else {
                    if (!fractionToInches.ContainsKey(parts[2]))
                        return Messages.eNumber.eFractsBad;
                    val = (feet * 12) + inches + fractionToInches[parts[2]];
                }
            }
            // Two parts are read in one of three ways: inches followed by an inch mark ("4\""),
            // inches plus a fraction ("4 1/2"), or feet and inches. "3'" falls in the last case,
            // with an empty inch part counted as 0, so it gives 36.
            if (parts.Length == 2) {
                if (value.Contains("\"") && parts[1] == "") {
                    if (int.TryParse(parts[0], out int inches) && inches > 11)
                        return Messages.eNumber.eInchesBad;
                    val = inches;
                }
                else if (parts[1].Contains("/")) {
                    if (int.TryParse(parts[0], out int inches) && inches > 11)
                        return Messages.eNumber.eInchesBad;
                    Dictionary<string, double> fractions = allowEigths ? fractionToInchesEights : fractionToInches;
                    if (!fractions.ContainsKey(parts[1]))
                        return Messages.eNumber.eFractsBad;
                    val = inches + fractions[parts[1]];
                }
                else {
                    if (int.TryParse(parts[0], out int feet) && (feet > maxFeet))
                       return Messages.eNumber.eFeetBad;
                    if (int.TryParse(parts[1], out int inches) && inches > 11)
                        return Messages.eNumber.eInchesBad;
                    val = (feet * 12) + inches;
                }
            }
            // A single part is whole inches from 0 to 11. A bare fraction such as "1/2" is
            // rejected with eNoFractBad.
            if (parts.Length == 1) {
                if (parts[0].Contains("/")) return Messages.eNumber.eNoFractBad;
                if (int.TryParse(parts[0], out int inches) && inches > 11) return Messages.eNumber.eInchesBad;
                val = inches;
            }
            return Messages.eNumber.eNone;
        }


        /// <summary>
        /// Converts one value: a ¼ ½ ¾ glyph becomes its text form, and anything else is returned
        /// unchanged.
        /// </summary>
        internal static string oneToThreeChar(string v) {
            return oneToThree.ContainsKey(v) ? oneToThree[v] : v;

        }

        internal static string oneToThreeCharAny(string str) {
            foreach (string key in oneToThree.Keys) str = str.Replace(key, oneToThree[key]);
            return str;
        }
        /// <summary>
        /// Reverse of oneToThreeCharAny, so "3 1/2" becomes "3 ½".
        /// </summary>
        internal static string threeToOneCharAny(string str) {
            foreach (string key in oneToThree.Keys) str = str.Replace(oneToThree[key], key);
            return str;
        }

        /// <summary>
        /// Upper feet limit, enforced only by checkString.
        /// </summary>
        private static readonly int maxFeet = 2000;

    }
}
