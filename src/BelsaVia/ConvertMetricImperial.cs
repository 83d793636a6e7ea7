/*
 * Holds the program-wide unit system and turns stored values into display values for it.
 * setImperialMetric picks Imperial or Metric, sets the shared convert flag to the opposite of
 * imperial, and raises massSystemChangedEvent only when MassSystem actually changes. The str*
 * properties choose unit labels from MassSystem, while the numeric converters apply their factor
 * only when convert (or a force flag) is set and otherwise return the input, often still rounded.
 * Rounding digits come from the decimalPts_* properties, and pressure output also depends on
 * configCommon.ShowKPA. Tables and switch methods translate nominal pipe sizes among millimetres,
 * inch strings, inches and feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaVia
{
    public static class ConvertMetricImperial
    {
        #region Metric / Imperial

        /// <summary>
        /// Stored in MassSystem as its long value; MassSystem starts at 0, which is neither member,
        /// so isImperial and isMetric are both false until a system is set.
        /// </summary>
        public enum MassSystemType
        {
            Imperial = 1,
            Metric = 2
        }

        public delegate void massSystemChangedEventDelegate(long newMassSystem);

        /// <summary>
        /// Static event: handlers receive the new MassSystem as a long and stay referenced by this
        /// class until they unsubscribe.
        /// </summary>
        public static event massSystemChangedEventDelegate? massSystemChangedEvent;

        /// <summary>
        /// Digits passed to Math.Round by the length converters (InchtoMm, MmToInch, MmToFeet,
        /// MtoF); left unset it is 0, so those round to whole numbers.
        /// </summary>
        public static int decimalPts_ft { get; set; }
        /// <summary>
        /// Rounding digits for M2toF2 and M3toF3.
        /// </summary>
        public static int decimalPts_ft3 { get; set; }
        /// <summary>
        /// Rounding digits for KgToLb and LbF3ToKgM3.
        /// </summary>
        public static int decimalPts_lb { get; set; }

        /// <summary>
        /// Decides whether the converters apply their factor. setImperialMetric keeps it equal to
        /// "metric chosen", but the public setter lets it differ from MassSystem if written
        /// directly.
        /// </summary>
        public static bool convert { get; set; }
        /// <summary>
        /// MassSystemType massSystemImperialMetric
        /// </summary>
        public static long MassSystem { get; set; }
        /// <summary>
        /// Tests MassSystem, not convert; every label property follows this, so the unset state 0
        /// yields the metric labels.
        /// </summary>
        public static bool isImperial => (MassSystem == (long)MassSystemType.Imperial);
        public static bool isMetric => (MassSystem == (long)MassSystemType.Metric);
        /// <summary>
        /// convert: true = ConvertByDefault, false = show actual numbers (in or mm)
        /// massSystem: default is ConverByDefault = 1
        /// </summary>
        /// <param name="setToImperial"></param>
        /// <param name="createEvent"></param>
        public static void setImperialMetric(bool setToImperial = true, bool createEvent = true)
        {
            // Assigned before the change check, so convert is updated even when the requested
            // system is already current.
            convert = !setToImperial;
            long newVal = setToImperial ? (long)MassSystemType.Imperial : (long)MassSystemType.Metric;
            // Only a real change stores the value and may raise the event. Example: with Metric
            // set, setImperialMetric(false) leaves MassSystem at 2 and sends nothing.
            if (newVal != MassSystem)
            {
                MassSystem = newVal;
                if (createEvent)
                    sendEvent();
            }
        }
        /// <summary>
        /// Public so callers can rebroadcast the current system, for instance after assigning
        /// MassSystem directly; with no subscribers the call does nothing.
        /// </summary>
        public static void sendEvent()
        {
            // Safely invoke an event
            massSystemChangedEvent?.Invoke(MassSystem);
        }
        /// <summary>
        /// Each label is computed on every read, so a string fetched before a system change is not
        /// updated afterwards.
        /// </summary>
        public static string strInch => isImperial ? "in" : "mm";
        public static string strFeetMM => isImperial  ? "ft" : "mm";
        public static string strInch2 => isImperial  ? "in²" : "cm²";
        public static string strFeet => isImperial ? "ft" : "m";
        public static string strFootMeter => isImperial ? "foot" : "meter";
        public static string strFeet2 => isImperial  ? "ft²" : "m²";
        public static string strFeet3 => isImperial  ? "ft³" : "m³";
        public static string strLb => isImperial  ? "lb" : "kg";
        public static string strDegrees => isImperial ? "°F" : "°C";
        public static string strPsf => isImperial  ? "psf" : "Pa";
        public static string strLb3 => isImperial  ? "lb/ft³" : "kg/m³";
        public static string strLbSec => isImperial  ? "lb/s" : "kg/s";
        /// <summary>
        /// The metric pressure label depends on ShowKPA: 1 gives "kPa", any other value gives
        /// "bar"; barToPsi and psiToBar use the same test to choose their factor.
        /// </summary>
        public static string strPsi => isImperial ? "psi" : (configNameSpace.configCommon.ShowKPA == 1 ? "kPa" : "bar");
        // check if running metric and ShowKPA is not 1
        public static bool isBar => isMetric && !(configNameSpace.configCommon.ShowKPA == 1);
        /// <summary>
        /// Builds a standard numeric format string: with bar shown and BarPressureDecimalPlaces 3
        /// it returns "N3"; in psi, kPa or the unset system it returns the caller's format
        /// unchanged.
        /// </summary>
        public static string pressureFormat(string nonBarFormat = "N2")
        {
            return isBar ? "N" + configNameSpace.configCommon.BarPressureDecimalPlaces.ToString() : nonBarFormat;
        }
        public static int pressureDecimalPlaces(int nonBarDecimalPlaces = 2)
        {
            return isBar ? configNameSpace.configCommon.BarPressureDecimalPlaces : nonBarDecimalPlaces;
        }
        /// <summary>
        /// Formats with the current culture, so "N" output carries group separators, e.g. 1234.5 as
        /// "1,234.50" with "N2" in an English culture.
        /// </summary>
        public static string formatPressure(double value, string nonBarFormat = "N2")
        {
            return value.ToString(pressureFormat(nonBarFormat));
        }
        public static string strGallons => isImperial ? "gallons" : "liters";
        public static string strGpm => isImperial ? "gpm" : "lpm";
        public static string strGpmFt2 => isImperial ? "gpm/ft²" : "mm/min";
        public static string strFPS => isImperial ? "fps" : "mps";
        public static string strViscosity => isImperial ? "cP" : "mPa·s";
        /// <summary>
        /// Maps unit label strings to integer codes, with "" mapped to 999. Only the labels listed
        /// are keys, so labels such as "lb" or "m³" from the properties above are not found and the
        /// indexer throws for them.
        /// </summary>
        public static Dictionary<string, int> dDisplayUnits = new Dictionary<string, int>()
        {
            { "in", 1},
            { "mm", 2},
            { "ft", 3},
            { "m",4},
            { "°F", 5},
            { "°C", 6},
            { "gpm", 7},
            { "lpm", 8},
            { "psi", 9},
            { "kPa", 10},
            { "bar", 11},
            { "in²", 12},
            { "cm²", 13},
            { "ft²", 14},
            { "m²", 15},
            { "¹/₃₂in", 16},
            { "", 999}
        };

        /// <summary>
        /// A one-argument call binds to this overload rather than the optional-parameter one; both
        /// round to decimalPts_ft. Example with convert set and 2 digits: 1.5 gives 38.1.
        /// </summary>
        public static double InchtoMm(double c) { return System.Math.Round(convert ? c * 25.4 : c, decimalPts_ft); }
        /// <summary>
        /// bRound false returns the raw product, for callers that keep computing with it.
        /// </summary>
        public static double InchtoMm(double c, bool bRound = true)
        {
            var value = convert ? c * 25.4 : c;
            return bRound ? System.Math.Round(value, decimalPts_ft) : value;
        }
        /// <summary>
        /// With one argument a call binds here, and MmToInch(x, b) binds to the two-parameter form,
        /// because C# prefers the candidate that needs no default arguments.
        /// </summary>
        public static double MmToInch(double c) { return System.Math.Round(convert ? c / 25.4 : c, decimalPts_ft); }
        public static double MmToInch(double c, bool bRound = true)
        {
            var value = convert ? c / 25.4 : c;
            return bRound ? System.Math.Round(value, decimalPts_ft) : value;
        }
        /// <summary>
        /// alwaysConvert divides by 25.4 even in imperial mode; example 50.8 gives 2.
        /// </summary>
        public static double MmToInch(double c, bool bRound = true, bool alwaysConvert = false)
        {
            var value = convert|| alwaysConvert ? c / 25.4 : c;
            return bRound ? System.Math.Round(value, decimalPts_ft) : value;
        }
        /// <summary>
        /// Divides by 25.4 and then 12 only when convert is set; otherwise the input comes back
        /// unchanged apart from rounding. Example: 304.8 gives 1.
        /// </summary>
        public static double MmToFeet(double c, bool bRound = true) {
            var value = convert ? ((c / 25.4) / 12) : c;
            return bRound ? System.Math.Round(value, decimalPts_ft) : value;
        }
        /// <summary>
        /// Area uses 6.452 and always rounds to 2 places, independent of decimalPts_*; example 1
        /// gives 6.45.
        /// </summary>
        public static double Inch2toCm2(double c) { return System.Math.Round(convert ? c * 6.452 : c, 2); }
        public static double Cm2ToInch2(double c) { return System.Math.Round(convert ? c / 6.452 : c, 2); }
        /// <summary>
        /// valid inch values no zero
        /// </summary>
        public static List<string> validInch()
        {
            // Builds a fresh list from the table's values, so callers may change it without
            // touching dMmToInch; List.Remove drops only the first "0" if one is present.
            var v = dMmToInch.Values.ToList();
            v.Remove("0");
            return v;
        }
        /// <summary>
        /// mm in gas main tables to nominal imperial size strings
        /// </summary>
        public static string mapMmToInch(long c)
        {
            // A size missing from dMmToInch throws KeyNotFoundException, which the catch turns
            // into "?"; example 32 gives "1¼", 33 gives "?".
            try
            {
                return dMmToInch[(int)c];
            }
            catch
            {
                return "?";
            }
        }
        public static int mapInchToMM(string inch)
        {
            // Unknown strings and null both land in the catch and give 0. Matching is exact text:
            // "1½" gives 40, "1.5" gives 0.
            try
            {
                return dInchToMm[inch];
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// convert metric nominal pipe sizes to inch
        /// </summary>
        public static double mapMMtoInch(double c)
        {

            // A switch on a double matches exact values only: 25.0 hits case 25, but 25.4 or 24.9
            // fall to the default 0.0, so callers must pass nominal sizes.
            switch (c)
            {
                case 10:
                    {
                        return 0.375;
                    }

                case 15:
                    {
                        return 0.5;
                    }

                case 20:
                    {
                        return 0.75;
                    }

                case 25:
                    {
                        return 1;
                    }

                case 32:
                    {
                        return 1.25;
                    }

                case 40:
                    {
                        return 1.5;
                    }

                case 50:
                    {
                        return 2.0;
                    }

                case 65:
                    {
                        return 2.5;
                    }

                case 80:
                    {
                        return 3.0;
                    }

                case 100:
                    {
                        return 4.0;
                    }

                default:
                    {
                        return 0.0; // how did we get here!?
                    }
            }
        }
        /// <summary>
        /// Returns the nominal size in feet, the mapMMtoInch inch value divided by 12; example 32
        /// gives 1.25/12 = 5/48 ≈ 0.1042. Unlisted sizes give 0.0.
        /// </summary>
        public static double mapMMtoF(double c)
        {

            switch (c)
            {
                case 10:
                    {
                        return 1.0/32;
                    }

                case 15:
                    {
                        return 1.0/24;
                    }

                case 20:
                    {
                        return 1.0/16;
                    }

                case 25:
                    {
                        return 1.0/12;
                    }

                case 32:
                    {
                        return 5.0/48;
                    }

                case 40:
                    {
                        return 1.0/8;
                    }

                case 50:
                    {
                        return 1.0/6;
                    }

                case 65:
                    {
                        return 5.0/24;
                    }

                case 80:
                    {
                        return 0.25;
                    }

                case 100:
                    {
                        return 1.0/3;
                    }

                default:
                    {
                        return 0.0; // how did we get here!?
                    }
            }
        }

        /// <summary>
        /// Reverses mapMMtoF in two passes, first an exact match after rounding to 4 places, then
        /// bands after rounding to 2 places; 0 means no match.
        /// </summary>
        public static long mapFToMM(double cIn)
        {
            // rounded values, to 4
            var c = System.Math.Round(cIn, 4);
            // Both sides are rounded to 4 places so a feet value computed another way still
            // matches; example 0.10416 rounds to 0.1042 and returns 32.
            if (c == System.Math.Round(0.03125, 4))
                return 10;
            if(c == System.Math.Round(0.04166666666666666, 4))
                return 15;
            if(c == System.Math.Round(0.0625, 4))
                return 20;
            if(c == System.Math.Round(0.08333333333333333, 4))
                return 25;
            if(c == System.Math.Round(0.10416666666666667, 4))
                return 32;
            if(c == System.Math.Round(0.125, 4))
                return 40;
            if(c == System.Math.Round(0.16666666666666666, 4))
                return 50;
            if(c == System.Math.Round(0.20833333333333334, 4))
                return 65;
            if(c == System.Math.Round(0.25, 4))
                return 80;
            if(c == System.Math.Round(0.3333333333333333, 4))
                return 100;

            // Second pass for values that missed the exact list; example 0.2 rounds to 0.20, falls
            // in the 0.19–0.24 band and returns 65, while 0.06 lies between bands and returns 0.
            c = System.Math.Round(cIn, 2);

            // value exact nominal
            if (c == 0.05)
                return 15;
            if (c == 0.07)
                return 20;
            if (c > 0.07 && c <= 0.09)
                return 25;
            if (c >= 0.1 && c <= 0.11)
                return 32;
            if (c >= 0.12 && c <= 0.14)
                return 40;
            if (c >= 0.15 && c <= 0.18)
                return 50;
            if (c >= 0.19 && c <= 0.24)
                return 65;
            if (c >= 0.25 && c <= 0.28)
                return 80;
            // Returns 90, which is not a key in dMmToInch or dPipeSizesMetric, so mapMmToInch
            // turns this result into "?".
            if (c >= 0.29 && c <= 0.31)
                return 90;
            if (c >= 0.32 && c <= 0.34)
                return 100;
            return 0;
        }
        /// <summary>
        /// Dictionary MM to Inch
        /// </summary>
        public static Dictionary<long, string> dMmToInch = new Dictionary<long, string>
        {
            { 10, "0.375" },
            { 15, "0.5" },
            { 20, "0.75" },
            { 25, "1" },
            { 32, "1¼" },
            { 40, "1½" },
            { 50, "2" },
            { 65, "2½" },
            { 80, "3" },
            { 100, "4" }
        };

        /// <summary>
        /// Dictionary Inch to MM
        /// </summary>
        public static Dictionary<string, int> dInchToMm = new Dictionary<string, int>
        {
             { "0.375", 10},
             { "0.5", 15},
             { "0.75", 20},
             { "1", 25},
             { "1¼", 32},
             { "1½", 40},
             { "2", 50},
             { "2½", 65},
             { "3", 80},
             { "4", 100},
        };

        /// <summary>
        /// Keys are inch sizes as doubles, so lookups need the exact value (1.25, not 1.2500001);
        /// the labels use dash fractions, unlike the Unicode fractions in dMmToInch.
        /// </summary>
        public static Dictionary<double, string> dPipeSizesInch = new Dictionary<double, string>
        {
            { 0.375,".375"},
            { 0.5,".5"},
            { 0.75,".75"},
            { 1,"1"},
            { 1.25,"1-1/4"},
            { 1.50,"1-1/2"},
            { 2,"2"},
            { 2.50,"2-1/2"},
            { 3,"3"},
            { 4,"4"}
        };
        /// <summary>
        /// Holds the same pairs as the mapMMtoInch switch, keyed by int millimetres.
        /// </summary>
        public static Dictionary<int, double> dPipeSizesMetric = new Dictionary<int, double>
        {
            { 10, 0.375},
            { 15, 0.5},
            { 20, 0.75},
            { 25, 1},
            { 32, 1.25},
            { 40, 1.50},
            { 50, 2},
            { 65, 2.50},
            { 80, 3},
            { 100, 4}
        };
        /// <summary>
        /// private kFactors
        /// </summary>
        private static readonly Dictionary<double, double> dKfactors = new Dictionary<double, double>()
        {
            {7.4, 25.8 },
            {11.2, 39.0 },
            {14.0, 49.2 },
            {16.8, 58.8 },
            {19.6, 68.4 },
            {22.4, 78.0 },
            {25.2, 87.6 },
            {33.6, 117.0 },
            {39.2, 136.2 },
            {50.4, 175.8 },
            {56.0, 405.6 }
        };
        /// <summary>
        /// convert M to Feet in the massSystem
        /// </summary>
        /// <param name="c"></param>
        /// <param name="bRound">round to decimalPts_ft</param>
        /// <returns></returns>
        #endregion
        public static double MtoF(double c, bool bRound = true)
        {
            // Multiplies by 3.28084 only when convert is set; example 10 with decimalPts_ft 2
            // gives 32.81.
            var value = convert ? c * 3.28084 : c;
            return bRound ? System.Math.Round(value, decimalPts_ft) : value;
        }
        /// <summary>
        /// convert Feet to M in the massSystem
        /// </summary>
        /// <param name="c"></param>
        /// <param name="alwaysConvert">convert overriding system setting</param>
        /// <returns></returns>
        public static double FtoM(double c, bool alwaysConvert = false)
        {
            // Never rounds, unlike MtoF; alwaysConvert divides even in imperial mode.
            return convert || alwaysConvert ? c / 3.28084 : c;
        }

        /// <summary>
        /// In this group the multiplying direction rounds to a decimalPts_* setting and the
        /// dividing direction returns the raw quotient.
        /// </summary>
        public static double M2toF2(double c) { return System.Math.Round(convert ? c * 10.764 : c, decimalPts_ft3); }
        public static double F2toM2(double c) { return convert ? c / 10.764 : c; }
        public static double M3toF3(double c) { return System.Math.Round(convert ? c * 35.315 : c, decimalPts_ft3); }
        public static double F3toM3(double c) { return convert ? c / 35.315 : c; }
        /// <param name="forceConvert">convert overriding system setting</param>
        public static double KgToLb(double c, bool bRound = true, bool forceConvert = false)
        {
            // forceConvert multiplies even in imperial mode; example 10 gives 22.046225, then
            // 22.05 with decimalPts_lb 2.
            var value = convert || forceConvert ? c * 2.2046225 : c;
            return bRound ? System.Math.Round(value, decimalPts_lb) : value;
        }
        public static double LbToKg(double c) { return convert ? c / 2.2046225: c; }
        public static double LbF3ToKgM3(double c) { return System.Math.Round(convert ? c * 16.018 : c, decimalPts_lb); }
        public static double KgM3ToLbF3(double c) { return convert ? c / 16.018 : c; }
        public static double paToPsf(double c) { return System.Math.Round(convert ? c * 0.020885 : c, 2); }
        public static double PsfToPa(double c) { return convert ? c / 0.020885 : c; }
        /// <summary>
        /// Rounds to whole degrees in both modes, so even an unconverted 68.6 comes back as 69;
        /// with convert set 20 gives 68. FtoC returns unrounded values.
        /// </summary>
        public static double CtoF(double c) { return System.Math.Round(convert ? c * 1.8 + 32 : c, 0); }
        public static double FtoC(double c) { return convert ? (c - 32) * (5.0 / 9.0) : c; }
        public static double KgSecToLbSec(double c, bool bRound=true)
        {
            var value = convert ? c * 2.2046225 : c;
            return bRound ? System.Math.Round(value, 2) : value;
        }
        /// <summary>
        /// pressure coverter
        /// english system use psi
        /// metric system use barG or kPa - depending on the user setting
        /// </summary>
        public static double barToPsi(double c, bool bRound = true)
        {
            // ShowKPA picks the factor and convert decides whether it applies at all. With convert
            // set: ShowKPA 1 turns 100 into 14.50; otherwise 1 turns into 14.50.
            if (configNameSpace.configCommon.ShowKPA == 1)
            {
                var kpaValue = convert ? c / 6.89476 : c;
                return bRound ? System.Math.Round(kpaValue, 2) : kpaValue;
            }
            else
            {
                var barValue = convert ? c * 14.503 : c;
                return bRound ? System.Math.Round(barValue, 2) : barValue;
            }
        }
        /// <summary>
        /// Inverse of barToPsi with the same ShowKPA test, unrounded; 14.503 becomes 1 when ShowKPA
        /// is not 1, and 1 becomes 6.89476 when it is 1.
        /// </summary>
        public static double psiToBar(double c)
        {
            if (configNameSpace.configCommon.ShowKPA == 1)
                return convert ? c * 6.89476 : c;
            else
                return convert ? c / 14.503 : c;
        }


        /// <summary>
        /// Unrounded, while gpmToLpm with the same 3.785 factor rounds to 2 places.
        /// </summary>
        public static double gallonToLiter(double c) { return convert ? c * 3.785 : c; }
        public static double fpsToMps(double c) { return convert ? c * 0.305 : c; }
        public static double gpmToLpm(double c, bool bRound=true)
        {
            var value = convert ? c * 3.785 : c;
            return bRound ? System.Math.Round(value, 2) : value;
        }
        public static double lpmToGpm(double c, bool bRound = true)
        {
            var value = convert ? c / 3.785 : c;
            return bRound ? System.Math.Round(value, 2) : value;
        }
        /// <summary>
        /// convert FPS k Factors to industry nominal sizes
        /// </summary>
        public static double kFactor_ImperialToMetricNominal(double c, bool bRound = true)
        {
            // A table hit needs an exact double key, e.g. 11.2 gives its listed 39.0; any other
            // value takes the formula, so 5.6 gives about 80.7. In imperial mode the input is only
            // rounded to one place.
            var value = c;
            if (convert)
            {
                // may need to return a nominal size so not just conversion formula may do it.
                if (dKfactors.Keys.Contains(c))
                    value = dKfactors[c];
                else
                    value = (1 / System.Math.Sqrt(0.0689476)) * c * 3.78541;
            }
            return bRound ? System.Math.Round(value, 1) : value;
        }
        public static double kFactor_ImperialToMetric(double c, bool bRound = true)
        {
            var value = c;
            if (convert)
            {
                // Formula only, no table; example 5.6 × 3.78541 / √0.0689476 ≈ 80.7.
                value = (1 / System.Math.Sqrt(0.0689476)) * c * 3.78541;
            }
            return bRound ? System.Math.Round(value, 1) : value;
        }
        public static double kFactor_MetricToImperial(double c, bool bRound = true, bool forceConvert = false)
        {
            var value = c;
            if (convert || forceConvert)
            {
                // Reverse of the formula above: 80.7 gives about 5.6, so a round trip returns the
                // starting value after rounding.
                value = (1 / System.Math.Sqrt(14.5038)) * c * 0.264172;
            }
            return bRound ? System.Math.Round(value, 1) : value;
        }
        public static double mm_min_to_gpm_f2(double c, bool bRound = true)
        {
            // Example with convert set: 10.2 / 40.74 ≈ 0.2504, rounded to 0.25; gpm_f2_to_mm_min
            // multiplies by the same factor.
            var value = convert ? c / 40.74 : c;
            return bRound ? System.Math.Round(value, 2) : value;
        }
        public static double gpm_f2_to_mm_min(double c, bool bRound = true)
        {
            var value = convert ? c * 40.74 : c;
            return bRound ? System.Math.Round(value, 2) : value;
        }
        public static double mpasTocP(double c, bool bRound = true)
        {
            // The factor is 1.0, so only the rounding to 2 places changes the value, in either
            // mode.
            var value = convert ? c / 1.0 : c;
            return bRound ? System.Math.Round(value, 2) : value;
        }
        public static double cPtompas(double c, bool bRound = true)
        {
            var value = convert ? c * 1.0 : c;
            return bRound ? System.Math.Round(value, 2) : value;
        }
    }
}
